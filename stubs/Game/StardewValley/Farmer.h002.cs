// Stand-in for the game's players: house upgrade level.
using Netcode;

namespace StardewValley
{
    public partial class Farmer
    {
        public int HouseUpgradeLevel { get => this.houseUpgradeLevel.Value; set => this.houseUpgradeLevel.Value = value; }
    }
}
