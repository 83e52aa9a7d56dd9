// Stand-in for the game's shared world state: the builders' construction records.
using Netcode;

namespace StardewValley.Network
{
    public partial class NetWorldState
    {
        public readonly NetStringDictionary<BuilderData, NetRef<BuilderData>> builders = new();

        public NetStringDictionary<BuilderData, NetRef<BuilderData>> Builders => this.builders;
    }
}
