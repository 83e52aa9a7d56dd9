// Stand-in for the game's terrain features: their net fields, the nightly update and tool hits that QuantumFarm calls.
using Microsoft.Xna.Framework;
using Netcode;

namespace StardewValley.TerrainFeatures
{
    public abstract partial class TerrainFeature : INetObject<NetFields>
    {
        public NetFields NetFields { get; } = new();
        public virtual void dayUpdate() { }
        public virtual bool performToolAction(Tool t, int damage, Vector2 tileLocation) => false;
    }
}
