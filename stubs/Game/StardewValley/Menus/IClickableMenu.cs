// Stand-in for the game's menus: the base class of every menu the host program can open and click.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace StardewValley.Menus
{
    public abstract partial class IClickableMenu
    {
        public int xPositionOnScreen;
        public int yPositionOnScreen;
        public int width;
        public int height;

        protected IClickableMenu() { }

        /// <summary>
        /// showUpperRightCloseButton is ignored and no close button is made. The game's constructor
        /// creates upperRightCloseButton when that argument is true.
        /// </summary>
        protected IClickableMenu(int x, int y, int width, int height, bool showUpperRightCloseButton = false)
        {
            this.xPositionOnScreen = x;
            this.yPositionOnScreen = y;
            this.width = width;
            this.height = height;
        }

        public virtual void receiveLeftClick(int x, int y, bool playSound = true) { }
        public virtual void exitThisMenu(bool playSound = true) => Game1.activeClickableMenu = null;

        public void drawMouse(SpriteBatch b, bool ignore_transparency = false) { }
        public static void drawTextureBox(SpriteBatch b, Texture2D texture, Rectangle sourceRect, int x, int y, int width, int height, Color color) { }
        public static void drawHoverText(SpriteBatch b, string text, SpriteFont font) => Utility.drawTextWithShadow(b, text, font, Vector2.Zero, Game1.textColor);
    }
}
