// Stand-in for the game's items as net objects: an item exposes its net fields, as QuantumFarm's collection masks require.
using Netcode;

namespace StardewValley
{
    public abstract partial class Item : INetObject<NetFields> { }
}
