// Stand-in for SMAPI's framework: the per-mod helpers, the mod registry, console output and split screens, kept as plain state.
using System.Reflection;
using Microsoft.Xna.Framework;
using Newtonsoft.Json;
using StardewModdingAPI.Events;

namespace StardewModdingAPI.Framework
{
    /// <summary>Everything the game would show goes here, one line each with a clear prefix.</summary>
    public static class HostOutput
    {
        public static Action<string> Sink { get; set; } = Console.WriteLine;

        public static void Print(string kind, string text) => Sink($"{(ScreenHost.CurrentScreen > 0 ? $"[{StardewValley.Game1.player.Name}] " : "")}[{kind}] {text}");
    }

    /// <summary>Split screens: the host switches which local player the static game state shows.</summary>
    public static class ScreenHost
    {
        public static int CurrentScreen { get; set; }
        public static int ScreenCount { get; set; } = 1;

        /// <summary>Switches the game state to a screen; set by the host program once it has more than one.</summary>
        public static Action<int> SwitchTo { get; set; } = id => CurrentScreen = id;

        /// <summary>Runs an action as another screen, then switches back.</summary>
        public static void RunAs(int screenId, Action action)
        {
            int previous = CurrentScreen;
            SwitchTo(screenId);
            try
            {
                action();
            }
            finally
            {
                SwitchTo(previous);
            }
        }
    }

    public class Monitor(string source) : IMonitor
    {
        private readonly HashSet<string> logged = new();

        /// <summary>
        /// In this stub the mod is never in verbose mode, so this is always false; SMAPI reports
        /// whether verbose logging is enabled for the mod.
        /// </summary>
        public bool IsVerbose => false;

        public void Log(string message, LogLevel level = LogLevel.Trace)
            => HostOutput.Print($"{level.ToString().ToUpperInvariant()} {source}", message);

        public void LogOnce(string message, LogLevel level = LogLevel.Trace)
        {
            if (this.logged.Add($"{level}:{message}"))
                this.Log(message, level);
        }

        /// <summary>
        /// This stub writes nothing here, whatever the settings; SMAPI logs the message when
        /// verbose logging is enabled for the mod.
        /// </summary>
        public void VerboseLog(string message) { }
    }

    public class Manifest : IManifest
    {
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string Author { get; set; } = "";
        [JsonIgnore] public ISemanticVersion Version => new SemanticVersion(this.VersionText ?? "1.0.0");
        [JsonProperty("Version")] public string? VersionText { get; set; }
        /// <summary>
        /// Both minimum versions are always null in this stub and are not read from manifest.json,
        /// unlike SMAPI, which takes them from the manifest's MinimumApiVersion and
        /// MinimumGameVersion fields.
        /// </summary>
        [JsonIgnore] public ISemanticVersion? MinimumApiVersion => null;
        [JsonIgnore] public ISemanticVersion? MinimumGameVersion => null;
        public string UniqueID { get; set; } = "";
        public string? EntryDll { get; set; }
        [JsonIgnore] public IManifestContentPackFor? ContentPackFor => this.ContentPackForData;
        [JsonProperty("ContentPackFor")] public ContentPackForData? ContentPackForData { get; set; }
        /// <summary>
        /// This stub always gives no dependencies and ignores any Dependencies field in
        /// manifest.json; SMAPI lists the dependencies the manifest declares.
        /// </summary>
        [JsonIgnore] public IManifestDependency[] Dependencies => Array.Empty<IManifestDependency>();
        public string[] UpdateKeys { get; set; } = Array.Empty<string>();
        [JsonExtensionData] public IDictionary<string, object> ExtraFields { get; set; } = new Dictionary<string, object>();

        public static Manifest Read(string directory)
            => JsonConvert.DeserializeObject<Manifest>(File.ReadAllText(Path.Combine(directory, "manifest.json")))!;
    }

    public class ContentPackForData : IManifestContentPackFor
    {
        public string UniqueID { get; set; } = "";
        /// <summary>
        /// Always null in this stub, even when manifest.json gives a minimum version; SMAPI reads
        /// it from the ContentPackFor block.
        /// </summary>
        [JsonIgnore] public ISemanticVersion? MinimumVersion => null;
    }

    /// <summary>A loaded mod or content pack, as the registry knows it.</summary>
    public class ModInfo(IManifest manifest, string directory, Mod? mod) : IModInfo
    {
        /// <summary>Every mod and content pack in load order; outside mods reported as installed are listed with no instance.</summary>
        public static readonly List<ModInfo> Loaded = new();

        public IManifest Manifest { get; } = manifest;
        public string DirectoryPath { get; } = directory;
        public Mod? Mod { get; } = mod;
        public object? Api { get; set; }
        public bool IsContentPack => this.Manifest.ContentPackFor != null;

        public static ModInfo? Find(string id) => Loaded.FirstOrDefault(m => string.Equals(m.Manifest.UniqueID, id, StringComparison.OrdinalIgnoreCase));

        public object? GetApi()
        {
            if (this.Api == null && this.Mod != null)
                this.Api = this.Mod.GetApi();
            return this.Api;
        }
    }

    public class ModRegistry(string modId) : IModRegistry
    {
        public string ModID => modId;
        public IEnumerable<IModInfo> GetAll() => ModInfo.Loaded;
        public IModInfo? Get(string uniqueID) => ModInfo.Find(uniqueID);
        public bool IsLoaded(string uniqueID) => ModInfo.Find(uniqueID) != null;
        public object? GetApi(string uniqueID) => ModInfo.Find(uniqueID)?.GetApi();

        public TInterface? GetApi<TInterface>(string uniqueID) where TInterface : class
            => ApiProxy.Map<TInterface>(this.GetApi(uniqueID));
    }

    /// <summary>Maps an API object to a mod's own interface by member names, as SMAPI does.</summary>
    public class ApiProxy : DispatchProxy
    {
        private object target = null!;

        public static TInterface? Map<TInterface>(object? api) where TInterface : class
        {
            if (api == null)
                return null;
            if (api is TInterface direct)
                return direct;
            object proxy = DispatchProxy.Create<TInterface, ApiProxy>();
            ((ApiProxy)proxy).target = api;
            return (TInterface)proxy;
        }

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        {
            args ??= Array.Empty<object?>();
            MethodInfo method = this.target.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(m => m.Name == targetMethod!.Name && m.GetParameters().Length == args.Length)
                ?? throw new MissingMethodException(this.target.GetType().Name, targetMethod!.Name);
            object? result = method.Invoke(this.target, args.Select((a, i) => Convert(a, method.GetParameters()[i].ParameterType)).ToArray());
            return Convert(result, targetMethod.ReturnType);
        }

        private static object? Convert(object? value, Type type)
        {
            if (value == null || type == typeof(void) || type.IsInstanceOfType(value))
                return value;
            if (type.IsInterface)
                return typeof(ApiProxy).GetMethod(nameof(Map))!.MakeGenericMethod(type).Invoke(null, new[] { value });
            if (type.IsEnum || value is Enum)
                return Enum.ToObject(type.IsEnum ? type : Enum.GetUnderlyingType(value.GetType()), System.Convert.ToInt64(value));
            return JsonConvert.DeserializeObject(JsonConvert.SerializeObject(value), type);
        }
    }

    public class CommandHelper(string modName) : ICommandHelper
    {
        /// <summary>Console commands by name, with the mod that added them.</summary>
        public static readonly Dictionary<string, (string Mod, string Documentation, Action<string, string[]> Callback)> Commands = new(StringComparer.OrdinalIgnoreCase);

        public ICommandHelper Add(string name, string documentation, Action<string, string[]> callback)
        {
            if (Commands.ContainsKey(name))
                throw new ArgumentException($"There's already a console command registered with the name '{name}'.");
            Commands[name] = (modName, documentation, callback);
            return this;
        }
    }

    public class TranslationHelper : ITranslationHelper
    {
        private readonly Dictionary<string, string> entries = new(StringComparer.OrdinalIgnoreCase);

        public TranslationHelper(string directory)
        {
            // Only the default translation file is read in this stub; SMAPI also loads the file
            // for the current locale and falls back to default.json for missing keys.
            string path = Path.Combine(directory, "i18n", "default.json");
            if (File.Exists(path))
                this.entries = new Dictionary<string, string>(JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path))!, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Fixed empty in this stub; SMAPI returns the game's current locale code, which is empty
        /// only for English.
        /// </summary>
        public string Locale => "";
        public Translation Get(string key) => new(key, this.entries.GetValueOrDefault(key));
        public Translation Get(string key, object? tokens) => this.Get(key).Tokens(tokens);
        public IEnumerable<Translation> GetTranslations() => this.entries.Select(p => new Translation(p.Key, p.Value));
    }

    public class ModContentHelper(string directory, string modId) : IModContentHelper
    {
        public T Load<T>(string relativePath) where T : notnull => (T)FileAssets.Load(Path.Combine(directory, relativePath), typeof(T));

        public IAssetName GetInternalAssetName(string relativePath) => new AssetName($"SMAPI/{modId}/{relativePath}");
    }

    /// <summary>Reads a mod's own files: JSON data, PNG textures (blank placeholders of the file's size) and TMX maps.</summary>
    public static class FileAssets
    {
        public static object Load(string path, Type type)
        {
            if (!File.Exists(path))
                throw new Microsoft.Xna.Framework.Content.ContentLoadException($"The content file was not found: {path}");
            return Path.GetExtension(path).ToLowerInvariant() switch
            {
                ".png" => StardewValley.TextureFactory.FromPng(path),
                ".tmx" => xTile.Map.LoadTmx(path),
                _ => JsonConvert.DeserializeObject(File.ReadAllText(path), type)!,
            };
        }
    }

    public class GameContentHelper : IGameContentHelper
    {
        public T Load<T>(string assetName) where T : notnull => ContentCore.Load<T>(assetName);
        public T Load<T>(IAssetName assetName) where T : notnull => ContentCore.Load<T>(assetName.Name);
        public bool InvalidateCache(string assetName) => ContentCore.Invalidate(n => n.IsEquivalentTo(assetName));
        public bool InvalidateCache(IAssetName assetName) => this.InvalidateCache(assetName.Name);
        public bool InvalidateCache(Func<IAssetInfo, bool> predicate) => ContentCore.Invalidate(n => predicate(new AssetData(n, typeof(object), new object())));
        public IAssetName ParseAssetName(string rawName) => new AssetName(rawName);
    }

    public class ContentPack(string directory, IManifest manifest) : IContentPack
    {
        public string DirectoryPath { get; } = directory;
        public IManifest Manifest { get; } = manifest;
        public ITranslationHelper Translation => new TranslationHelper(this.DirectoryPath);
        public IModContentHelper ModContent => new ModContentHelper(this.DirectoryPath, this.Manifest.UniqueID);

        public bool HasFile(string path) => File.Exists(Path.Combine(this.DirectoryPath, path));

        public TModel? ReadJsonFile<TModel>(string path) where TModel : class
            => this.HasFile(path) ? JsonConvert.DeserializeObject<TModel>(File.ReadAllText(Path.Combine(this.DirectoryPath, path))) : null;

        public void WriteJsonFile<TModel>(string path, TModel data) where TModel : class
        {
            string full = Path.Combine(this.DirectoryPath, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllText(full, JsonConvert.SerializeObject(data, Formatting.Indented));
        }
    }

    public class ContentPackHelper(string modId) : IContentPackHelper
    {
        public IEnumerable<IContentPack> GetOwned()
            => ModInfo.Loaded.Where(m => m.Manifest.ContentPackFor?.UniqueID.Equals(modId, StringComparison.OrdinalIgnoreCase) == true)
                .Select(m => (IContentPack)new ContentPack(m.DirectoryPath, m.Manifest));

        public IContentPack CreateFake(string directoryPath)
            => new ContentPack(directoryPath, new Manifest { UniqueID = Guid.NewGuid().ToString("N"), Name = Path.GetFileName(directoryPath) });

        public IContentPack CreateTemporary(string directoryPath, string id, string name, string description, string author, ISemanticVersion version)
            => new ContentPack(directoryPath, new Manifest { UniqueID = id, Name = name, Description = description, Author = author, VersionText = version.ToString() });
    }

    public class DataHelper(string directory, string modId) : IDataHelper
    {
        /// <summary>Save data by mod and key, as JSON, kept for the running save.</summary>
        public static readonly Dictionary<string, string> SaveData = new();
        private readonly ContentPack files = new(directory, new Manifest { UniqueID = modId });

        public TModel? ReadJsonFile<TModel>(string path) where TModel : class => this.files.ReadJsonFile<TModel>(path);
        public void WriteJsonFile<TModel>(string path, TModel? data) where TModel : class
        {
            if (data == null)
                File.Delete(Path.Combine(directory, path));
            else
                this.files.WriteJsonFile(path, data);
        }

        /// <summary>
        /// This stub reads the in-memory dictionary whether or not a save is loaded; SMAPI throws
        /// when no save is loaded, and also when a farmhand calls it.
        /// </summary>
        public TModel? ReadSaveData<TModel>(string key) where TModel : class
            => SaveData.TryGetValue($"{modId}/{key}", out string? json) ? JsonConvert.DeserializeObject<TModel>(json) : null;

        public void WriteSaveData<TModel>(string key, TModel? data) where TModel : class
        {
            if (data == null)
                SaveData.Remove($"{modId}/{key}");
            else
                SaveData[$"{modId}/{key}"] = JsonConvert.SerializeObject(data);
        }

        /// <summary>
        /// Global data lives under a .global folder inside the mod's own folder in this stub; SMAPI
        /// keeps it in a shared per-user data folder outside the mod.
        /// </summary>
        public TModel? ReadGlobalData<TModel>(string key) where TModel : class => this.ReadJsonFile<TModel>(Path.Combine(".global", key + ".json"));
        public void WriteGlobalData<TModel>(string key, TModel? data) where TModel : class => this.WriteJsonFile(Path.Combine(".global", key + ".json"), data);
    }

    /// <summary>The keyboard and mouse as the host program's player uses them.</summary>
    public class InputHelper : IInputHelper
    {
        public static readonly HashSet<SButton> Down = new();
        public static readonly HashSet<SButton> Suppressed = new();
        public static Vector2 CursorTile { get; set; }
        public static Vector2 CursorPixels { get; set; }

        public bool IsDown(SButton button) => Down.Contains(button);
        public bool IsSuppressed(SButton button) => Suppressed.Contains(button);
        public void Suppress(SButton button) => Suppressed.Add(button);
        public ICursorPosition GetCursorPosition() => Cursor();

        public static ICursorPosition Cursor() => new CursorPosition(CursorPixels == default ? CursorTile * 64 : CursorPixels, CursorTile);

        private record CursorPosition(Vector2 ScreenPixels, Vector2 Tile) : ICursorPosition
        {
            public Vector2 AbsolutePixels => this.ScreenPixels;
            public Vector2 GrabTile => this.Tile;
        }
    }

    public class ReflectionHelper : IReflectionHelper
    {
        private const BindingFlags Flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        public IReflectedMethod GetMethod(object obj, string name, bool required = true)
        {
            for (Type? type = obj.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo? method = type.GetMethods(Flags | BindingFlags.DeclaredOnly).FirstOrDefault(m => m.Name == name);
                if (method != null)
                    return new ReflectedMethod(obj, method);
            }
            return required ? throw new InvalidOperationException($"The {obj.GetType().FullName} object doesn't have a '{name}' method.") : null!;
        }

        public IReflectedField<TValue> GetField<TValue>(object obj, string name, bool required = true)
        {
            for (Type? type = obj.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo? field = type.GetField(name, Flags | BindingFlags.DeclaredOnly);
                if (field != null)
                    return new ReflectedField<TValue>(obj, field);
            }
            return required ? throw new InvalidOperationException($"The {obj.GetType().FullName} object doesn't have a '{name}' field.") : null!;
        }

        private record ReflectedMethod(object Target, MethodInfo Method) : IReflectedMethod
        {
            public TValue Invoke<TValue>(params object?[] arguments) => (TValue)this.Method.Invoke(this.Target, arguments)!;
            public void Invoke(params object?[] arguments) => this.Method.Invoke(this.Target, arguments);
        }

        private record ReflectedField<TValue>(object Target, FieldInfo Field) : IReflectedField<TValue>
        {
            public TValue GetValue() => (TValue)this.Field.GetValue(this.Target)!;
            public void SetValue(TValue value) => this.Field.SetValue(this.Target, value);
        }
    }

    /// <summary>Players on the other local screens are the connected peers; messages cross to them.</summary>
    public class MultiplayerHelper(string modId) : IMultiplayerHelper
    {
        private static readonly Random Random = new();

        public long GetNewID() => Random.NextInt64(long.MaxValue);

        public IEnumerable<IMultiplayerPeer> GetConnectedPlayers()
            => StardewValley.Game1.otherFarmers.Values.Select(f => (IMultiplayerPeer)new Peer(f.UniqueMultiplayerID, f.IsMainPlayer, ScreenHost.ScreenCount > 1, true, null));

        public IMultiplayerPeer? GetConnectedPlayer(long id) => this.GetConnectedPlayers().FirstOrDefault(p => p.PlayerID == id);

        public void SendMessage<TMessage>(TMessage message, string messageType, string[]? modIDs = null, long[]? playerIDs = null)
        {
            string json = JsonConvert.SerializeObject(message);
            long from = StardewValley.Game1.player.UniqueMultiplayerID;
            for (int screen = 0; screen < ScreenHost.ScreenCount; screen++)
            {
                if (screen == ScreenHost.CurrentScreen)
                    continue;
                ScreenHost.RunAs(screen, () =>
                {
                    if (playerIDs != null && !playerIDs.Contains(StardewValley.Game1.player.UniqueMultiplayerID))
                        return;
                    foreach (ModEvents events in ModEvents.All.ToArray())
                    {
                        string id = ModInfo.Loaded.FirstOrDefault(m => m.Mod == events.Mod)?.Manifest.UniqueID ?? "";
                        if (modIDs == null || modIDs.Contains(id, StringComparer.OrdinalIgnoreCase))
                            events.RaiseOne(new ModMessageReceivedEventArgs(modId, from, messageType, json));
                    }
                });
            }
        }

        public record Peer(long PlayerID, bool IsHost, bool IsSplitScreen, bool HasSmapi, int? ScreenID) : IMultiplayerPeer;
    }

    public class ModHelper : IModHelper
    {
        public ModHelper(Mod mod, IManifest manifest, string directory, IMonitor monitor)
        {
            this.DirectoryPath = directory;
            this.Events = new ModEvents(mod, monitor);
            this.ConsoleCommands = new CommandHelper(manifest.Name);
            this.ModContent = new ModContentHelper(directory, manifest.UniqueID);
            this.ContentPacks = new ContentPackHelper(manifest.UniqueID);
            this.Data = new DataHelper(directory, manifest.UniqueID);
            this.ModRegistry = new ModRegistry(manifest.UniqueID);
            this.Multiplayer = new MultiplayerHelper(manifest.UniqueID);
            this.Translation = new TranslationHelper(directory);
        }

        public string DirectoryPath { get; }
        public IModEvents Events { get; }
        public ICommandHelper ConsoleCommands { get; }
        public IGameContentHelper GameContent { get; } = new GameContentHelper();
        public IModContentHelper ModContent { get; }
        public IContentPackHelper ContentPacks { get; }
        public IDataHelper Data { get; }
        public IInputHelper Input { get; } = new InputHelper();
        public IReflectionHelper Reflection { get; } = new ReflectionHelper();
        public IModRegistry ModRegistry { get; }
        public IMultiplayerHelper Multiplayer { get; }
        public ITranslationHelper Translation { get; }

        public TConfig ReadConfig<TConfig>() where TConfig : class, new()
        {
            string path = Path.Combine(this.DirectoryPath, "config.json");
            TConfig config = File.Exists(path) ? JsonConvert.DeserializeObject<TConfig>(File.ReadAllText(path)) ?? new TConfig() : new TConfig();
            this.WriteConfig(config);
            return config;
        }

        public void WriteConfig<TConfig>(TConfig config) where TConfig : class, new()
            => File.WriteAllText(Path.Combine(this.DirectoryPath, "config.json"), JsonConvert.SerializeObject(config, Formatting.Indented));
    }
}
