// Stand-in for the game's garden pot: an object that holds its own hoed dirt.
using Netcode;
using StardewValley.TerrainFeatures;

namespace StardewValley.Objects
{
    public partial class IndoorPot : Object
    {
        public readonly NetRef<HoeDirt> hoeDirt = new(new HoeDirt());
    }
}
