// Stand-in for the game's tilled soil and grass.
namespace StardewValley.TerrainFeatures
{
    public partial class HoeDirt : TerrainFeature { }

    public partial class Grass : TerrainFeature { }
}
