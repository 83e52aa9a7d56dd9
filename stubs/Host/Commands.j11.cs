// Host commands for the drawing jobs: open the menus that a screenshot then draws.
using StardewValley;

namespace StardewHost
{
    public partial class Commands
    {
        private void AddJ11Commands()
        {
            this.Add("skillsmenu", "skillsmenu: opens the skills page as the open menu (at 0,0, 800 by 600)", _ => Game1.activeClickableMenu = new StardewValley.Menus.SkillsPage(0, 0, 800, 600));
        }
    }
}
