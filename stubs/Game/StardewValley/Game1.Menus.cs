// Stand-in for the game's global state: chat, the mouse and the textures the menus draw with.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI.Framework;
using StardewValley.GameData.Buildings;
using StardewValley.Menus;

namespace StardewValley
{
    public partial class Game1
    {
        public static ChatBox? chatBox = new();
        public static Texture2D mouseCursors_1_6 = TextureFactory.Create(1024, 1024);
        public static Texture2D? menuTexture;

        public static int getMouseX() => (int)InputHelper.Cursor().ScreenPixels.X;
        public static int getMouseY() => (int)InputHelper.Cursor().ScreenPixels.Y;
        public static int getOldMouseX() => getMouseX();
        public static int getOldMouseY() => getMouseY();
        public static bool IsFading() => false;
    }
}
