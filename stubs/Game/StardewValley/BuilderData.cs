// Stand-in for the game's construction record: which building a builder is working on, where, and for how many days.
using Microsoft.Xna.Framework;
using Netcode;

namespace StardewValley
{
    public partial class BuilderData
    {
        public readonly NetString buildingType = new();
        public readonly NetInt daysUntilBuilt = new();
        public readonly NetString buildingLocation = new();
        public readonly NetPoint buildingTile = new();
        public readonly NetBool isUpgrade = new();

        public BuilderData() { }

        public BuilderData(string buildingType, int daysUntilBuilt, string buildingLocation, Point buildingTile, bool isUpgrade)
        {
            this.buildingType.Value = buildingType;
            this.daysUntilBuilt.Value = daysUntilBuilt;
            this.buildingLocation.Value = buildingLocation;
            this.buildingTile.Value = buildingTile;
            this.isUpgrade.Value = isUpgrade;
        }
    }
}
