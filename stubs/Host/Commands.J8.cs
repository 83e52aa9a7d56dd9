// The action button on a building's human door runs the building's door action, as the game's checkAction does.
using StardewModdingAPI;
using StardewModdingAPI.Framework;
using StardewValley;

namespace StardewHost
{
    public partial class Commands
    {
        private static void UseDoor()
        {
            if (!InputHelper.Suppressed.Contains(SButton.MouseRight))
                Game1.player.currentLocation?.buildings.FirstOrDefault(b => b.getPointForHumanDoor() == InputHelper.CursorTile.ToPoint())?.doAction(InputHelper.CursorTile, Game1.player);
        }
    }
}
