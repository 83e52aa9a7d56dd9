// Stand-in for the game's terrain features: the nightly update and tool hits that QuantumFarm calls.
using Microsoft.Xna.Framework;

namespace StardewValley.TerrainFeatures
{
    public abstract partial class TerrainFeature
    {
        public virtual void dayUpdate() { }
        public virtual bool performToolAction(Tool t, int damage, Vector2 tileLocation) => false;
    }
}
