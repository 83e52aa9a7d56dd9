// Stand-in for SMAPI's content API: asset names, asset data and the edit/load pipeline that raises AssetRequested.
using Microsoft.Xna.Framework;
using StardewModdingAPI.Events;
using StardewModdingAPI.Framework;

namespace StardewModdingAPI
{
    public interface IAssetName
    {
        string Name { get; }
        string BaseName { get; }
        string? LocaleCode { get; }
        bool IsEquivalentTo(string? assetName, bool allowPartialWord = false, bool useBaseName = false);
        bool IsEquivalentTo(IAssetName? assetName, bool useBaseName = false);
        bool StartsWith(string? prefix, bool allowPartialWord = true, bool allowSubfolder = true);
    }

    public interface IAssetInfo
    {
        IAssetName Name { get; }
        IAssetName NameWithoutLocale { get; }
        Type DataType { get; }
    }

    public interface IAssetData : IAssetInfo
    {
        object Data { get; }
        void ReplaceWith(object value);
        IAssetDataForDictionary<TKey, TValue> AsDictionary<TKey, TValue>() where TKey : notnull;
        IAssetDataForMap AsMap();
    }

    public interface IAssetDataForDictionary<TKey, TValue> where TKey : notnull
    {
        IDictionary<TKey, TValue> Data { get; }
    }

    public enum PatchMapMode { Overlay, ReplaceByLayer, Replace }

    public interface IAssetDataForMap
    {
        xTile.Map Data { get; }
        void PatchMap(xTile.Map source, Rectangle? sourceArea = null, Rectangle? targetArea = null, PatchMapMode patchMode = PatchMapMode.Overlay);
        bool ExtendMap(int minWidth = 0, int minHeight = 0);
    }
}

namespace StardewModdingAPI.Framework
{
    public class AssetName : IAssetName
    {
        public AssetName(string name) => this.Name = Normalize(name);

        public string Name { get; }
        /// <summary>
        /// No locale code is split off, so BaseName is the full name and LocaleCode is always null,
        /// unlike SMAPI, which parses a locale suffix off the name and gives the rest as BaseName.
        /// </summary>
        public string BaseName => this.Name;
        public string? LocaleCode => null;

        public static string Normalize(string name) => name.Replace('\\', '/').Trim('/');

        public bool IsEquivalentTo(string? assetName, bool allowPartialWord = false, bool useBaseName = false)
            => assetName != null && string.Equals(this.Name, Normalize(assetName), StringComparison.OrdinalIgnoreCase);

        public bool IsEquivalentTo(IAssetName? assetName, bool useBaseName = false) => this.IsEquivalentTo(assetName?.Name);

        public bool StartsWith(string? prefix, bool allowPartialWord = true, bool allowSubfolder = true)
        {
            if (prefix == null)
                return false;
            string normalized = prefix.Replace('\\', '/');
            if (!this.Name.StartsWith(normalized, StringComparison.OrdinalIgnoreCase))
                return false;
            string rest = this.Name[normalized.Length..];
            if (!allowSubfolder && rest.TrimStart('/').Contains('/'))
                return false;
            return allowPartialWord || rest.Length == 0 || normalized.EndsWith('/') || rest[0] is '/' or '_' or '.' or '-';
        }

        public override string ToString() => this.Name;
        public override bool Equals(object? obj) => obj is IAssetName other && this.IsEquivalentTo(other);
        public override int GetHashCode() => this.Name.ToLowerInvariant().GetHashCode();
    }

    public class AssetData : IAssetData, IAssetDataForMap
    {
        public AssetData(IAssetName name, Type type, object data)
        {
            this.Name = name;
            this.DataType = type;
            this.Data = data;
        }

        public IAssetName Name { get; }
        public IAssetName NameWithoutLocale => this.Name;
        public Type DataType { get; }
        public object Data { get; private set; }

        xTile.Map IAssetDataForMap.Data => (xTile.Map)this.Data;

        public void ReplaceWith(object value) => this.Data = value;

        public IAssetDataForDictionary<TKey, TValue> AsDictionary<TKey, TValue>() where TKey : notnull => new DictionaryData<TKey, TValue>((IDictionary<TKey, TValue>)this.Data);

        public IAssetDataForMap AsMap() => this;

        /// <summary>
        /// Replace and ReplaceByLayer both pass true here, so the two cannot be told apart, unlike
        /// SMAPI, which handles them as separate modes.
        /// </summary>
        public void PatchMap(xTile.Map source, Rectangle? sourceArea = null, Rectangle? targetArea = null, PatchMapMode patchMode = PatchMapMode.Overlay)
            => ((xTile.Map)this.Data).Patch(source, sourceArea ?? new Rectangle(0, 0, source.DisplayWidth / 64, source.DisplayHeight / 64), targetArea, patchMode != PatchMapMode.Overlay);

        public bool ExtendMap(int minWidth = 0, int minHeight = 0) => ((xTile.Map)this.Data).Extend(minWidth, minHeight);

        private record DictionaryData<TKey, TValue>(IDictionary<TKey, TValue> Data) : IAssetDataForDictionary<TKey, TValue> where TKey : notnull;
    }

    /// <summary>The game's content pipeline: base assets from the stand-in's data, then each mod's loads and edits, cached until invalidated.</summary>
    public static class ContentCore
    {
        /// <summary>Base assets by name: the stand-in's game data, maps and textures.</summary>
        public static readonly Dictionary<string, Func<object>> BaseAssets = new(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, object> Cache = new(StringComparer.OrdinalIgnoreCase);

        public static T Load<T>(string assetName)
        {
            string name = AssetName.Normalize(assetName);
            if (Cache.TryGetValue(name, out object? cached))
                return (T)cached;

            AssetName key = new(name);
            var loads = new List<(Func<object> Load, Events.AssetLoadPriority Priority)>();
            var edits = new List<(Action<IAssetData> Edit, Events.AssetEditPriority Priority)>();
            foreach (ModEvents events in ModEvents.All.ToArray())
            {
                var args = new Events.AssetRequestedEventArgs(key, typeof(T), events.Mod);
                events.RaiseOne(args);
                loads.AddRange(args.Loads);
                edits.AddRange(args.Edits);
            }

            object? data = loads.Count > 0
                ? loads.OrderByDescending(p => p.Priority).First().Load()
                : BaseAssets.TryGetValue(name, out Func<object>? create) ? create() : null;
            if (data == null && typeof(T) == typeof(Microsoft.Xna.Framework.Graphics.Texture2D))
                data = StardewValley.TextureFactory.Create(256, 256); // the game's art isn't here: a blank placeholder
            if (data == null)
                throw new Microsoft.Xna.Framework.Content.ContentLoadException($"The content file was not found: {name}");

            var asset = new AssetData(key, typeof(T), data);
            foreach (var edit in edits.OrderBy(p => p.Priority))
                edit.Edit(asset);
            Cache[name] = asset.Data;
            return (T)asset.Data;
        }

        /// <summary>
        /// Only drops the matching cache entries and raises AssetsInvalidated. SMAPI also reloads
        /// invalidated assets that the game is using, which does not happen here, so data already
        /// handed out stays as it was until it is loaded again.
        /// </summary>
        public static bool Invalidate(Func<IAssetName, bool> predicate)
        {
            var names = Cache.Keys.Where(k => predicate(new AssetName(k))).ToList();
            foreach (string name in names)
                Cache.Remove(name);
            if (names.Count > 0)
                ModEvents.Raise(new Events.AssetsInvalidatedEventArgs(names.Select(n => (IAssetName)new AssetName(n))));
            return names.Count > 0;
        }

        public static bool Exists(string assetName) => Cache.ContainsKey(AssetName.Normalize(assetName)) || BaseAssets.ContainsKey(AssetName.Normalize(assetName));
    }
}
