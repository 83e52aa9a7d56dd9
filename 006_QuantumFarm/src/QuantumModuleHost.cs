/*
 * Loads a fixed list of module assemblies from the mod's "modules" folder. For each one it creates
 * the single concrete Mod subclass, sets its Helper (a per-module proxy), Monitor and ModManifest
 * through reflection, then runs Entry. Modules that load are kept in Loaded and failures in
 * Failures, both keyed by definition key. Every API, validation and cleanup call looks a module up
 * by its legacy id through ResolveHostedModule and then calls methods by name on the object that
 * module's GetApi returns. LoadAll must run first; until then every lookup returns null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using StardewModdingAPI;
using DalroVel.Shared;

namespace QuantumFarm;

/// <summary>Loads the pinned-source modules as independent assemblies and gives each a per-module API view.</summary>
internal sealed class QuantumModuleHost
{
    /// <summary>
    /// Each entry holds a key (the folder name and the Loaded/Failures key), an assembly file name,
    /// and the legacy id that callers use for lookups. Modules load in this order, so if a module's
    /// Entry asks for a later module it gets null, because that module is not in Loaded yet.
    /// </summary>
    private static readonly ModuleDefinition[] Definitions =
    [
        new("HomesteadFarmhands", "HomesteadFarmhands.dll", "dtorgo.HomesteadFarmhands"),
        new("QuantumCarpentry", "QuantumCarpentry.dll", "YourName.QuantumCarpentry"),
        new("CabinStyles", "CabinStyles.dll", "devalpha.CabinStyles"),
        new("FarmMover", "FarmMover.dll", "org.draronex.farmmoever"),
        new("MoveGreenhousePlot", "MoveGreenhousePlot.dll", "devdelta.MoveGreenhousePlot"),
        new("WarpToCabin", "WarpToCabin.dll", "devalpha.WarpToCabin"),
        new("PetSpawnLocation", "PetSpawnLocation.dll", "devepsilon.petspawnlocation"),
        new("LevelUpTogether", "LevelUpTogether.dll", "yourname.LevelUpTogether"),
        new("FinallyObelisks", "FinallyObelisks.dll", "devbeta.FinallyObelisks"),
        new("AllProfessions", "AllProfessions.dll", "cantorsdust.AllProfessions"),
        new("CentralStation", "CentralStation.dll", "dortatro.QuantumFarm.Travel"),
    ];

    private readonly IModHelper Helper;
    private readonly IMonitor Monitor;
    private readonly IManifest Manifest;
    private readonly Dictionary<string, Mod> Loaded = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> Failures = new(StringComparer.OrdinalIgnoreCase);

    public QuantumModuleHost(IModHelper helper, IMonitor monitor, IManifest manifest)
    {
        Helper = helper;
        Monitor = monitor;
        Manifest = manifest;
    }

    public void LoadAll()
    {
        // Resolving fires only after the default context fails to find an assembly, so module
        // dependencies are then found by file name anywhere under "modules".
        AssemblyLoadContext.Default.Resolving += ResolveComponentAssembly;
        foreach (var definition in Definitions)
            Load(definition);
    }

    /// <summary>
    /// Returns null if the id matches no definition, if the module failed to load, or if its GetApi
    /// returns null.
    /// </summary>
    public object GetLegacyApi(string legacyId)
    { return ResolveHostedModule(legacyId)?.GetApi(); }

    public object InvokeLegacyApi(string legacyId, string method, params object[] arguments)
    {
        var api = GetLegacyApi(legacyId);
        // Only public instance methods are matched by name. If the method is missing the result is
        // null. If the method is overloaded, GetMethod throws AmbiguousMatchException, and
        // exceptions thrown by the target arrive wrapped in TargetInvocationException.
        return api?.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public)?.Invoke(api, arguments);
    }

    /// <summary>Reports QuantumFarm's exact component-load evidence without letting a host failure mask a component failure.</summary>
    public IDictionary<string, string> GetValidationStatus()
    {
        // PASSED needs three things: no recorded failures, every definition key present in Loaded,
        // and the content pack registered. For example, ten of eleven modules loaded gives FAILED.
        return new Dictionary<string, string>
        {
            ["State"] = Failures.Count == 0 && Definitions.All(item => Loaded.ContainsKey(item.Key)) &&
                Helper.ModRegistry.IsLoaded("dortatro.QuantumFarm.Content") ? "PASSED" : "FAILED",
            ["Expected"] = string.Join(",", Definitions.Select(item => item.Key)),
            ["Loaded"] = string.Join(",", Loaded.Keys),
            ["ContentPack"] = Helper.ModRegistry.IsLoaded("dortatro.QuantumFarm.Content").ToString(),
            ["Failures"] = string.Join("; ", Failures.Select(item => item.Key + ": " + item.Value)),
        };
    }

    public IDictionary<string, string> InvokeValidation(string legacyId, string method, string suiteId)
    {
        var api = GetLegacyApi(legacyId);
        // GetMethod without flags matches public instance or static methods. A null result, or a
        // return value that is not IDictionary<string, string>, makes this method return null.
        var validationMethod = api?.GetType().GetMethod(method);
        if (validationMethod == null)
            return null;
        return validationMethod.Invoke(api, [suiteId]) as IDictionary<string, string>;
    }

    public void InvokeValidationCleanup(string legacyId, string suiteId)
    {
        var api = GetLegacyApi(legacyId);
        // If there is no API or no public "Cleanup" method, nothing happens.
        api?.GetType().GetMethod("Cleanup")?.Invoke(api, [suiteId]);
    }

    private void Load(ModuleDefinition definition)
    {
        try
        {
            // For example, "FarmMover" resolves to <mod
            // directory>/modules/FarmMover/FarmMover.dll.
            var assemblyPath = Path.Combine(Helper.DirectoryPath, "modules", definition.Key, definition.Assembly);
            var assembly = PackageFiles.LoadAssembly(assemblyPath);
            // Single throws when the assembly has zero or several concrete Mod subclasses. That
            // exception is caught below and recorded as a failure.
            var moduleType = assembly.GetTypes().Single(type => !type.IsAbstract && typeof(Mod).IsAssignableFrom(type));
            var module = (Mod)Activator.CreateInstance(moduleType);
            // Helper must be set before Entry, because Entry receives module.Helper. The proxy
            // also gets ResolveHostedModule so one module can reach another's instance.
            SetModProperty(module, "Helper", ModuleHelperProxy.Create(Helper, definition.Key, definition.LegacyId, Manifest, ResolveHostedModule));
            SetModProperty(module, "Monitor", Monitor);
            // Uses the registry's manifest for the legacy id when one is registered, otherwise the
            // host's own manifest.
            SetModProperty(module, "ModManifest", Helper.ModRegistry.Get(definition.LegacyId)?.Manifest ?? Manifest);
            module.Entry(module.Helper);
            // A module is recorded only after Entry returns without throwing.
            Loaded[definition.Key] = module;
            Monitor.Log($"Loaded {definition.Key} as a QuantumFarm module.", LogLevel.Trace);
        }
        catch (Exception error)
        {
            // GetBaseException unwraps wrapper exceptions such as TargetInvocationException, so
            // the innermost message is recorded.
            Failures[definition.Key] = error.GetBaseException().Message;
            Monitor.Log($"Couldn't load QuantumFarm module {definition.Key}: {error}", LogLevel.Error);
        }
    }

    private Mod ResolveHostedModule(string legacyId)
    {
        // Matches legacy ids case-insensitively, then returns a module only if that definition
        // actually loaded.
        var definition = Definitions.FirstOrDefault(item => item.LegacyId.Equals(legacyId, StringComparison.OrdinalIgnoreCase));
        return definition != null && Loaded.TryGetValue(definition.Key, out var module) ? module : null;
    }

    private Assembly ResolveComponentAssembly(AssemblyLoadContext context, AssemblyName name)
    {
        // Takes the first file with the requested name found in any subfolder, so if two modules
        // ship the same DLL, enumeration order decides which one loads.
        var candidate = PackageFiles.EnumerateFiles(
            Path.Combine(Helper.DirectoryPath, "modules"),
            name.Name + ".dll",
            SearchOption.AllDirectories).FirstOrDefault();
        // Returning null lets normal resolution fail as usual.
        return candidate == null ? null : PackageFiles.LoadAssembly(candidate);
    }

    private static void SetModProperty(Mod module, string name, object value)
    {
        typeof(Mod).GetProperty(name).SetValue(module, value);
    }
}
