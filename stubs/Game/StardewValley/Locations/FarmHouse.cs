// Stand-in for the game's farmhouse: its fridge and upgrade level.
using Netcode;
using StardewValley.Objects;

namespace StardewValley.Locations
{
    public partial class FarmHouse
    {
        public readonly NetRef<Chest> fridge = new(new Chest());

        public int upgradeLevel => this.owner?.HouseUpgradeLevel ?? 0;
    }
}
