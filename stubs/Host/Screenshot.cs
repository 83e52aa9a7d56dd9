// The host program's screenshot: one frame of the current screen drawn with MonoGame's real SpriteBatch into a PNG.
// It needs a display (Xvfb here); fonts and textures are blank placeholders made at run time, so text shows as blocks.
using System.Reflection;
using HarmonyLib;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI.Events;
using StardewModdingAPI.Framework;
using StardewValley;

namespace StardewHost
{
    public partial class Commands
    {
        private void AddScreenshotCommands()
            => this.Add("screenshot", "screenshot <file.png>: draws the current screen into a PNG (needs a display, such as xvfb-run)", a => Screenshot.Take(a[0]));
    }

    internal sealed class Screenshot : Game
    {
        private static Screenshot? game;
        private static readonly Dictionary<(int, int), Texture2D> Blanks = new();

        private Screenshot() => _ = new GraphicsDeviceManager(this) { PreferredBackBufferWidth = 1280, PreferredBackBufferHeight = 720 };

        public static void Take(string path)
        {
            GraphicsDevice device = Start();
            var target = new RenderTarget2D(device, 1280, 720);
            device.SetRenderTarget(target);
            device.Clear(Color.Black);
            var b = new SpriteBatch(device);

            Farmer player = Game1.player;
            GameLocation location = Game1.currentLocation;
            // The view is centred on the player without the game's clamping to the map's edges, so
            // it can show space beyond them. For example, a house near the map's top appears at a
            // negative screen y.
            Game1.viewport.X = (int)player.Position.X + 32 - Game1.viewport.Width / 2;
            Game1.viewport.Y = (int)player.Position.Y + 32 - Game1.viewport.Height / 2;
            b.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp);
            // Only the Back and Buildings layers are drawn, each tile as a flat square, where the
            // game draws each tile's sprite and its Front and AlwaysFront layers as well.
            DrawLayer(b, location, "Back", new Color(96, 128, 72));
            DrawLayer(b, location, "Buildings", new Color(64, 56, 48));
            foreach (var building in location.buildings)
                b.Draw(Blank(1, 1), Game1.GlobalToLocal(Game1.viewport, building.GetBoundingBox()), new Color(150, 110, 70));
            foreach (var pair in location.objects.Pairs)
                b.Draw(Blank(1, 1), Game1.GlobalToLocal(Game1.viewport, new Rectangle((int)pair.Key.X * 64 + 8, (int)pair.Key.Y * 64 + 8, 48, 48)), Color.SaddleBrown);
            foreach (Character character in location.characters.Cast<Character>().Concat(location.farmers))
                b.Draw(Blank(1, 1), Game1.GlobalToLocal(Game1.viewport, new Rectangle((int)character.Position.X + 8, (int)character.Position.Y - 64, 48, 128)), character is Farmer ? Color.RoyalBlue : Color.Orange);
            location.draw(b);
            b.End();

            b.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp);
            // RenderedWorld is the only SMAPI render event raised. There is no RenderingWorld
            // before the world, and no RenderingActiveMenu, RenderedActiveMenu, RenderingHud or
            // RenderedHud around the menu and HUD drawn next.
            ModEvents.Raise(new RenderedWorldEventArgs(b));
            Game1.activeClickableMenu?.draw(b);
            int y = 680;
            foreach (HUDMessage message in Game1.hudMessages.TakeLast(3).Reverse())
            {
                b.DrawString(Game1.smallFont, message.message, new Vector2(16, y), Color.White);
                y -= 32;
            }
            b.End();

            device.SetRenderTarget(null);
            using (FileStream file = File.Create(path))
                target.SaveAsPng(file, 1280, 720);
            HostOutput.Print("Screenshot", $"{path} ({location.NameOrUniqueName} around {player.Tile.X},{player.Tile.Y}{(Game1.activeClickableMenu != null ? ", menu " + Game1.activeClickableMenu.GetType().Name : "")})");
        }

        /// <summary>Opens the window on the first screenshot, then gives textures made before it a drawable stand-in and the game its fonts.</summary>
        private static GraphicsDevice Start()
        {
            if (game != null)
                return game.GraphicsDevice;
            game = new Screenshot();
            game.RunOneFrame();
            TextureFactory.CreateWithDevice = Blank;
            var harmony = new Harmony("StardewHost.Screenshot");
            foreach (MethodInfo method in typeof(SpriteBatch).GetMethods().Where(m => m.DeclaringType == typeof(SpriteBatch) && m.Name == "Draw"))
                harmony.Patch(method, prefix: new HarmonyMethod(typeof(Screenshot).GetMethod(nameof(UseDrawableTexture), BindingFlags.NonPublic | BindingFlags.Static)));
            Game1.smallFont = Game1.dialogueFont = BlockFont();
            return game.GraphicsDevice;
        }

        /// <summary>A texture made before the graphics device existed has none; draw a blank one of its size instead.</summary>
        private static void UseDrawableTexture(ref Texture2D texture)
        {
            if (texture != null && texture.GraphicsDevice == null)
                texture = Blank(texture.Width, texture.Height);
        }

        private static Texture2D Blank(int width, int height)
        {
            width = Math.Max(1, width);
            height = Math.Max(1, height);
            if (!Blanks.TryGetValue((width, height), out Texture2D? texture))
            {
                texture = new Texture2D(game!.GraphicsDevice, width, height);
                texture.SetData(Enumerable.Repeat(Color.White, width * height).ToArray());
                Blanks[(width, height)] = texture;
            }
            return texture;
        }

        /// <summary>A font whose every glyph is a block, 8 by 16 pixels.</summary>
        private static SpriteFont BlockFont()
        {
            var chars = Enumerable.Range(32, 95).Select(c => (char)c).ToList();
            var glyph = new Rectangle(0, 0, 7, 14);
            return new SpriteFont(Blank(8, 16), chars.Select(_ => glyph).ToList(), chars.Select(_ => new Rectangle(0, 0, 8, 16)).ToList(), chars, 16, 0, chars.Select(_ => new Vector3(0, 8, 0)).ToList(), '?');
        }

        private static void DrawLayer(SpriteBatch b, GameLocation location, string layerId, Color color)
        {
            if (location.Map.GetLayer(layerId) is not { } layer)
                return;
            for (int x = Math.Max(0, Game1.viewport.X / 64); x <= Math.Min(layer.LayerWidth - 1, (Game1.viewport.X + Game1.viewport.Width) / 64); x++)
                for (int y = Math.Max(0, Game1.viewport.Y / 64); y <= Math.Min(layer.LayerHeight - 1, (Game1.viewport.Y + Game1.viewport.Height) / 64); y++)
                    if (layer.Tiles[x, y] != null)
                        b.Draw(Blank(1, 1), new Rectangle(x * 64 - Game1.viewport.X, y * 64 - Game1.viewport.Y, 63, 63), color);
        }
    }
}
