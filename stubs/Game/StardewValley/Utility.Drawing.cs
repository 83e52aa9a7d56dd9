// Stand-in for the game's utilities: text drawn on a menu is printed as a menu line, and drawn where there is a font.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI.Framework;

namespace StardewValley
{
    public static partial class Utility
    {
        public static void drawTextWithShadow(SpriteBatch b, string text, SpriteFont? font, Vector2 position, Color color, float scale = 1f, float layerDepth = -1f, int horizontalShadowOffset = -1, int verticalShadowOffset = -1, float shadowIntensity = 1f, int numShadows = 3)
        {
            HostOutput.Print("Menu", color == Color.Red ? text + " (red)" : text);
            if (font != null)
                b.DrawString(font, text, position, color, 0f, Vector2.Zero, scale, SpriteEffects.None, 0f);
        }
    }
}
