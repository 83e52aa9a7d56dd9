// Stand-in for the game's buildings: occupants, placement checks, moving, interiors and the hooks QuantumFarm patches.
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Netcode;
using StardewValley.GameData.Buildings;

namespace StardewValley.Buildings
{
    public partial class Building
    {
        public readonly NetInt maxOccupants = new();
        public readonly NetString nonInstancedIndoorsName = new();

        /// <summary>
        /// Only other buildings block placement here; the game also checks objects, characters and
        /// impassable tiles.
        /// </summary>
        public string? isThereAnythingtoPreventConstruction(GameLocation location, Vector2 tileLocation) => location.buildings.Any(other => other != this && other.intersects(new Rectangle((int)tileLocation.X * 64, (int)tileLocation.Y * 64, this.tilesWide.Value * 64, this.tilesHigh.Value * 64))) ? "Something is in the way." : null;
        public virtual void OnStartMove() { }
        public virtual void OnEndMove() { }

        public void InitializeIndoor(BuildingData data, bool forConstruction, bool forUpgrade) => this.LoadFromBuildingData(data, forUpgrade, forConstruction);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool doAction(Vector2 tileLocation, Farmer who) => this.UseDoor(tileLocation, who);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool OnUseHumanDoor(Farmer who) => true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void performTenMinuteAction(int timeElapsed) { }
    }
}
