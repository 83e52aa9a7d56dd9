// Stand-in for the game's terrain features: their tile, area and modData, and the large ones (bushes) that stand on farms.
using Microsoft.Xna.Framework;
using Netcode;
using StardewValley.Mods;

namespace StardewValley.TerrainFeatures
{
    public abstract partial class TerrainFeature
    {
        public GameLocation? Location { get; set; }
        public Vector2 Tile { get; set; }
        public ModDataDictionary modData { get; } = new();
        public virtual bool isPassable(Character? c = null) => false;

        public virtual Rectangle getBoundingBox() => new((int)this.Tile.X * 64, (int)this.Tile.Y * 64, 64, 64);
    }

    public abstract partial class LargeTerrainFeature : TerrainFeature { }
}
