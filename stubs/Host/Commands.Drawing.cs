// Host commands for the drawing jobs: open the menus that a screenshot then draws, and step through the end-of-night screens to the one it draws.
using Microsoft.Xna.Framework;
using StardewModdingAPI.Framework;
using StardewValley;

namespace StardewHost
{
    public partial class Commands
    {
        private void AddDrawingCommands()
        {
            this.Add("skillsmenu", "skillsmenu: opens the skills page as the open menu (at 0,0, 800 by 600)", _ => Game1.activeClickableMenu = new StardewValley.Menus.SkillsPage(0, 0, 800, 600));
            this.Add("cursor", "cursor <x> <y>: moves the mouse cursor over a tile of the player's location, without clicking", a => { InputHelper.CursorPixels = default; InputHelper.CursorTile = new Vector2(int.Parse(a[0]), int.Parse(a[1])); });
        }

        private void AddEndOfNightScreenCommands()
        {
            this.Add("nightnext", "nightnext: the player is done with the open end-of-night screen, and the next queued one opens (and has its first update)", _ => (Game1.activeClickableMenu = Game1.endOfNightMenus.Count > 0 ? Game1.endOfNightMenus.Pop() : null)?.update(new GameTime(TimeSpan.Zero, TimeSpan.FromMilliseconds(16))));
        }
    }
}
