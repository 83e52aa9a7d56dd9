// Stand-in for the game's tilled soil and grass.
namespace StardewValley.TerrainFeatures
{
    public partial class HoeDirt : TerrainFeature
    {
        public override void dayUpdate() => this.crop?.newDay(this.state.Value);
    }

    public partial class Grass : TerrainFeature { }
}
