// Stand-in for the game's hoe dirt: a night passes for its crop.
namespace StardewValley.TerrainFeatures
{
    public partial class HoeDirt
    {
        public override void dayUpdate() => this.crop?.newDay(this.state.Value);
    }
}
