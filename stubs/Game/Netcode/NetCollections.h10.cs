// Stands in for Netcode's net dictionary bookkeeping that QuantumFarm's progression scope reads by name.
namespace Netcode
{
    public partial class NetDictionary<TKey, TValue, TField, TSerialDict, TSelf>
    {
        private readonly Dictionary<TKey, NetVersion> dictReassigns = new();
        private readonly List<object> outgoingChanges = new();
    }
}
