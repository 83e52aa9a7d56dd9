// Stand-in for the game's building door: the action button on a human door goes inside.
using Microsoft.Xna.Framework;
using StardewValley.Locations;

namespace StardewValley.Buildings
{
    public partial class Building
    {
        private bool UseDoor(Vector2 tileLocation, Farmer who)
        {
            if (tileLocation.ToPoint() != this.getPointForHumanDoor() || this.GetIndoors() is not { } indoors || !this.OnUseHumanDoor(who))
                return false;
            Point entry = indoors is FarmHouse house ? house.getEntryLocation() : indoors.warps.FirstOrDefault() is { } warp ? new Point(warp.X, warp.Y - 1) : new Point(3, 11);
            Game1.warpFarmer(indoors.NameOrUniqueName, entry.X, entry.Y, false);
            return true;
        }
    }
}
