/*
 * Shows a modal level-up screen listing two or four Luck professions in a two-column grid, and
 * offers only an OK acknowledgement rather than a choice. The constructor checks the count, sizes
 * the menu to the viewport, can optionally report the level-up to end-of-night state and freeze
 * the player, then places the OK button. For the first 250 ms, input and drawing are both
 * suppressed. Every confirm path goes through Confirm, which only clears IsActive; the next update
 * call is what closes the menu.
 */
namespace QuantumFarm;

using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using StardewValley;
using StardewValley.Menus;
using DalroVel.Shared;

/// <summary>A vanilla-styled interactive confirmation for Luck profession levels.</summary>
internal sealed class LuckProfessionMenu : IClickableMenu {
    private const int BaseWidth = 960;
    private const int BaseHeight = 640;
    private const int HeaderHeight = 152;
    private const int OkButtonId = 101;
    /// <summary>
    /// A 16x16 region of Game1.buffsIcons, drawn scaled by Game1.pixelZoom.
    /// </summary>
    private static readonly Rectangle LuckIconSource = new(64, 0, 16, 16);
    private readonly Farmer Player;
    private readonly int Level;
    private readonly LuckProfessionChoice[] Choices;
    private readonly ClickableTextureComponent OkButton;
    /// <summary>
    /// Milliseconds left before input is accepted and the menu is drawn; update counts it down
    /// using elapsed game time.
    /// </summary>
    private int TimerBeforeStart = 250;
    /// <summary>
    /// Confirm clears this flag and update then exits the menu, so closing always happens one frame
    /// after confirmation.
    /// </summary>
    private bool IsActive = true;

    /// <summary>
    /// Builds a new array of ids on each access.
    /// </summary>
    internal IReadOnlyList<string> ProfessionIds => Choices.Select(choice => choice.Id).ToArray();
    /// <summary>
    /// Recomputes the constructor's size and centering formulas against the current viewport, so it
    /// becomes false if the viewport changes without gameWindowSizeChanged running.
    /// </summary>
    internal bool HasConfirmationLayout => width == Math.Min(BaseWidth, Math.Max(BaseHeight, Game1.uiViewport.Width - 32))
        && height == Math.Min(BaseHeight, Math.Max(512, Game1.uiViewport.Height - 32))
        && xPositionOnScreen == MenuLayout.Center(Game1.uiViewport.Width, width)
        && yPositionOnScreen == MenuLayout.Center(Game1.uiViewport.Height, height)
        && Choices.Length is 2 or 4
        && OkButton.myID == OkButtonId;

    internal LuckProfessionMenu(Farmer player, int level, IEnumerable<LuckProfessionChoice> choices, bool updateEndOfNightState = true) : base(0, 0, BaseWidth, BaseHeight, false) {
        Player = player;
        Level = level;
        Choices = choices.ToArray();
        // The grid in draw assumes two columns with one or two full rows, so any other count is
        // rejected.
        if (Choices.Length is not (2 or 4)) {
            throw new ArgumentException("A Luck profession confirmation must show two or four professions.", nameof(choices));
        }
        // Width is the viewport minus a 32px margin, clamped to 640..960; a 800px viewport gives
        // 768, and a 500px viewport still gives 640, which overflows the screen. Height is clamped
        // the same way to 512..640.
        width = Math.Min(BaseWidth, Math.Max(BaseHeight, Game1.uiViewport.Width - 32));
        height = Math.Min(BaseHeight, Math.Max(512, Game1.uiViewport.Height - 32));
        // Callers that have already handled end-of-night state pass false so these side effects
        // are skipped.
        if (updateEndOfNightState) {
            Player.team.endOfNightStatus.UpdateState("level");
            Player.completelyStopAnimatingOrDoingAction();
            Player.freezePause = 100;
        }
        OkButton = new ClickableTextureComponent(new Rectangle(0, 0, Game1.tileSize, Game1.tileSize), Game1.mouseCursors, Game1.getSourceRectForStandardTileSheet(Game1.mouseCursors, 46, -1, -1), 1f, false) {
            myID = OkButtonId
        };
        // Must run after OkButton exists because it sets the button's bounds; the component list
        // is then built from the positioned button.
        RepositionMenu();
        populateClickableComponentList();
    }

    public override void snapToDefaultClickableComponent() {
        currentlySnappedComponent = OkButton;
        snapCursorToCurrentSnappedComponent();
    }

    public override void gameWindowSizeChanged(Rectangle oldBounds, Rectangle newBounds) {
        width = Math.Min(BaseWidth, Math.Max(BaseHeight, Game1.uiViewport.Width - 32));
        height = Math.Min(BaseHeight, Math.Max(512, Game1.uiViewport.Height - 32));
        RepositionMenu();
    }

    public override void receiveLeftClick(int x, int y, bool playSound = true) {
        // Only a click on the OK button confirms; clicks elsewhere do nothing.
        if (TimerBeforeStart <= 0 && IsActive && OkButton.containsPoint(x, y)) {
            Confirm(playSound);
        }
    }

    public override void receiveGamePadButton(Buttons button) {
        if (TimerBeforeStart > 0 || !IsActive) {
            return;
        }
        switch (button) {
            // Accept, Start and Back all confirm, so a controller cannot leave without
            // acknowledging.
            case Buttons.A or Buttons.Start or Buttons.B:
                Confirm(true);
                break;
            default:
                base.receiveGamePadButton(button);
                break;
        }
    }

    public override void receiveKeyPress(Keys key) {
        // Cancel and menu keys confirm rather than close directly; IsActive is not checked here,
        // but Confirm ignores repeat calls.
        if (TimerBeforeStart <= 0 && (Game1.options.doesInputListContain(Game1.options.cancelButton, key) || Game1.options.doesInputListContain(Game1.options.menuButton, key))) {
            Confirm(true);
            return;
        }
        base.receiveKeyPress(key);
    }

    public override void update(GameTime time) {
        if (!IsActive) {
            exitThisMenu();
            return;
        }
        // Reapplied every frame so the player stays frozen for as long as the menu is open.
        Player.completelyStopAnimatingOrDoingAction();
        Player.freezePause = 100;
        if (TimerBeforeStart > 0) {
            TimerBeforeStart -= time.ElapsedGameTime.Milliseconds;
            // Snaps to the OK button once, on the frame the timer crosses zero.
            if (TimerBeforeStart <= 0 && Game1.options.SnappyMenus) {
                snapToDefaultClickableComponent();
            }
        }
        // Hover scale grows by 0.05 per frame up to 1.1 and shrinks back to 1 when the mouse
        // leaves.
        OkButton.scale = OkButton.containsPoint(Game1.getOldMouseX(), Game1.getOldMouseY()) ? Math.Min(1.1f, OkButton.scale + 0.05f) : Math.Max(1f, OkButton.scale - 0.05f);
    }

    public override void draw(SpriteBatch batch) {
        if (TimerBeforeStart > 0) {
            return;
        }
        batch.Draw(Game1.fadeToBlackRect, new Rectangle(0, 0, Game1.uiViewport.Width, Game1.uiViewport.Height), Color.Black * 0.5f);
        Game1.drawDialogueBox(xPositionOnScreen, yPositionOnScreen, width, height, false, true);
        var levelUpTitle = Game1.content.LoadString("Strings\\UI:LevelUp_Title", Level, Farmer.getSkillDisplayNameFromIndex(5));
        var levelUpText = Game1.parseText($"Professions gained! You received every Luck profession unlocked at level {Level}.", Game1.smallFont, width - 160);
        DrawLuckIcon(batch, xPositionOnScreen + Game1.tileSize, yPositionOnScreen + 36);
        batch.DrawString(Game1.dialogueFont, levelUpTitle, new Vector2(xPositionOnScreen + width / 2f - Game1.dialogueFont.MeasureString(levelUpTitle).X / 2f, yPositionOnScreen + Game1.tileSize / 2), Game1.textColor);
        DrawLuckIcon(batch, xPositionOnScreen + width - 128, yPositionOnScreen + 36);
        batch.DrawString(Game1.smallFont, levelUpText, new Vector2(xPositionOnScreen + width / 2f - Game1.smallFont.MeasureString(levelUpText).X / 2f, yPositionOnScreen + Game1.tileSize + Game1.tileSize / 2), Game1.textColor);
        this.drawHorizontalPartition(batch, yPositionOnScreen + HeaderHeight);
        // With width 960, height 640 and tileSize 64, four choices give cardWidth (960-96)/2 = 432
        // and cardHeight (640-152-48)/2 = 220; two choices use a single 440px row.
        int columns = 2;
        int rows = Choices.Length / columns;
        int cardWidth = (width - Game1.tileSize * 3 / 2) / columns;
        int cardHeight = (height - HeaderHeight - Game1.tileSize * 3 / 4) / rows;
        for (int index = 0; index < Choices.Length; index++) {
            // Even indexes fill the left column and odd indexes the right, so a second row starts
            // at index 2.
            int cardX = xPositionOnScreen + Game1.tileSize * 3 / 4 + index % columns * cardWidth;
            int cardY = yPositionOnScreen + HeaderHeight + Game1.tileSize * 3 / 8 + index / columns * cardHeight;
            DrawProfession(batch, Choices[index], cardX, cardY, cardWidth - Game1.tileSize / 2);
        }
        OkButton.draw(batch);
        drawMouse(batch);
    }

    /// <summary>
    /// Lets outside code dismiss the menu without input; the sound always plays, and the countdown
    /// timer is ignored.
    /// </summary>
    internal void ConfirmForMorningWake() => Confirm(true);

    /// <summary>
    /// Calling this a second time has no effect because IsActive is already false.
    /// </summary>
    private void Confirm(bool playSound) {
        if (!IsActive) {
            return;
        }
        IsActive = false;
        if (playSound) {
            Game1.playSound("bigSelect");
        }
    }

    private static void DrawProfession(SpriteBatch batch, LuckProfessionChoice choice, int x, int y, int textWidth) {
        DrawLuckIcon(batch, x, y);
        // The title sits 76px right of the icon, and the wrapped description starts 76px below the
        // card top.
        batch.DrawString(Game1.dialogueFont, choice.Title, new Vector2(x + 76, y + Game1.tileSize / 8), Game1.textColor);
        string description = Game1.parseText(choice.Description, Game1.smallFont, textWidth);
        batch.DrawString(Game1.smallFont, description, new Vector2(x, y + 76), Game1.textColor);
    }

    private static void DrawLuckIcon(SpriteBatch batch, int x, int y) {
        batch.Draw(Game1.buffsIcons, new Vector2(x, y), LuckIconSource, Color.White, 0f, Vector2.Zero, Game1.pixelZoom, SpriteEffects.None, 1f);
    }

    private void RepositionMenu() {
        xPositionOnScreen = MenuLayout.Center(Game1.uiViewport.Width, width);
        yPositionOnScreen = MenuLayout.Center(Game1.uiViewport.Height, height);
        // The button sits 4px outside the menu's right edge, bottom-aligned inside the border, and
        // each coordinate is clamped so the button stays on screen when the menu fills the
        // viewport.
        OkButton.bounds = new Rectangle(Math.Min(xPositionOnScreen + width + 4, Game1.uiViewport.Width - Game1.tileSize), Math.Min(yPositionOnScreen + height - Game1.tileSize - IClickableMenu.borderWidth, Game1.uiViewport.Height - Game1.tileSize), Game1.tileSize, Game1.tileSize);
    }
}
