/*
 * Builds a per-module IModHelper from the host's helper. The constructor points DirectoryPath at
 * modules/<key> and creates a fake content pack there; the data helper and the registry are then
 * built around that pack and the given callbacks. Config, JSON files, mod content and translations
 * go through the pack, while events, input, reflection, game content and save or global data stay
 * with the host.
 */
using System;
using System.Collections.Generic;
using System.IO;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using DalroVel.Modules;

namespace QuantumFarm;

/// <summary>
/// Gives a hosted module its own view of QuantumFarm's helper: its files (config, content, data,
/// translations) resolve under modules/&lt;Key&gt;, its registry also knows the other hosted modules,
/// and Generic Mod Config Menu sees it as its own entry. Everything else is the host's helper.
/// </summary>
internal sealed class ModuleHelperProxy : IModHelper
{
    private readonly IModHelper Host;
    private readonly IContentPack Files;

    /// <summary>
    /// DirectoryPath has to be set before CreateFake reads it, and Files before the data helper
    /// that wraps it, so these assignments keep their order.
    /// </summary>
    private ModuleHelperProxy(IModHelper host, string key, IManifest manifest, Func<string, Mod> resolveHostedModule)
    {
        Host = host;
        DirectoryPath = Path.Combine(host.DirectoryPath, "modules", key);
        Files = host.ContentPacks.CreateFake(DirectoryPath);
        Data = new ModuleDataHelper(host.Data, Files);
        ModRegistry = new ModuleRegistry(host.ModRegistry, key, manifest, resolveHostedModule);
    }

    public static IModHelper Create(IModHelper helper, string key, string legacyId, IManifest manifest, Func<string, Mod> resolveHostedModule)
    {
        return new ModuleHelperProxy(helper, key, manifest, resolveHostedModule);
    }

    public string DirectoryPath { get; }
    public IModEvents Events => Host.Events;
    public ICommandHelper ConsoleCommands => Host.ConsoleCommands;
    public IGameContentHelper GameContent => Host.GameContent;
    /// <summary>
    /// Mod content and translations come from the fake pack, so asset loads and i18n files resolve
    /// inside the module folder, while GameContent stays the host's.
    /// </summary>
    public IModContentHelper ModContent => Files.ModContent;
    public IContentPackHelper ContentPacks => Host.ContentPacks;
    public IDataHelper Data { get; }
    public IInputHelper Input => Host.Input;
    public IReflectionHelper Reflection => Host.Reflection;
    public IModRegistry ModRegistry { get; }
    public IMultiplayerHelper Multiplayer => Host.Multiplayer;
    public ITranslationHelper Translation => Files.Translation;

    public TConfig ReadConfig<TConfig>() where TConfig : class, new()
    {
        // A missing config.json gives a new TConfig with default values. Writing it back straight
        // away creates the file on first read and adds any properties the file lacked.
        TConfig config = Files.ReadJsonFile<TConfig>("config.json") ?? new TConfig();
        WriteConfig(config);
        return config;
    }

    public void WriteConfig<TConfig>(TConfig config) where TConfig : class, new()
    {
        Files.WriteJsonFile("config.json", config);
    }

    /// <summary>JSON files live in the module folder; save and global data stay with the host.</summary>
    private sealed class ModuleDataHelper : IDataHelper
    {
        private readonly IDataHelper Host;
        private readonly IContentPack Files;

        public ModuleDataHelper(IDataHelper host, IContentPack files)
        {
            Host = host;
            Files = files;
        }

        public TModel? ReadJsonFile<TModel>(string path) where TModel : class => Files.ReadJsonFile<TModel>(path);
        public void WriteJsonFile<TModel>(string path, TModel? data) where TModel : class
        {
            // Null data deletes the file instead of writing it, so a later ReadJsonFile for the
            // same path gives null; the path is joined to the module folder unchanged.
            if (data == null)
                File.Delete(Path.Combine(Files.DirectoryPath, path));
            else
                Files.WriteJsonFile(path, data);
        }
        /// <summary>
        /// Save and global data go through the host's helper under the host's mod, so two modules
        /// using the same key share one entry.
        /// </summary>
        public TModel? ReadSaveData<TModel>(string key) where TModel : class => Host.ReadSaveData<TModel>(key);
        public void WriteSaveData<TModel>(string key, TModel? data) where TModel : class => Host.WriteSaveData(key, data);
        public TModel? ReadGlobalData<TModel>(string key) where TModel : class => Host.ReadGlobalData<TModel>(key);
        public void WriteGlobalData<TModel>(string key, TModel? data) where TModel : class => Host.WriteGlobalData(key, data);
    }

    /// <summary>The host's registry, which also answers for hosted modules and wraps Generic Mod Config Menu's API.</summary>
    private sealed class ModuleRegistry : IModRegistry
    {
        private readonly IModRegistry Host;
        private readonly string Key;
        private readonly IManifest Manifest;
        private readonly Func<string, Mod> ResolveHostedModule;

        public ModuleRegistry(IModRegistry host, string key, IManifest manifest, Func<string, Mod> resolveHostedModule)
        {
            Host = host;
            Key = key;
            Manifest = manifest;
            ResolveHostedModule = resolveHostedModule;
        }

        /// <summary>
        /// Reports the host's id, not the module's.
        /// </summary>
        public string ModID => Host.ModID;
        /// <summary>
        /// Only mods the host registry knows appear here; hosted modules are found only through
        /// IsLoaded and GetApi.
        /// </summary>
        public IEnumerable<IModInfo> GetAll() => Host.GetAll();
        public IModInfo? Get(string uniqueID) => Host.Get(uniqueID);
        public bool IsLoaded(string uniqueID) => ResolveHostedModule(uniqueID) != null || Host.IsLoaded(uniqueID);
        /// <summary>
        /// A hosted module whose GetApi returns null also falls through to the host registry for
        /// the same id.
        /// </summary>
        public object? GetApi(string uniqueID) => ResolveHostedModule(uniqueID)?.GetApi() ?? Host.GetApi(uniqueID);

        public TInterface? GetApi<TInterface>(string uniqueID) where TInterface : class
        {
            // Unlike the untyped overload, a hosted module's API is cast with as, so an API that
            // does not implement TInterface gives null without asking the host.
            if (ResolveHostedModule(uniqueID) is Mod module)
                return module.GetApi() as TInterface;
            TInterface? api = Host.GetApi<TInterface>(uniqueID);
            // Only the Generic Mod Config Menu API, matched by id case-insensitively, is wrapped,
            // using this module's manifest and key; every other API is returned unchanged.
            if (api != null && string.Equals(uniqueID, HostedModuleGmcmProxy.GenericModConfigMenuId, StringComparison.OrdinalIgnoreCase))
                return (TInterface)HostedModuleGmcmProxy.Wrap(api, typeof(TInterface), Manifest, Key);
            return api;
        }
    }
}
