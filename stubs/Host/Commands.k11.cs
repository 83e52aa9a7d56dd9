// Host commands for the drawing jobs: step through the end-of-night screens to the one that a screenshot then draws.
using Microsoft.Xna.Framework;
using StardewValley;

namespace StardewHost
{
    public partial class Commands
    {
        private void AddK11Commands()
        {
            this.Add("nightnext", "nightnext: the player is done with the open end-of-night screen, and the next queued one opens (and has its first update)", _ => (Game1.activeClickableMenu = Game1.endOfNightMenus.Count > 0 ? Game1.endOfNightMenus.Pop() : null)?.update(new GameTime(TimeSpan.Zero, TimeSpan.FromMilliseconds(16))));
        }
    }
}
