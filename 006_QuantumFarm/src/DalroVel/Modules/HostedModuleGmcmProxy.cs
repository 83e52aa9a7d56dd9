/*
 * Wraps a Generic Mod Config Menu API object in a runtime proxy so that each hosted module
 * registers under its own manifest rather than the parent mod's. Wrap closes the generic WrapTyped
 * over the requested interface through reflection. WrapTyped then creates a DispatchProxy
 * implementing that interface and hands it the real API and a derived manifest. On each call the
 * proxy swaps every IManifest argument for that derived manifest and forwards to the real API,
 * rethrowing any inner exception with its original stack.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.ExceptionServices;
using StardewModdingAPI;

namespace DalroVel.Modules;
[SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Keep local/private style consistent.")]
public static class HostedModuleGmcmProxy
{
    public const string GenericModConfigMenuId = "spacechase0.GenericModConfigMenu";
    /// <summary>
    /// interfaceType must be an interface, because DispatchProxy.Create needs one, and it must
    /// satisfy WrapTyped's class constraint or MakeGenericMethod throws.
    /// </summary>
    public static object Wrap(object api, Type interfaceType, IManifest parentManifest, string moduleKey) =>
        typeof(HostedModuleGmcmProxy).GetMethod(nameof(WrapTyped), BindingFlags.Static | BindingFlags.NonPublic)!
            .MakeGenericMethod(interfaceType).Invoke(null, new object[] { api, parentManifest, moduleKey })!;
    private static object WrapTyped<TApi>(object api, IManifest parentManifest, string moduleKey) where TApi : class
    {
        var proxy = System.Reflection.DispatchProxy.Create<TApi, GmcmApiDispatchProxy>();
        var dispatch = (GmcmApiDispatchProxy)(object)proxy;
        dispatch.Inner = api;
        dispatch.Manifest = new HostedModuleConfigManifest(parentManifest, moduleKey);
        return proxy;
    }
    private sealed class HostedModuleConfigManifest : IManifest
    {
        private readonly IManifest Parent;
        /// <summary>
        /// Name and UniqueID are derived per module, while every other member reads through to the
        /// parent; for example, parent UniqueID "A.B" with moduleKey "Fish" gives
        /// "A.B.Module.Fish".
        /// </summary>
        public HostedModuleConfigManifest(IManifest parent, string moduleKey) { Parent = parent; Name = parent.Name + " — " + moduleKey; UniqueID = parent.UniqueID + ".Module." + moduleKey; }
        public string Name { get; }
        public string UniqueID { get; }
        public string Description => Parent.Description;
        public string Author => Parent.Author;
        public ISemanticVersion Version => Parent.Version;
        public ISemanticVersion MinimumApiVersion => Parent.MinimumApiVersion;
        public ISemanticVersion MinimumGameVersion => Parent.MinimumGameVersion;
        public string EntryDll => Parent.EntryDll;
        public IManifestContentPackFor ContentPackFor => Parent.ContentPackFor;
        public IManifestDependency[] Dependencies => Parent.Dependencies;
        public string[] UpdateKeys => Parent.UpdateKeys;
        public IDictionary<string, object> ExtraFields => Parent.ExtraFields;
    }
    public class GmcmApiDispatchProxy : DispatchProxy
    {
        internal object Inner = null!;
        internal IManifest Manifest = null!;
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        {
            if (targetMethod is null) throw new MissingMethodException();
            // The args array is changed in place, and each IManifest argument is replaced, not
            // just the first.
            if (args is not null) for (int i = 0; i < args.Length; i++) if (args[i] is IManifest) args[i] = Manifest;
            // Unwraps the reflection wrapper so callers see the API's own exception; the trailing
            // throw never runs and only satisfies the compiler's return-path check.
            try { return targetMethod.Invoke(Inner, args); }
            catch (TargetInvocationException ex) when (ex.InnerException is not null) { ExceptionDispatchInfo.Capture(ex.InnerException).Throw(); throw; }
        }
    }
}
