// Stand-in for the game's trees, fruit trees, resource clumps and bushes: the state and hooks QuantumFarm reads and patches.
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Netcode;

namespace StardewValley.TerrainFeatures
{
    public partial class Tree : TerrainFeature
    {
        public const string bushyTree = "1";
        public const string leafyTree = "2";
        public const string pineTree = "3";
        public const int treeStage = 5;
        public readonly NetBool tapped = new();
    }

    public partial class FruitTree : TerrainFeature
    {
        public readonly NetInt struckByLightningCountdown = new();
        /// <summary>
        /// Does nothing here; the game's shake drops held fruit.
        /// </summary>
        public void shake(Vector2 tileLocation, bool doEvenIfStillShaking) { }
    }

    public partial class ResourceClump : TerrainFeature
    {
        public readonly NetInt parentSheetIndex = new();
        public readonly NetInt width = new();
        public readonly NetInt height = new();

        public ResourceClump() { }

        public ResourceClump(int parentSheetIndex, int width, int height, Vector2 tile)
        {
            this.parentSheetIndex.Value = parentSheetIndex;
            this.width.Value = width;
            this.height.Value = height;
            this.Tile = tile;
        }

        /// <summary>
        /// Always false here; in the game the right tool damages and can break the clump.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool performToolAction(Tool t, int damage, Vector2 tileLocation) => false;
    }

    public abstract partial class LargeTerrainFeature : TerrainFeature { }

    public partial class Bush : LargeTerrainFeature { }
}
