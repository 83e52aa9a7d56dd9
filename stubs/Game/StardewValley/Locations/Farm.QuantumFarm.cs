// QuantumFarm's additions to the game's farm.
using Microsoft.Xna.Framework;
using Netcode;

namespace StardewValley
{
    public partial class Farm
    {
        public partial class LightningStrikeEvent
        {
            public bool bigFlash;
            public bool smallFlash;
            public bool createBolt;
            public bool destroyedTerrainFeature;
            public Vector2 boltPosition;
        }
    }
}
