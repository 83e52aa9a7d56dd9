// Stand-in for the game's global state: the shared world state, building data, chat, the mouse and the screen the menus draw on.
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
        public static xTile.Dimensions.Rectangle uiViewport = new(0, 0, 1280, 720);
        public static Texture2D? mouseCursors_1_6;
        public static Texture2D? menuTexture;
        public static SpriteFont? dialogueFont;
        public static SpriteFont? smallFont;
        public static Color textColor = new(34, 17, 34);

        public static Multiplayer Multiplayer { get; } = new();
        public static Dictionary<string, BuildingData> buildingData => content.Load<Dictionary<string, BuildingData>>("Data/Buildings");

        public static int getMouseX() => (int)InputHelper.Cursor().ScreenPixels.X;
        public static int getMouseY() => (int)InputHelper.Cursor().ScreenPixels.Y;
        public static int getOldMouseX() => getMouseX();
        public static int getOldMouseY() => getMouseY();
        public static bool IsFading() => false;
        public static string parseText(string text, SpriteFont? whichFont, int width) => text;
    }
}
