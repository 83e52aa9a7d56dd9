// Stand-in for the game's menus: drawing, where text drawn on a menu is printed as a menu line.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace StardewValley.Menus
{
    public abstract partial class IClickableMenu
    {
        public void drawMouse(SpriteBatch b, bool ignore_transparency = false) { }
        public static void drawTextureBox(SpriteBatch b, Texture2D texture, Rectangle sourceRect, int x, int y, int width, int height, Color color) { }
        public static void drawHoverText(SpriteBatch b, string text, SpriteFont font) => Utility.drawTextWithShadow(b, text, font, Vector2.Zero, Game1.textColor);
    }
}
