// Stand-in for the game's terrain features: their area, and the large ones (bushes) that stand on farms.
using Microsoft.Xna.Framework;

namespace StardewValley.TerrainFeatures
{
    public abstract partial class TerrainFeature
    {
        public virtual Rectangle getBoundingBox() => new((int)this.Tile.X * 64, (int)this.Tile.Y * 64, 64, 64);
    }

    public abstract partial class LargeTerrainFeature : TerrainFeature { }
}
