// Stand-in for the game's shared world state: recording a construction under its builder's name (a builder is busy while its name is a key).
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using StardewValley.Buildings;

namespace StardewValley.Network
{
    public partial class NetWorldState
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MarkUnderConstruction(string builderName, Building building)
            => this.builders[builderName] = new BuilderData(building.buildingType.Value, Math.Max(building.daysOfConstructionLeft.Value, building.daysUntilUpgrade.Value), building.parentLocationName.Value, new Point(building.tileX.Value, building.tileY.Value), building.daysUntilUpgrade.Value > 0);
    }
}
