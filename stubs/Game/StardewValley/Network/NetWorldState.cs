// Stand-in for the game's shared world state: the builders' construction records.
using Netcode;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using StardewValley.Buildings;

namespace StardewValley.Network
{
    public partial class NetWorldState
    {
        public readonly NetStringDictionary<BuilderData, NetRef<BuilderData>> builders = new();

        public NetStringDictionary<BuilderData, NetRef<BuilderData>> Builders => this.builders;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MarkUnderConstruction(string builderName, Building building)
            => this.builders[builderName] = new BuilderData(building.buildingType.Value, Math.Max(building.daysOfConstructionLeft.Value, building.daysUntilUpgrade.Value), building.parentLocationName.Value, new Point(building.tileX.Value, building.tileY.Value), building.daysUntilUpgrade.Value > 0);
    }
}
