// Stand-in for the game's buildings: construction and upgrade state, data loading and the finish of a construction.
using System.Runtime.CompilerServices;
using Netcode;
using StardewValley.GameData.Buildings;

namespace StardewValley.Buildings
{
    public partial class Building
    {
        public readonly NetString upgradeName = new();
        public bool isMoving;

        public IEnumerable<BuildingPlacementTile> GetAdditionalPlacementTiles() => this.GetData()?.AdditionalPlacementTiles ?? new List<BuildingPlacementTile>();
        public void showUpgradeAnimation(GameLocation location) { }

        /// <summary>Ends a construction or upgrade: an upgrade becomes its new type and takes that type's data.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FinishConstruction(bool onGameStart = false)
        {
            this.daysOfConstructionLeft.Value = 0;
            this.daysUntilUpgrade.Value = 0;
            if (string.IsNullOrEmpty(this.upgradeName.Value))
                return;
            this.buildingType.Value = this.upgradeName.Value;
            this.upgradeName.Value = null;
            if (this.GetData() is { } data)
                this.LoadFromBuildingData(data, forUpgrade: true);
        }

        /// <summary>A night of work: a construction or upgrade loses a day, and finishes at zero.</summary>
        private void AdvanceConstruction()
        {
            if (this.daysOfConstructionLeft.Value > 0 && --this.daysOfConstructionLeft.Value == 0 || this.daysUntilUpgrade.Value > 0 && --this.daysUntilUpgrade.Value == 0)
                this.FinishConstruction();
        }
    }
}
