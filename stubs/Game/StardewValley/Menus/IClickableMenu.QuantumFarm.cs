// Stand-in for the game's menus: the layout constants, snapping, hover text and the input, update and draw hooks that QuantumFarm's menus use.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace StardewValley.Menus
{
    public abstract partial class IClickableMenu
    {
        public const int borderWidth = 40;
        public const int spaceToClearTopBorder = 96;
        public const int spaceToClearSideBorder = 16;
        public ClickableTextureComponent? upperRightCloseButton;
        public ClickableTextureComponent? currentlySnappedComponent;

        public static void drawTextureBox(SpriteBatch b, int x, int y, int width, int height, Color color) { }
        public void drawHorizontalPartition(SpriteBatch b, int yPosition, bool small = false, int red = -1, int green = -1, int blue = -1) { }
        /// <summary>
        /// The body is empty here. The game's version collects the menu's clickable components by
        /// reflection for gamepad snapping.
        /// </summary>
        public void populateClickableComponentList() { }
        public void snapCursorToCurrentSnappedComponent() { }
        public virtual void draw(SpriteBatch b) { }
        public virtual void update(GameTime time) { }
        public virtual void receiveKeyPress(Keys key) { }
        public virtual void receiveGamePadButton(Buttons button) { }
        public virtual void receiveScrollWheelAction(int direction) { }
        public virtual void performHoverAction(int x, int y) { }
        public virtual void snapToDefaultClickableComponent() { }
        public virtual void gameWindowSizeChanged(Rectangle oldBounds, Rectangle newBounds) { }
    }
}
