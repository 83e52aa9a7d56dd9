// Stand-in for Netcode's field dictionary as QuantumFarm's progression scope uses it: a live view of the values, each in its net field.
using System.Collections;

namespace Netcode
{
    public partial class NetDictionary<TKey, TValue, TField, TSerialDict, TSelf>
    {
        public sealed class FieldView(Dictionary<TKey, TValue> dict) : IEnumerable<KeyValuePair<TKey, TField>>
        {
            public int Count => dict.Count;
            public List<TKey> Keys => dict.Keys.ToList();
            public List<TField> Values => dict.Values.Select(AsField).ToList();
            public TField this[TKey key] { get => AsField(dict[key]); set => dict[key] = (TValue)typeof(TField).GetProperty("Value")!.GetValue(value)!; }
            public bool Remove(TKey key) => dict.Remove(key);
            public IEnumerator<KeyValuePair<TKey, TField>> GetEnumerator() => dict.Select(p => new KeyValuePair<TKey, TField>(p.Key, AsField(p.Value))).ToList().GetEnumerator();
            IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
        }
    }
}
