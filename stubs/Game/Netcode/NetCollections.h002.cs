// Stand-in for the game's Netcode dictionaries: the Length member 002 reads.
namespace Netcode
{
    public partial class NetDictionary<TKey, TValue, TField, TSerialDict, TSelf>
    {
        public int Length => this.dict.Count;
    }
}
