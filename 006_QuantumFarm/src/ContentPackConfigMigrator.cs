/*
 * Merges the top-level config.json values of one or more other mod folders into one destination
 * mod's config.json, once. Migrate looks in the parent folder of the helper's directory and maps
 * each sibling folder to the UniqueID read from its manifest. It then lays each source's keys over
 * the destination's keys, in the order the source ids are given, and writes a marker file so that
 * later calls return early. The marker is written only after the merged config, and any exception
 * ends the whole run silently.
 */
using System.Text.Json;
using StardewModdingAPI;

namespace QuantumFarm;

internal static class ContentPackConfigMigrator
{
    public static void Migrate(
        IModHelper helper,
        string destinationId,
        params string[] sourceIds)
    {
        try
        {
            string? modsDirectory = Directory.GetParent(helper.DirectoryPath)?.FullName;
            if (modsDirectory is null)
            {
                return;
            }

            // Two folders whose manifests share a UniqueID, ignoring case, make ToDictionary
            // throw. So does a manifest that fails to parse. The catch below turns either case
            // into a no-op.
            var packs = Directory.EnumerateDirectories(modsDirectory)
                .Select(directory => (directory, id: ReadId(Path.Combine(directory, "manifest.json"))))
                .Where(entry => entry.id is not null)
                .ToDictionary(entry => entry.id!, entry => entry.directory, StringComparer.OrdinalIgnoreCase);

            if (!packs.TryGetValue(destinationId, out string? destination))
            {
                return;
            }

            string markerPath = Path.Combine(destination, ".legacy-config-migrated");
            if (File.Exists(markerPath))
            {
                return;
            }

            var merged = ReadConfig(Path.Combine(destination, "config.json"));
            foreach (string sourceId in sourceIds)
            {
                // Source ids that match no installed folder are skipped rather than failing the
                // migration.
                if (!packs.TryGetValue(sourceId, out string? sourceDirectory))
                {
                    continue;
                }

                foreach (var (key, value) in ReadConfig(Path.Combine(sourceDirectory, "config.json")))
                {
                    // A later source overwrites both the destination and earlier sources for the
                    // same key. Keys are compared ignoring case.
                    merged[key] = value;
                }
            }

            File.WriteAllText(
                Path.Combine(destination, "config.json"),
                JsonSerializer.Serialize(merged, new JsonSerializerOptions { WriteIndented = true })
                    + Environment.NewLine);
            // Written after the config, so a failed config write leaves no marker and the
            // migration runs again next time.
            File.WriteAllText(markerPath, "2.0" + Environment.NewLine);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns null when there is no manifest, or when the UniqueID property is missing or is not a
    /// string. In the missing case, FirstOrDefault yields a default property whose Value kind is
    /// Undefined.
    /// </summary>
    private static string? ReadId(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        using JsonDocument document = JsonDocument.Parse(
            File.ReadAllText(path),
            new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });

        JsonElement id = document.RootElement.EnumerateObject()
            .FirstOrDefault(property => property.Name.Equals("UniqueID", StringComparison.OrdinalIgnoreCase))
            .Value;
        return id.ValueKind == JsonValueKind.String ? id.GetString() : null;
    }

    private static Dictionary<string, JsonElement> ReadConfig(string path)
    {
        if (!File.Exists(path))
        {
            return new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        }

        using JsonDocument document = JsonDocument.Parse(
            File.ReadAllText(path),
            new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });

        // Each value is cloned because the JsonDocument is disposed when this method returns. A
        // missing file gives an empty dictionary with the same ignore-case comparer, so merging
        // behaves the same either way.
        return document.RootElement.EnumerateObject()
            .ToDictionary(
                property => property.Name,
                property => property.Value.Clone(),
                StringComparer.OrdinalIgnoreCase);
    }
}
