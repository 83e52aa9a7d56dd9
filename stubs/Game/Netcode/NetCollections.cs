// Stand-in for the game's Netcode collections: plain lists and dictionaries with the net API's member names, and the dictionary bookkeeping that QuantumFarm's progression scope reads by name.
using System.Collections;
using Microsoft.Xna.Framework;

namespace Netcode
{
    public partial class NetCollection<T> : IList<T>, INetSerializable
    {
        private readonly List<T> list = new();
        private readonly List<Guid> guids = new();

        public NetCollection() { }
        public NetCollection(IEnumerable<T> values) => this.AddRange(values);

        public T this[int index] { get => this.list[index]; set => this.list[index] = value; }
        public int Count => this.list.Count;
        public bool IsReadOnly => false;
        public virtual void Add(T item) { this.list.Add(item); this.guids.Add(Guid.NewGuid()); }
        public void AddRange(IEnumerable<T> items) { foreach (T item in items.ToList()) this.Add(item); }
        public virtual void Clear() { this.list.Clear(); this.guids.Clear(); }
        public bool Contains(T item) => this.list.Contains(item);
        public void CopyTo(T[] array, int arrayIndex) => this.list.CopyTo(array, arrayIndex);
        public IEnumerator<T> GetEnumerator() => this.list.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
        public int IndexOf(T item) => this.list.IndexOf(item);
        public virtual void Insert(int index, T item) { this.list.Insert(index, item); this.guids.Insert(index, Guid.NewGuid()); }
        public virtual bool Remove(T item) { int index = this.list.IndexOf(item); if (index >= 0) this.RemoveAt(index); return index >= 0; }
        public virtual void RemoveAt(int index) { this.list.RemoveAt(index); this.guids.RemoveAt(index); }
        public int RemoveWhere(Func<T, bool> match) { var gone = this.list.Where(match).ToList(); foreach (T item in gone) this.Remove(item); return gone.Count; }
        public void Set(IEnumerable<T> values) { this.Clear(); this.AddRange(values); }
    }

    public partial class NetList<T, TField> : NetCollection<T> where TField : class { }
    public partial class NetObjectList<T> : NetCollection<T> where T : class { }
    public partial class NetIntList : NetCollection<int> { }
    public partial class NetStringList : NetCollection<string> { }
    public partial class NetStringHashSet : HashSet<string>, INetSerializable { }

    public partial class NetDictionary<TKey, TValue, TField, TSerialDict, TSelf> : IEnumerable<KeyValuePair<TKey, TValue>>, INetSerializable where TKey : notnull
    {
        protected readonly Dictionary<TKey, TValue> dict = new();

        public TValue this[TKey key] { get => this.dict[key]; set => this.Set(key, value); }
        public int Count => this.dict.Count;
        public Dictionary<TKey, TValue>.KeyCollection Keys => this.dict.Keys;
        public Dictionary<TKey, TValue>.ValueCollection Values => this.dict.Values;
        public IEnumerable<KeyValuePair<TKey, TValue>> Pairs => this.dict.ToList();
        /// <summary>Each value in a net field of its own, as a live view: removing or setting a field changes the dictionary's values.</summary>
        public FieldView FieldDict => new(this.dict);

        /// <summary>
        /// A value that is not already a TField is wrapped in a new TField on each read, so setting
        /// Value on a field taken from FieldDict or its enumeration leaves the stored value
        /// unchanged, unlike the game's dictionary, which keeps one field per key and reads through
        /// it.
        /// </summary>
        private static TField AsField(TValue value) => value is TField field ? field : (TField)Activator.CreateInstance(typeof(TField), new object?[] { value })!;
        public virtual void Add(TKey key, TValue value) { this.dict.Add(key, value); this.dictReassigns[key] = default; }
        public bool TryAdd(TKey key, TValue value) { if (this.dict.ContainsKey(key)) return false; this.Add(key, value); return true; }
        public virtual void Set(TKey key, TValue value) { if (this.dict.ContainsKey(key)) this.Remove(key); this.Add(key, value); }
        public virtual bool Remove(TKey key) => this.dictReassigns.Remove(key) | this.dict.Remove(key);
        public virtual void Clear() { foreach (TKey key in this.dict.Keys.ToList()) this.Remove(key); }
        public bool ContainsKey(TKey key) => this.dict.ContainsKey(key);
        public bool TryGetValue(TKey key, out TValue value) => this.dict.TryGetValue(key, out value!);
        public TValue GetValueOrDefault(TKey key) => this.dict.GetValueOrDefault(key)!;
        public TValue GetValueOrDefault(TKey key, TValue defaultValue) => this.dict.TryGetValue(key, out TValue? v) ? v : defaultValue;
        public int RemoveWhere(Func<KeyValuePair<TKey, TValue>, bool> match) { var gone = this.dict.Where(match).ToList(); foreach (var pair in gone) this.Remove(pair.Key); return gone.Count; }
        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => this.dict.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();

        public int Length => this.dict.Count;

        private readonly Dictionary<TKey, NetVersion> dictReassigns = new();
        private readonly List<object> outgoingChanges = new();
    }

    public partial class NetFieldDictionary<TKey, TValue, TField, TSerialDict, TSelf> : NetDictionary<TKey, TValue, TField, TSerialDict, TSelf> where TKey : notnull { }
    public partial class NetStringDictionary<TValue, TField> : NetFieldDictionary<string, TValue, TField, Dictionary<string, TValue>, NetStringDictionary<TValue, TField>> { }
    public partial class NetEvent1Field<T, TField> : INetSerializable
    {
        public delegate void Event(T arg);
        public event Event? onEvent;
        /// <summary>
        /// Fire calls the handlers at once and Poll does nothing, unlike the game's Netcode, where
        /// a fired event is queued and its handlers run when Poll is called.
        /// </summary>
        public void Fire(T arg) => this.onEvent?.Invoke(arg);
        public void Poll() { }
    }
}

namespace StardewValley.Network
{
    using Netcode;

    public partial class NetLongDictionary<TValue, TField> : NetFieldDictionary<long, TValue, TField, Dictionary<long, TValue>, NetLongDictionary<TValue, TField>> { }
    public partial class NetVector2Dictionary<TValue, TField> : NetFieldDictionary<Vector2, TValue, TField, Dictionary<Vector2, TValue>, NetVector2Dictionary<TValue, TField>> { }
}
