// Stand-in for the game's smaller menus and components that the parts open, patch or inspect.
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace StardewValley.Menus
{
    public partial class ClickableTextureComponent
    {
        public string name = "";
        public string? label;
        public string? hoverText;
        public Rectangle bounds;
        public Texture2D? texture;
        public Rectangle sourceRect;
        public Rectangle startingSourceRect;
        public float scale = 1f;
        public float baseScale = 1f;
        public bool drawShadow;
        public int myID = -500;
        public int upNeighborID = -1;
        public int downNeighborID = -1;
        public int rightNeighborID = -1;

        public ClickableTextureComponent(Rectangle bounds, Texture2D? texture, Rectangle sourceRect, float scale, bool drawShadow = false)
            : this("", bounds, null, null, texture, sourceRect, scale, drawShadow) { }

        public ClickableTextureComponent(string name, Rectangle bounds, string? label, string? hoverText, Texture2D? texture, Rectangle sourceRect, float scale, bool drawShadow = false)
        {
            this.name = name;
            this.bounds = bounds;
            this.label = label;
            this.hoverText = hoverText;
            this.texture = texture;
            this.sourceRect = this.startingSourceRect = sourceRect;
            this.scale = this.baseScale = scale;
            this.drawShadow = drawShadow;
        }

        public bool containsPoint(int x, int y) => this.bounds.Contains(x, y);
        public void setPosition(int x, int y) => this.bounds = new Rectangle(x, y, this.bounds.Width, this.bounds.Height);
        /// <summary>
        /// This draws nothing, unlike the game, where the component draws its texture within its
        /// bounds.
        /// </summary>
        public void draw(SpriteBatch b) { }
    }

    public partial class TextBox
    {
        /// <summary>
        /// Every argument is ignored, and Draw shows nothing. The game's text box draws its
        /// texture, caret and text.
        /// </summary>
        public TextBox(Texture2D? textBoxTexture, Texture2D? caretTexture, SpriteFont? font, Color textColor) { }

        public int X { get; set; }
        public int Y { get; set; }
        public bool Selected { get; set; }
        public string Text { get; set; } = "";
        public void Draw(SpriteBatch spriteBatch, bool drawShadow = true) { }
    }

    public partial class LevelUpMenu : IClickableMenu
    {
        private int currentSkill;
        private int currentLevel;
        public bool isActive = true;
        public bool isProfessionChooser;
        public bool informationUp = true;

        public void okButtonClicked() { this.isActive = false; Game1.activeClickableMenu = null; }
        public void RemoveLevelFromLevelList() => Game1.player.newLevels.Remove(new Point(this.currentSkill, this.currentLevel));
        /// <summary>
        /// The body is empty here, so no profession perk is applied. In the game, some professions
        /// take effect at once, such as extra maximum health.
        /// </summary>
        public void getImmediateProfessionPerk(int whichProfession) { }

        public LevelUpMenu(int skill, int level) { this.currentSkill = skill; this.currentLevel = level; this.isProfessionChooser = level % 5 == 0; }
        public override void update(GameTime time) { if (!this.isActive) this.exitThisMenu(); else Game1.player.team.endOfNightStatus.UpdateState("level"); }
    }

    public partial class ReadyCheckDialog : IClickableMenu
    {
        private string message = "";
        public string checkName = "";
        public ClickableTextureComponent cancelButton = new(Rectangle.Empty, null, Rectangle.Empty, 1f);

        public override void draw(SpriteBatch b) => b.DrawString(Game1.dialogueFont, this.message, new Vector2(this.xPositionOnScreen + borderWidth, this.yPositionOnScreen + borderWidth), Game1.textColor);
    }

    public partial class ShippingMenu : IClickableMenu
    {
        public int currentPage = -1;
        public ClickableTextureComponent okButton = new(Rectangle.Empty, null, Rectangle.Empty, 1f);
        public bool CanReceiveInput() => true;

        public override void update(GameTime time) => Game1.player.team.endOfNightStatus.UpdateState("shipment");
        public override void receiveLeftClick(int x, int y, bool playSound = true) { if (this.currentPage == -1 && this.okButton.containsPoint(x, y)) this.exitThisMenu(playSound); }
    }

    public partial class AnimalQueryMenu : IClickableMenu
    {
        public FarmAnimal? animal;
        public TextBox? textBox;
        public ClickableTextureComponent? moveHomeButton;
        public bool movingAnimal;

        /// <summary>
        /// The body is empty here, so clicks on this menu do nothing. In the game, a click handles
        /// the buttons for renaming, selling and moving the animal's home.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void receiveLeftClick(int x, int y, bool playSound = true) { }

        public AnimalQueryMenu(FarmAnimal animal)
        {
            this.animal = animal;
            this.textBox = new TextBox(null, null, null, Color.Black) { Text = animal.displayName };
            this.moveHomeButton = new ClickableTextureComponent(new Rectangle(600, 400, 64, 64), null, Rectangle.Empty, 4f);
        }
    }

    public partial class PurchaseAnimalsMenu : IClickableMenu
    {
        public GameLocation? TargetLocation;
        public bool onFarm;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void setUpForAnimalPlacement() => this.onFarm = true;

        public void setUpForReturnToShopMenu() => this.onFarm = false;
    }

    public partial class CharacterCustomization : IClickableMenu
    {
        public List<ClickableTextureComponent> farmTypeButtons = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RefreshFarmTypeButtons() { this.farmTypeButtons.Clear(); foreach (var type in Game1.content.Load<List<GameData.ModFarmType>>("Data/AdditionalFarms")) this.farmTypeButtons.Add(new ClickableTextureComponent("ModFarm_" + type.Id, Rectangle.Empty, null, null, type.IconTexture == null ? null : Game1.content.Load<Texture2D>(type.IconTexture), new Rectangle(0, 0, 22, 20), 4f)); }
    }

    public partial class SaveGameMenu : IClickableMenu
    {
        /// <summary>The save screen comes once the player is through the night's other screens: they are ready.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void update(GameTime time) => Game1.player.team.endOfNightStatus.UpdateState("ready");

        /// <summary>
        /// This draws nothing. The game's save screen shows the player how the save is progressing.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void draw(SpriteBatch b) { }
    }

    public partial class ShopMenu : IClickableMenu
    {
        /// <summary>
        /// Every item can be sold here. The game's shop lets the player sell only the items that
        /// the shop buys.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool highlightItemToSell(Item i) => true;
    }
}
