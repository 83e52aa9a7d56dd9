// Stand-in for the game's carpenter menu: its builder, blueprints, placement state and the permission checks QuantumFarm patches.
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using StardewValley.Buildings;
using StardewValley.GameData.Buildings;

namespace StardewValley.Menus
{
    public partial class CarpenterMenu
    {
        public Vector2? TargetViewportCenterOnTile;

        /// <summary>
        /// This only sets onFarm. The game's version also moves the view to the target location so
        /// the player can place the building.
        /// </summary>
        public void setUpForBuildingPlacement() => this.onFarm = true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanDemolishThis() => this.Blueprint is not null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanDemolishThis(Building building) => this.OwnsOrHosts(building);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool hasPermissionsToMove(Building building) => this.OwnsOrHosts(building);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool HasPermissionsToPaint(Building building) => this.OwnsOrHosts(building);

        private bool OwnsOrHosts(Building building) => Game1.IsMasterGame || building.owner.Value == Game1.player.UniqueMultiplayerID;

        public partial class BlueprintEntry
        {
            public BlueprintEntry(int index, string id, BuildingData data, string? skinId = null) : this(id)
            {
                this.Index = index;
                this.Data = data;
                this.SkinId = skinId;
            }

            public int Index { get; }
            public BuildingData Data { get; }
            public string? SkinId { get; }
            public BuildingSkin? Skin => this.Data.Skins.FirstOrDefault(skin => skin.Id == this.SkinId);
            public bool IsUpgrade => !string.IsNullOrEmpty(this.Data.BuildingToUpgrade);
        }
    }
}
