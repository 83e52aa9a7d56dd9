// Stand-in for the game's players: farm name and house upgrade state.
using Netcode;

namespace StardewValley
{
    public partial class Farmer
    {
        public readonly NetString farmName = new("Stardew");
        public readonly NetInt houseUpgradeLevel = new();
        public readonly NetInt daysUntilHouseUpgrade = new(-1);

        public int HouseUpgradeLevel { get => this.houseUpgradeLevel.Value; set => this.houseUpgradeLevel.Value = value; }
    }
}
