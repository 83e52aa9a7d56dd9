// The host program's commands for the player's own actions that QuantumFarm's travel jobs need: answer a question, step on a tile, use a map action.
using Microsoft.Xna.Framework;
using StardewModdingAPI.Framework;
using StardewValley;

namespace StardewHost
{
    public partial class Commands
    {
        private void AddH8Commands()
        {
            this.Add("answer", "answer <key>: chooses the answer with that key (shown in brackets) in the open question", a => Answer(string.Join(' ', a)));
            this.Add("step", "step <x> <y>: the player walks onto a tile of their location, running its TouchAction", a => Step(int.Parse(a[0]), int.Parse(a[1])));
            this.Add("mapaction", "mapaction <words...>: the player uses a map Action (such as Carpenter) on their tile", a => Game1.currentLocation.performAction(a, Game1.player, new xTile.Dimensions.Location(Game1.player.TilePoint.X, Game1.player.TilePoint.Y)));
        }

        /// <summary>Answers the open question, then closes the dialogue, running what waits for it.</summary>
        private static void Answer(string key)
        {
            GameLocation location = Game1.currentLocation;
            if (location.afterQuestion is not { } behavior)
            {
                HostOutput.Print("SMAPI", "No question is open.");
                return;
            }
            location.afterQuestion = null;
            behavior(Game1.player, key);
            while (Game1.afterDialogues is { } after)
            {
                Game1.afterDialogues = null;
                after();
            }
        }

        private static void Step(int x, int y)
        {
            Game1.player.setTileLocation(new Vector2(x, y));
            if (Game1.currentLocation.doesTileHaveProperty(x, y, "TouchAction", "Back") is { } touchAction)
                Game1.currentLocation.performTouchAction(touchAction, new Vector2(x, y));
        }
    }
}
