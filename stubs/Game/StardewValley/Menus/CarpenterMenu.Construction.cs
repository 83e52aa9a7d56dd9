// Stand-in for the game's carpenter menu (Robin's): choose a blueprint, then build, upgrade or move on the farm with clicks.
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewValley.Buildings;
using StardewValley.GameData.Buildings;

namespace StardewValley.Menus
{
    public partial class CarpenterMenu
    {
        public readonly List<BlueprintEntry> Blueprints = new();
        public List<Item> ingredients = new();
        public ClickableTextureComponent okButton = new(new Rectangle(1100, 620, 64, 64), null, Rectangle.Empty, 4f);
        public ClickableTextureComponent cancelButton = new(new Rectangle(1180, 620, 64, 64), null, Rectangle.Empty, 4f);
        public Building? buildingToMove;
        public bool onFarm;
        public bool freeze;
        public int maxWidthOfBuildingViewer = 448;
        public int maxHeightOfBuildingViewer = 512;
        public int maxWidthOfDescription = 416;
        protected string builder;
        private string hoverText = "";

        /// <summary>The builder's blueprints: the Data/Buildings entries it builds whose build condition is met.</summary>
        private void LoadBlueprints(string builder)
        {
            this.builder = builder;
            // Any entry with a build condition is dropped, whatever the condition says. The game
            // checks each condition as a game state query and keeps the entries whose condition
            // passes.
            foreach (var pair in Game1.buildingData.Where(p => p.Value.Builder == builder && string.IsNullOrEmpty(p.Value.BuildCondition)))
                this.Blueprints.Add(new BlueprintEntry(this.Blueprints.Count, pair.Key, pair.Value));
            this.SetNewActiveBlueprint(0);
        }

        public string Builder => this.builder;

        public void SetNewActiveBlueprint(int index)
        {
            this.Blueprint = this.Blueprints[index];
            this.ingredients = (this.Blueprint.Data.BuildMaterials ?? new List<BuildingMaterial>()).Select(m => ItemRegistry.Create(m.ItemId, m.Amount)).ToList();
        }

        /// <summary>The builder is free (no record under its name) and the player has the money and materials.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanBuildCurrentBlueprint() => !Game1.netWorldState.Value.Builders.ContainsKey(this.Builder) && this.DoesFarmerHaveEnoughResourcesToBuild();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool DoesFarmerHaveEnoughResourcesToBuild() => this.Blueprint.BuildCost >= 0 && Game1.player.Money >= this.Blueprint.BuildCost && this.ingredients.All(i => Game1.player.Items.ContainsId(i.QualifiedItemId, i.Stack));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ConsumeResources()
        {
            foreach (Item ingredient in this.ingredients)
                Game1.player.Items.ReduceId(ingredient.QualifiedItemId, ingredient.Stack);
            Game1.player.Money -= this.Blueprint.BuildCost;
        }

        /// <summary>A click: the OK and cancel buttons in the menu, or a tile on the farm to build, upgrade or move.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void receiveLeftClick(int x, int y, bool playSound = true)
        {
            if (this.freeze)
                return;
            if (this.cancelButton.containsPoint(x, y))
            {
                if (this.onFarm)
                    this.returnToCarpentryMenu();
                else
                    this.exitThisMenu();
                return;
            }
            if (!this.onFarm)
            {
                if (!this.okButton.containsPoint(x, y))
                    return;
                // The error messages here and below are fixed English text. The game loads its
                // menu strings from translated content instead.
                if (this.CanBuildCurrentBlueprint())
                {
                    this.onFarm = true;
                    this.Action = this.Blueprint.IsUpgrade ? CarpentryAction.Upgrade : CarpentryAction.None;
                }
                else
                    Game1.addHUDMessage(new HUDMessage(!this.DoesFarmerHaveEnoughResourcesToBuild() ? $"Not enough money or materials for {this.Blueprint.DisplayName}." : this.BuilderBusy() ? $"{this.Builder} is busy with another building." : $"{this.Blueprint.DisplayName} can't be built here.", HUDMessage.error_type));
                return;
            }

            Vector2 tile = new((Game1.viewport.X + Game1.getOldMouseX()) / 64, (Game1.viewport.Y + Game1.getOldMouseY()) / 64);
            if (this.Action == CarpentryAction.Demolish)
                this.Demolish(this.TargetLocation.getBuildingAt(tile));
            else if (this.Action == CarpentryAction.Move)
            {
                if (this.buildingToMove == null)
                {
                    this.buildingToMove = this.TargetLocation.getBuildingAt(tile) is { } building && this.MayMove(building) ? building : null;
                    if (this.buildingToMove != null)
                        this.buildingToMove.isMoving = true;
                }
                else if (this.TargetLocation.buildStructure(this.buildingToMove, tile, Game1.player))
                {
                    this.buildingToMove.isMoving = false;
                    this.buildingToMove = null;
                }
                else
                    Game1.addHUDMessage(new HUDMessage("Can't move it there.", HUDMessage.error_type));
            }
            else if (this.Action == CarpentryAction.Upgrade)
            {
                Building? building = this.TargetLocation.getBuildingAt(tile);
                if (building?.buildingType.Value != this.Blueprint.UpgradeFrom || building.daysOfConstructionLeft.Value > 0 || building.daysUntilUpgrade.Value > 0)
                {
                    Game1.addHUDMessage(new HUDMessage($"There's no {this.Blueprint.UpgradeFrom} here to upgrade.", HUDMessage.error_type));
                    return;
                }
                this.ConsumeResources();
                building.upgradeName.Value = this.Blueprint.Id;
                building.daysUntilUpgrade.Value = Math.Max(this.Blueprint.BuildDays, 1);
                building.showUpgradeAnimation(this.TargetLocation);
                this.OnBuilt(building);
            }
            else if (!this.tryToBuild())
                Game1.addHUDMessage(new HUDMessage("Can't build there.", HUDMessage.error_type));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool tryToBuild()
        {
            Vector2 tile = new((Game1.viewport.X + Game1.getOldMouseX()) / 64, (Game1.viewport.Y + Game1.getOldMouseY()) / 64);
            if (!this.TargetLocation.buildStructure(this.Blueprint.Id, this.Blueprint.Data, tile, Game1.player, out Building constructed, this.Blueprint.MagicalConstruction))
                return false;
            this.ConsumeResources();
            this.OnBuilt(constructed);
            return true;
        }

        /// <summary>After a build or upgrade: the builder's record, the chat line, and the return to the menu.</summary>
        private void OnBuilt(Building building)
        {
            if (!this.Blueprint.MagicalConstruction)
                Game1.netWorldState.Value.MarkUnderConstruction(this.Builder, building);
            Game1.Multiplayer.globalChatInfoMessage("BuildingBuild", Game1.player.Name, "aOrAn:" + this.Blueprint.TokenizedDisplayName, this.Blueprint.TokenizedDisplayName, Game1.player.farmName.Value);
            this.freeze = true;
            DelayedAction.functionAfterDelay(this.returnToCarpentryMenuAfterSuccessfulBuild, 1500);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void returnToCarpentryMenu()
        {
            if (this.buildingToMove != null)
                this.buildingToMove.isMoving = false;
            this.buildingToMove = null;
            this.onFarm = false;
            this.freeze = false;
            this.Action = CarpentryAction.None;
        }

        public void returnToCarpentryMenuAfterSuccessfulBuild() => this.returnToCarpentryMenu();

        /// <summary>The blueprint's details: name, description, cost and each material, red where the inventory lacks it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void draw(SpriteBatch b)
        {
            if (this.onFarm)
                return;
            // Every line is drawn at the screen origin, and no building preview is drawn. The
            // game's menu lays out a preview, the description, the cost and material icons.
            Utility.drawTextWithShadow(b, this.Blueprint.DisplayName, Game1.dialogueFont, Vector2.Zero, Game1.textColor);
            foreach (Item ingredient in this.ingredients)
                Utility.drawTextWithShadow(b, $"{ingredient.DisplayName} x{ingredient.Stack}", Game1.dialogueFont, Vector2.Zero, Game1.player.Items.ContainsId(ingredient.QualifiedItemId, ingredient.Stack) ? Game1.textColor : Color.Red);
        }

        public partial class BlueprintEntry
        {
            /// <summary>
            /// This returns the raw Data.Name with any tokens left in it. The game parses those
            /// tokens before showing the name.
            /// </summary>
            public string DisplayName => this.Data.Name;
            public string TokenizedDisplayName => this.Data.Name;
            public string Description => this.Data.Description;
            public int BuildCost => this.Data.BuildCost;
            public int BuildDays => this.Data.BuildDays;
            public int TilesWide => this.Data.Size.X;
            public int TilesHigh => this.Data.Size.Y;
            public string? UpgradeFrom => this.Data.BuildingToUpgrade;
            public bool MagicalConstruction => this.Data.MagicalConstruction || this.Builder == "Wizard";
            public string Builder => this.Data.Builder;
        }

        private bool BuilderBusy() => Game1.netWorldState.Value.Builders.ContainsKey(this.Builder) || Game1.locations.Any(l => l.buildings.Any(b => b.owner.Value == Game1.player.UniqueMultiplayerID && b.isUnderConstruction()));

        private bool MayMove(Building building)
        {
            if (this.hasPermissionsToMove(building))
                return true;
            Game1.addHUDMessage(new HUDMessage("You don't have permission to move this building.", HUDMessage.error_type));
            return false;
        }

        private void Demolish(Building? building)
        {
            if (building == null)
                return;
            if (!this.CanDemolishThis(building))
            {
                Game1.addHUDMessage(new HUDMessage("You can't demolish this building.", HUDMessage.error_type));
                return;
            }
            // The building is removed at once with no confirmation. The game asks the player to
            // confirm before it demolishes anything.
            this.TargetLocation.buildings.Remove(building);
            Game1.addHUDMessage(new HUDMessage($"Demolished the {building.buildingType.Value}."));
        }
    }
}
