// The host program's mod loader: reads manifest.json and the EntryDll of each folder, creates the one Mod subclass and calls Entry.
using System.Reflection;
using StardewModdingAPI;
using StardewModdingAPI.Framework;

namespace StardewHost
{
    public static class ModLoader
    {
        /// <summary>Loads mod and content pack folders (or the folders inside them): content packs first, as SMAPI does.</summary>
        public static void LoadAll(IEnumerable<string> folders)
        {
            var found = folders.SelectMany(Find).Select(folder => (Folder: folder, Manifest: Manifest.Read(folder))).ToList();
            foreach (var pack in found.Where(p => p.Manifest.EntryDll == null))
            {
                // A content pack is listed even when no installed mod matches its ContentPackFor,
                // which SMAPI would refuse.
                ModInfo.Loaded.Add(new ModInfo(pack.Manifest, pack.Folder, null));
                HostOutput.Print("SMAPI", $"Loaded content pack {pack.Manifest.Name} ({pack.Manifest.UniqueID}) for {pack.Manifest.ContentPackFor?.UniqueID}");
            }
            // Mods run Entry in the order found: folders as given, and the folders inside them by
            // name. SMAPI instead sorts mods by the dependencies in their manifests first.
            foreach (var mod in found.Where(p => p.Manifest.EntryDll != null))
                Load(mod.Folder, mod.Manifest);
        }

        private static IEnumerable<string> Find(string folder)
            => File.Exists(Path.Combine(folder, "manifest.json")) ? new[] { folder } : Directory.GetDirectories(folder).Order().SelectMany(Find);

        private static void Load(string folder, Manifest manifest)
        {
            Assembly assembly = Assembly.LoadFrom(Path.Combine(folder, manifest.EntryDll));
            Type[] modTypes = assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(Mod)) && !t.IsAbstract).ToArray();
            if (modTypes.Length != 1)
            {
                HostOutput.Print("SMAPI", $"Skipped {manifest.Name}: its DLL has {modTypes.Length} Mod subclasses, not one.");
                return;
            }

            var mod = (Mod)Activator.CreateInstance(modTypes[0])!;
            var monitor = new StardewModdingAPI.Framework.Monitor(manifest.Name);
            mod.ModManifest = manifest;
            mod.Monitor = monitor;
            mod.Helper = new ModHelper(mod, manifest, folder, monitor);
            ModInfo.Loaded.Add(new ModInfo(manifest, folder, mod));
            HostOutput.Print("SMAPI", $"Loaded {manifest.Name} {manifest.Version} ({manifest.UniqueID})");
            try
            {
                mod.Entry(mod.Helper);
            }
            catch (Exception ex)
            {
                monitor.Log($"Mod crashed on entry and might not work correctly. Technical details:\n{ex}", LogLevel.Error);
            }
        }

        /// <summary>Lists an outside mod as installed, with no code of its own here.</summary>
        public static void ReportInstalled(string uniqueId)
            => ModInfo.Loaded.Add(new ModInfo(new Manifest { UniqueID = uniqueId, Name = uniqueId }, "", null));
    }
}
