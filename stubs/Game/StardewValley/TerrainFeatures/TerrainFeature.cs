// Stand-in for the game's terrain features.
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
    }
}
