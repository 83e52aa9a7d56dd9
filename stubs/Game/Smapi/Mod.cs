// Stand-in for SMAPI's mod-facing core (Mod, helpers, monitor, manifest, context): a plain model written from the mods' callers.
using StardewModdingAPI.Events;
using StardewModdingAPI.Framework;

namespace StardewModdingAPI
{
    public abstract class Mod : IDisposable
    {
        public IModHelper Helper { get; set; } = null!;
        public IMonitor Monitor { get; set; } = null!;
        public IManifest ModManifest { get; set; } = null!;

        public abstract void Entry(IModHelper helper);

        public virtual object? GetApi() => null;

        public virtual object? GetApi(IModInfo mod) => this.GetApi();

        public void Dispose() { }
    }

    public enum LogLevel { Trace, Debug, Info, Warn, Error, Alert }

    public interface IMonitor
    {
        bool IsVerbose { get; }
        void Log(string message, LogLevel level = LogLevel.Trace);
        void LogOnce(string message, LogLevel level = LogLevel.Trace);
        void VerboseLog(string message);
    }

    public interface ISemanticVersion
    {
        int MajorVersion { get; }
        int MinorVersion { get; }
        int PatchVersion { get; }
        string ToString();
    }

    public interface IManifestContentPackFor
    {
        string UniqueID { get; }
        ISemanticVersion? MinimumVersion { get; }
    }

    public interface IManifestDependency
    {
        string UniqueID { get; }
        ISemanticVersion? MinimumVersion { get; }
        bool IsRequired { get; }
    }

    public interface IManifest
    {
        string Name { get; }
        string Description { get; }
        string Author { get; }
        ISemanticVersion Version { get; }
        ISemanticVersion? MinimumApiVersion { get; }
        string UniqueID { get; }
        string? EntryDll { get; }
        IManifestContentPackFor? ContentPackFor { get; }
        IManifestDependency[] Dependencies { get; }
        string[] UpdateKeys { get; }
        IDictionary<string, object> ExtraFields { get; }
    }

    public interface IModInfo
    {
        IManifest Manifest { get; }
        bool IsContentPack { get; }
    }

    public interface IModRegistry
    {
        string ModID { get; }
        IEnumerable<IModInfo> GetAll();
        IModInfo? Get(string uniqueID);
        bool IsLoaded(string uniqueID);
        object? GetApi(string uniqueID);
        TInterface? GetApi<TInterface>(string uniqueID) where TInterface : class;
    }

    public interface ICommandHelper
    {
        ICommandHelper Add(string name, string documentation, Action<string, string[]> callback);
    }

    public interface ITranslationHelper
    {
        string Locale { get; }
        Translation Get(string key);
        Translation Get(string key, object? tokens);
        IEnumerable<Translation> GetTranslations();
    }

    public interface IModContentHelper
    {
        T Load<T>(string relativePath) where T : notnull;
        IAssetName GetInternalAssetName(string relativePath);
    }

    public interface IGameContentHelper
    {
        T Load<T>(string assetName) where T : notnull;
        T Load<T>(IAssetName assetName) where T : notnull;
        bool InvalidateCache(string assetName);
        bool InvalidateCache(IAssetName assetName);
        bool InvalidateCache(Func<IAssetInfo, bool> predicate);
        IAssetName ParseAssetName(string rawName);
    }

    public interface IContentPack
    {
        string DirectoryPath { get; }
        IManifest Manifest { get; }
        ITranslationHelper Translation { get; }
        IModContentHelper ModContent { get; }
        bool HasFile(string path);
        TModel? ReadJsonFile<TModel>(string path) where TModel : class;
        void WriteJsonFile<TModel>(string path, TModel data) where TModel : class;
    }

    public interface IContentPackHelper
    {
        IEnumerable<IContentPack> GetOwned();
        IContentPack CreateFake(string directoryPath);
        IContentPack CreateTemporary(string directoryPath, string id, string name, string description, string author, ISemanticVersion version);
    }

    public interface IReflectedMethod
    {
        TValue Invoke<TValue>(params object?[] arguments);
        void Invoke(params object?[] arguments);
    }

    public interface IReflectedField<TValue>
    {
        TValue GetValue();
        void SetValue(TValue value);
    }

    public interface IReflectionHelper
    {
        IReflectedMethod GetMethod(object obj, string name, bool required = true);
        IReflectedField<TValue> GetField<TValue>(object obj, string name, bool required = true);
    }

    public interface ICursorPosition
    {
        Microsoft.Xna.Framework.Vector2 AbsolutePixels { get; }
        Microsoft.Xna.Framework.Vector2 ScreenPixels { get; }
        Microsoft.Xna.Framework.Vector2 Tile { get; }
        Microsoft.Xna.Framework.Vector2 GrabTile { get; }
    }

    public interface IInputHelper
    {
        bool IsDown(SButton button);
        bool IsSuppressed(SButton button);
        void Suppress(SButton button);
        ICursorPosition GetCursorPosition();
    }

    public interface IMultiplayerPeer
    {
        long PlayerID { get; }
        bool IsHost { get; }
        bool IsSplitScreen { get; }
        bool HasSmapi { get; }
        int? ScreenID { get; }
    }

    public interface IMultiplayerHelper
    {
        long GetNewID();
        IEnumerable<IMultiplayerPeer> GetConnectedPlayers();
        IMultiplayerPeer? GetConnectedPlayer(long id);
        void SendMessage<TMessage>(TMessage message, string messageType, string[]? modIDs = null, long[]? playerIDs = null);
    }

    public interface IDataHelper
    {
        TModel? ReadJsonFile<TModel>(string path) where TModel : class;
        void WriteJsonFile<TModel>(string path, TModel? data) where TModel : class;
        TModel? ReadSaveData<TModel>(string key) where TModel : class;
        void WriteSaveData<TModel>(string key, TModel? data) where TModel : class;
        TModel? ReadGlobalData<TModel>(string key) where TModel : class;
        void WriteGlobalData<TModel>(string key, TModel? data) where TModel : class;
    }

    public interface IModHelper
    {
        string DirectoryPath { get; }
        IModEvents Events { get; }
        ICommandHelper ConsoleCommands { get; }
        IGameContentHelper GameContent { get; }
        IModContentHelper ModContent { get; }
        IContentPackHelper ContentPacks { get; }
        IDataHelper Data { get; }
        IInputHelper Input { get; }
        IReflectionHelper Reflection { get; }
        IModRegistry ModRegistry { get; }
        IMultiplayerHelper Multiplayer { get; }
        ITranslationHelper Translation { get; }
        TConfig ReadConfig<TConfig>() where TConfig : class, new();
        void WriteConfig<TConfig>(TConfig config) where TConfig : class, new();
    }

    public static class Context
    {
        public static bool IsGameLaunched { get; set; }
        public static bool IsWorldReady { get; set; }
        public static bool IsMainPlayer => !IsWorldReady || StardewValley.Game1.IsMasterGame;
        public static bool IsMultiplayer => StardewValley.Game1.IsMultiplayerSession;
        public static bool IsSplitScreen => ScreenHost.ScreenCount > 1;
        public static int ScreenId => ScreenHost.CurrentScreen;
        public static bool HasRemotePlayers => false;
        public static bool IsPlayerFree => IsWorldReady && StardewValley.Game1.activeClickableMenu == null && StardewValley.Game1.CurrentEvent == null;
        public static bool CanPlayerMove => IsPlayerFree;
    }

    public static class Constants
    {
        public static string GamePath { get; set; } = AppContext.BaseDirectory;
        public static string DataPath => Path.Combine(GamePath, "AppData");
        public static string SavesPath => Path.Combine(DataPath, "Saves");
        public static string? SaveFolderName => Context.IsWorldReady ? $"{StardewValley.Game1.player.Name}_{StardewValley.Game1.uniqueIDForThisGame}" : null;
        public static string? CurrentSavePath => SaveFolderName == null ? null : Path.Combine(SavesPath, SaveFolderName);
        public static ISemanticVersion ApiVersion { get; } = new SemanticVersion("4.1.0");
    }

    public enum SButton
    {
        None = 0,
        MouseLeft = 1000, MouseRight, MouseMiddle,
        ControllerA = 2000, ControllerB, ControllerX, ControllerY, ControllerBack, ControllerStart,
        Escape = 27, Space = 32, PageUp = 33, PageDown = 34, Left = 37, Up, Right, Down,
        Delete = 46, D0 = 48, D1, D2, D3, D4, D5, D6, D7, D8, D9,
        A = 65, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1 = 112, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift = 160, RightShift, LeftControl, RightControl, LeftAlt, RightAlt,
        Enter = 13, Tab = 9, Back = 8,
    }

    public static class SButtonExtensions
    {
        public static bool IsActionButton(this SButton button) => button is SButton.MouseRight or SButton.X or SButton.ControllerA;
        public static bool IsUseToolButton(this SButton button) => button is SButton.MouseLeft or SButton.C or SButton.ControllerX;
    }

    public class SemanticVersion : ISemanticVersion
    {
        public SemanticVersion(string version)
        {
            int[] parts = version.Split('.').Select(p => int.TryParse(p, out int n) ? n : 0).Concat(new[] { 0, 0, 0 }).ToArray();
            this.MajorVersion = parts[0];
            this.MinorVersion = parts[1];
            this.PatchVersion = parts[2];
        }

        public int MajorVersion { get; }
        public int MinorVersion { get; }
        public int PatchVersion { get; }
        public override string ToString() => $"{this.MajorVersion}.{this.MinorVersion}.{this.PatchVersion}";
    }

}

namespace StardewModdingAPI.Utilities
{
    public partial class PerScreen<T>
    {
        private readonly Func<T> create;
        private readonly Dictionary<int, T> values = new();

        public PerScreen() : this(() => default!) { }

        public PerScreen(Func<T> createNewState) => this.create = createNewState;

        public T Value
        {
            get => this.GetValueForScreen(Context.ScreenId);
            set => this.SetValueForScreen(Context.ScreenId, value);
        }

        public T GetValueForScreen(int screenId)
        {
            if (!this.values.TryGetValue(screenId, out T? value))
                this.values[screenId] = value = this.create();
            return value;
        }

        public void SetValueForScreen(int screenId, T value) => this.values[screenId] = value;

        public IEnumerable<KeyValuePair<int, T>> GetActiveValues() => this.values.ToArray();

        public void ResetAllScreens() => this.values.Clear();
    }
}

namespace StardewModdingAPI
{

    public class Translation
    {
        private readonly string key;
        private readonly string? text;

        public Translation(string key, string? text)
        {
            this.key = key;
            this.text = text;
        }

        public Translation Default(string? defaultText) => this.HasValue() ? this : new Translation(this.key, defaultText);

        public Translation Tokens(object? tokens)
        {
            if (tokens == null || this.text == null)
                return this;
            string result = this.text;
            IEnumerable<KeyValuePair<string, object?>> pairs = tokens is System.Collections.IDictionary dict
                ? dict.Keys.Cast<object>().Select(k => new KeyValuePair<string, object?>(k.ToString()!, dict[k]))
                : tokens.GetType().GetProperties().Select(p => new KeyValuePair<string, object?>(p.Name, p.GetValue(tokens)));
            foreach (var pair in pairs)
                result = result.Replace("{{" + pair.Key + "}}", pair.Value?.ToString(), StringComparison.OrdinalIgnoreCase);
            return new Translation(this.key, result);
        }

        public bool HasValue() => !string.IsNullOrEmpty(this.text);

        public override string ToString() => this.text ?? $"(no translation:{this.key})";

        public static implicit operator string(Translation translation) => translation.ToString();
    }
}
