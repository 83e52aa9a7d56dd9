/*
 * Keeps player settings as JSON files in a ConfigFiles-v2 folder under the game directory, reached
 * through a fake content pack that is created once per helper. Load returns the stored file, or
 * writes and returns defaults when no file exists. Any failure after validation is logged, and the
 * session gets fresh defaults with nothing written. Save writes a temporary copy first and skips
 * the swap when the content matches apart from formatting. Both methods check the file name before
 * their try block, so a bad name throws to the caller instead of being logged.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using StardewModdingAPI;

namespace DalroVel.Shared
{
    /// <summary>
    /// Persists player-only preferences under the shared
    /// <c>ConfigFiles-v2</c> directory instead of a mod installation.
    /// </summary>
    internal static class PlayerConfigStore
    {
        private const string DirectoryName = "ConfigFiles-v2";

        /// <summary>
        /// The table entry lives only as long as its helper. The Lazy delays creating the directory
        /// and the content pack until the first OpenStore call, and its default thread-safety mode
        /// runs that setup once.
        /// </summary>
        private static readonly ConditionalWeakTable<IModHelper, Lazy<IContentPack>> Stores =
            new ConditionalWeakTable<IModHelper, Lazy<IContentPack>>();

        /// <summary>Reads a player-only config, or writes its defaults.</summary>
        public static T Load<T>(
            IModHelper helper,
            IMonitor monitor,
            string fileName
        )
            where T : class, new()
        {
            // Builds a new T on every call, including the call in the error fallback, so callers
            // never share a defaults instance.
            return Load(helper, monitor, fileName, () => new T());
        }

        /// <summary>
        /// Reads a player-only config, or writes creator defaults.
        /// The reader owns versioning and migration.
        /// </summary>
        public static T Load<T>(
            IModHelper helper,
            IMonitor monitor,
            string fileName,
            Func<T> readDefaults
        )
            where T : class
        {
            ValidateFileName(fileName);
            if (readDefaults == null)
                throw new ArgumentNullException(nameof(readDefaults));

            try
            {
                IContentPack store = OpenStore(helper);
                if (store.HasFile(fileName))
                {
                    T storedConfig = store.ReadJsonFile<T>(fileName);
                    // A null read result becomes an exception, so the catch below logs it and
                    // falls back to defaults.
                    return storedConfig ?? throw new InvalidDataException("The player config file is empty: " + GetPath(fileName));
                }

                string configPath = GetPath(fileName);
                T defaults = readDefaults();
                // If this write throws, the catch calls readDefaults again, so the caller gets a
                // new instance instead of the one that failed to save.
                store.WriteJsonFile(fileName, defaults);
                monitor.Log($"Created player-only settings at '{configPath}'.", LogLevel.Info);
                return defaults;
            }
            catch (Exception err)
            {
                monitor.Log(
                    $"Couldn't load player settings from '{GetPath(fileName)}'; using defaults for this session.\n{err}",
                    LogLevel.Error
                );
                return readDefaults();
            }
        }

        /// <summary>
        /// Writes the settings through a temporary file in the same
        /// directory, then replaces or moves it over the destination.
        /// </summary>
        public static void Save<T>(
            IModHelper helper,
            IMonitor monitor,
            string fileName,
            T config
        )
            where T : class
        {
            ValidateFileName(fileName);

            try
            {
                IContentPack store = OpenStore(helper);
                // For "settings.json" this gives ".settings." plus 32 hex digits plus ".json". The
                // copy sits in the same folder as the destination, so the replace or move happens
                // inside one directory.
                string temporaryFileName =
                    "." +
                    Path.GetFileNameWithoutExtension(fileName) +
                    "." +
                    Guid.NewGuid().ToString("N") +
                    ".json";
                string temporaryPath = GetPath(temporaryFileName);
                string destinationPath = GetPath(fileName);

                try
                {
                    store.WriteJsonFile(temporaryFileName, config);

                    // A file that differs only in whitespace outside strings is left untouched,
                    // and the finally block removes the unused temporary copy.
                    if (File.Exists(destinationPath) && JsonFilesEqual(destinationPath, temporaryPath))
                        return;

                    // File.Replace needs an existing destination, so Move is used for the first
                    // save.
                    if (File.Exists(destinationPath))
                        File.Replace(temporaryPath, destinationPath, destinationBackupFileName: null);
                    else
                        File.Move(temporaryPath, destinationPath);
                }
                finally
                {
                    // After a successful Replace or Move the temporary file no longer exists. This
                    // only clears it after an early return or a failure.
                    if (File.Exists(temporaryPath))
                        File.Delete(temporaryPath);
                }
            }
            catch (Exception err)
            {
                monitor.Log(
                    $"Couldn't save player settings to '{GetPath(fileName)}'.\n{err}",
                    LogLevel.Error
                );
            }
        }

        private static bool JsonFilesEqual(string leftPath, string rightPath)
        {
            return string.Equals(
                ReadSignificantJson(leftPath),
                ReadSignificantJson(rightPath),
                StringComparison.Ordinal
            );
        }

        /// <summary>
        /// Copies every character inside a string literal unchanged and drops whitespace outside
        /// strings. For example, { "a": "b c" } becomes {"a":"b c"}. The escaping flag stops \"
        /// from ending the string.
        /// </summary>
        private static string ReadSignificantJson(string path)
        {
            string json = File.ReadAllText(path);
            var result = new System.Text.StringBuilder(json.Length);
            bool inString = false;
            bool escaping = false;

            foreach (char c in json)
            {
                if (inString)
                {
                    result.Append(c);
                    if (escaping)
                        escaping = false;
                    else if (c == '\\')
                        escaping = true;
                    else if (c == '"')
                        inString = false;
                    continue;
                }

                if (c == '"')
                {
                    inString = true;
                    result.Append(c);
                }
                else if (!char.IsWhiteSpace(c))
                {
                    result.Append(c);
                }
            }

            return result.ToString();
        }

        private static IContentPack OpenStore(IModHelper helper)
        {
            // GetValue adds one Lazy per helper, and .Value runs the directory and pack setup on
            // first access.
            return Stores.GetValue(helper, owner =>
                new Lazy<IContentPack>(() =>
                {
                    string directoryPath = Path.Combine(Constants.GamePath, DirectoryName);
                    Directory.CreateDirectory(directoryPath);
                    return owner.ContentPacks.CreateFake(directoryPath);
                })
            ).Value;
        }

        private static string GetPath(string fileName)
        {
            return Path.Combine(Constants.GamePath, DirectoryName, fileName);
        }

        private static void ValidateFileName(string fileName)
        {
            // Comparing the name with Path.GetFileName rejects anything containing a directory
            // part, such as "sub/x.json". The extension check ignores case, so "Config.JSON"
            // passes.
            if (
                string.IsNullOrWhiteSpace(fileName) ||
                !string.Equals(fileName, Path.GetFileName(fileName), StringComparison.Ordinal) ||
                !fileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
            )
            {
                throw new ArgumentException(
                    "Player config names must be simple .json file names.",
                    nameof(fileName)
                );
            }
        }
    }
}
