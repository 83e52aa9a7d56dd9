// Stand-in for the game's trees, fruit trees, resource clumps and bushes.
namespace StardewValley.TerrainFeatures
{
    public partial class Tree : TerrainFeature { }

    public partial class FruitTree : TerrainFeature { }

    public partial class ResourceClump : TerrainFeature { }

    public abstract partial class LargeTerrainFeature : TerrainFeature { }

    public partial class Bush : LargeTerrainFeature { }
}
