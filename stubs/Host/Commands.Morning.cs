// Host commands for the end of night's morning countdown (real seconds, as the game's wall clock runs) and for the text a screenshot draws.
using System.Diagnostics;
using HarmonyLib;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI.Framework;
using StardewValley;
using StardewValley.Menus;

namespace StardewHost
{
    public partial class Commands
    {
        private void AddMorningCommands()
        {
            this.Add("morning", "morning <seconds>: ends the night with the shipping, a level-up, a profession and the save screens queued, then passes ticks for that many real seconds, showing each screen as it opens", a => Morning(double.Parse(a[0])));
            this.Add("event", "event <location> <x> <y>: the player is in a plain (not festival) event there, which exits to that tile", a => { Game1.warpFarmer(a[0], int.Parse(a[1]), int.Parse(a[2]), false); Game1.CurrentEvent = new Event(); Game1.CurrentEvent.setExitLocation(a[0], int.Parse(a[1]), int.Parse(a[2])); });
            this.Add("forcedfrom", "forcedfrom <location>: the player's current event was forced on them in a location, which the game returns them to", a => Game1.player.locationBeforeForcedEvent.Value = a[0]);
            this.Add("drawntext", "drawntext: from now on, shows every text that a screenshot draws", _ => new Harmony("StardewHost.DrawnText").Patch(typeof(SpriteBatch).GetMethod("DrawString", new[] { typeof(SpriteFont), typeof(string), typeof(Vector2), typeof(Color) }), prefix: new HarmonyMethod(typeof(Commands), nameof(PrintDrawnText))));
        }

        private static void PrintDrawnText(string text) => HostOutput.Print("Drawn", text.Replace(Environment.NewLine, " ").Replace("\n", " "));

        private static void Morning(double seconds)
        {
            Game1.newDaySync = new StardewValley.Network.NetSynchronizer { Instance = true };
            Game1.endOfNightMenus.Push(new SaveGameMenu());
            Game1.endOfNightMenus.Push(new LevelUpMenu(Farmer.farmingSkill, 5));
            Game1.endOfNightMenus.Push(new LevelUpMenu(Farmer.foragingSkill, 3));
            Game1.activeClickableMenu = new ShippingMenu { okButton = { bounds = new Rectangle(1100, 600, 64, 64) } };
            Game1.showEndOfNightStuff();
            var time = new GameTime(TimeSpan.Zero, TimeSpan.FromMilliseconds(16));
            IClickableMenu? shown = null;
            for (var clock = Stopwatch.StartNew(); clock.Elapsed.TotalSeconds < seconds; Thread.Sleep(50))
            {
                Game1.activeClickableMenu ??= Game1.endOfNightMenus.Count > 0 ? Game1.endOfNightMenus.Pop() : null;
                if (Game1.activeClickableMenu != shown)
                    HostOutput.Print("Menu", $"night screen {(shown = Game1.activeClickableMenu)?.GetType().Name ?? "none"} at {clock.Elapsed.TotalSeconds:0}s");
                shown?.update(time);
                World.PassTicks(1);
            }
            HostOutput.Print("Player", $"professions {string.Join(", ", Game1.player.professions)}");
        }
    }
}
