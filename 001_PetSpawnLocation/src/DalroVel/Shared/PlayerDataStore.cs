/*
 * Reads and writes JSON files inside per-mod subfolders of ConfigFiles-v2 under the game
 * directory. Each subfolder gets its own fake content pack, cached per helper by full path. Both
 * the folder name and the relative path are checked before use. A read returns null for a missing
 * file and writes nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using StardewModdingAPI;

namespace DalroVel.Shared
{
    /// <summary>
    /// Owns files under <c>Stardew Valley/ConfigFiles-v2</c> through a
    /// dedicated content-pack-style file tree.
    /// </summary>
    internal static class PlayerDataStore
    {
        private const string DirectoryName = "ConfigFiles-v2";
        /// <summary>
        /// Caches one pack per full directory path for each helper. The entries are kept until the
        /// helper itself is collected.
        /// </summary>
        private static readonly ConditionalWeakTable<IModHelper, Dictionary<string, IContentPack>> Stores = new ConditionalWeakTable<IModHelper, Dictionary<string, IContentPack>>();

        public static T ReadJsonFile<T>(IModHelper helper, IMonitor monitor, string modDirectory, string relativePath) where T : class
        {
            ValidateRelativePath(relativePath);
            IContentPack store = OpenStore(helper, modDirectory);
            // No defaults are created here, so the caller must handle null.
            return store.HasFile(relativePath) ? store.ReadJsonFile<T>(relativePath) : null;
        }

        public static void WriteJsonFile<T>(IModHelper helper, string modDirectory, string relativePath, T value) where T : class
        {
            ValidateRelativePath(relativePath);
            OpenStore(helper, modDirectory).WriteJsonFile(relativePath, value);
        }

        private static IContentPack OpenStore(IModHelper helper, string modDirectory)
        {
            ValidateSegment(modDirectory, "modDirectory");
            string directoryPath = Path.Combine(Constants.GamePath, DirectoryName, modDirectory);
            Dictionary<string, IContentPack> modStores = Stores.GetValue(helper, _ => new Dictionary<string, IContentPack>(StringComparer.Ordinal));
            // Concurrent callers get the same dictionary from GetValue. The lock makes the check,
            // creation and Add happen once per path.
            lock (modStores)
            {
                if (!modStores.TryGetValue(directoryPath, out IContentPack contentPack))
                {
                    Directory.CreateDirectory(directoryPath);
                    contentPack = helper.ContentPacks.CreateFake(directoryPath);
                    modStores.Add(directoryPath, contentPack);
                }
                return contentPack;
            }
        }

        private static void ValidateSegment(string value, string parameter)
        {
            // "a/b" fails because GetFileName returns "b". "." and ".." pass that check and are
            // rejected explicitly.
            if (string.IsNullOrWhiteSpace(value) || !string.Equals(value, Path.GetFileName(value), StringComparison.Ordinal) || value == "." || value == "..")
                throw new ArgumentException("Data-store names must be a single directory name.", parameter);
        }

        private static void ValidateRelativePath(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || Path.IsPathRooted(value))
                throw new ArgumentException("Player-data paths must be relative.", nameof(value));

            // Backslashes are turned into slashes so both separators split. This rejects "a//b"
            // for its empty segment and "a/../b" for its parent step, while "saves/farm.json"
            // passes.
            foreach (string segment in value.Replace('\\', '/').Split('/'))
            {
                if (string.IsNullOrWhiteSpace(segment) || segment == "." || segment == "..")
                    throw new ArgumentException("Player-data paths may not escape their store.", nameof(value));
            }
        }
    }
}
