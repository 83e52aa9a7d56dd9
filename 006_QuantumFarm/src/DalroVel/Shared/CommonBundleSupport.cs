/*
 * Holds two helpers. PairedStableIdentityPolicy decides which player owns a horse pair anchored on
 * the main farm and on a homestead location, and it accepts only when every cross-check agrees.
 * PackageFiles sends file and directory access through a ModFiles type in the loaded
 * StardewModdingAPI assembly when that type has a matching public static method. Otherwise each
 * operation falls back to System.IO. All bindings are resolved once, in static initializers.
 */
using System;
using System.Globalization;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Network;
using DalroVel.Shared;
using DalroVel.Modules;
using SObject = StardewValley.Object;

namespace DalroVel.Shared;
[SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Keep local/private style consistent.")]
internal static class PairedStableIdentityPolicy
{
    /// <summary>
    /// Describes one end of a pair; a StableOwnerId of 0 counts as unset in TryGetOwner.
    /// </summary>
    internal readonly record struct Anchor(
        Guid HorseId,
        long StableOwnerId,
        string? PairMarker,
        string? PairOwnerId,
        string LocationName,
        bool IsMainFarm,
        bool IsHomestead,
        string HomesteadOwnerId);

    internal static bool TryGetOwner(
        IReadOnlyCollection<Anchor>? anchors,
        out long ownerId)
    {
        // ownerId stays 0 on every failing path.
        ownerId = 0;
        // Exactly two anchors are required; null, one or three all fail.
        if (anchors is null || anchors.Count != 2)
            return false;

        var pair = anchors.ToArray();
        // Both anchors must carry the same non-empty HorseId, and that id becomes the marker the
        // string fields are checked against.
        Guid marker = pair[0].HorseId;
        if (marker == Guid.Empty || pair[1].HorseId != marker ||
            pair.Count(anchor => anchor.IsMainFarm) != 1 ||
            pair.Count(anchor => anchor.IsHomestead) != 1)
            return false;

        // Single cannot throw here because the counts above were each verified to be exactly one.
        var main = pair.Single(anchor => anchor.IsMainFarm);
        var homestead = pair.Single(anchor => anchor.IsHomestead);
        // Rejects an anchor flagged as both kinds and requires the homestead to be named exactly
        // Homestead1 to Homestead12. Both PairMarker strings must parse to the marker, and both
        // PairOwnerIds must parse to the same nonzero owner, which the homestead's
        // HomesteadOwnerId must match. For example, owners "42" and "42", HomesteadOwnerId "42"
        // and StableOwnerIds 0 and 42 give 42, while "Homestead13" or a StableOwnerId of 7 fails.
        if (main.IsHomestead || homestead.IsMainFarm ||
            !Enumerable.Range(1, 12).Any(index => homestead.LocationName == "Homestead" + index) ||
            !Guid.TryParse(main.PairMarker, out Guid mainMarker) || mainMarker != marker ||
            !Guid.TryParse(homestead.PairMarker, out Guid homesteadMarker) || homesteadMarker != marker ||
            !TryParseNonzeroOwner(main.PairOwnerId, out long mainOwner) ||
            !TryParseNonzeroOwner(homestead.PairOwnerId, out long homesteadOwner) ||
            mainOwner != homesteadOwner ||
            !TryParseNonzeroOwner(homestead.HomesteadOwnerId, out long homesteadOwnerSource) ||
            homesteadOwnerSource != mainOwner ||
            pair.Any(anchor => anchor.StableOwnerId != 0 && anchor.StableOwnerId != mainOwner))
            return false;

        ownerId = mainOwner;
        return true;
    }

    /// <summary>
    /// Uses the invariant culture, and rejects null, non-numeric, overflowing and zero values.
    /// </summary>
    private static bool TryParseNonzeroOwner(string? value, out long ownerId) =>
        long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out ownerId) && ownerId != 0;
}
[SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Keep local/private style consistent.")]
internal static class PackageFiles
{
    /// <summary>
    /// Stays null when the assembly is not loaded or has no such type, so every binding takes its
    /// fallback.
    /// </summary>
    private static readonly Type? Api = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(assembly => assembly.GetName().Name == "StardewModdingAPI")?.GetType("StardewModdingAPI.ModFiles");
    /// <summary>
    /// The fallback treats no path as an archive.
    /// </summary>
    private static readonly Func<string, bool> ArchiveImpl = Bind<Func<string, bool>>("IsArchivePath", _ => false);
    private static readonly Func<string, bool> ExistsImpl = Bind<Func<string, bool>>("FileExists", File.Exists);
    private static readonly Func<string, bool> DirectoryImpl = Bind<Func<string, bool>>("DirectoryExists", Directory.Exists);
    private static readonly Func<string, string> TextImpl = Bind<Func<string, string>>("ReadAllText", File.ReadAllText);
    private static readonly Func<string, byte[]> BytesImpl = Bind<Func<string, byte[]>>("ReadAllBytes", File.ReadAllBytes);
    private static readonly Func<string, Stream> StreamImpl = Bind<Func<string, Stream>>("OpenRead", path => File.OpenRead(path));
    private static readonly Func<string, string, SearchOption, IEnumerable<string>> FilesImpl = Bind<Func<string, string, SearchOption, IEnumerable<string>>>("EnumerateFiles", Directory.EnumerateFiles);
    private static readonly Func<string, string, SearchOption, IEnumerable<string>> DirectoriesImpl = Bind<Func<string, string, SearchOption, IEnumerable<string>>>("EnumerateDirectories", Directory.EnumerateDirectories);
    private static readonly Func<string, Assembly> AssemblyImpl = Bind<Func<string, Assembly>>("LoadAssembly", Assembly.LoadFrom);

    public static bool FileExists(string path) => ExistsImpl(path);
    public static bool IsArchivePath(string path) => ArchiveImpl(path);
    public static bool DirectoryExists(string path) => DirectoryImpl(path);
    public static string ReadAllText(string path) => TextImpl(path);
    /// <summary>
    /// Reads through OpenRead so it uses the same bound source as the other readers; disposing the
    /// reader also closes the stream.
    /// </summary>
    public static string[] ReadAllLines(string path)
    {
        var lines = new System.Collections.Generic.List<string>();
        using var reader = new System.IO.StreamReader(OpenRead(path));
        string? line;
        while ((line = reader.ReadLine()) is not null)
            lines.Add(line);
        return lines.ToArray();
    }
    public static byte[] ReadAllBytes(string path) => BytesImpl(path);
    public static Stream OpenRead(string path) => StreamImpl(path);
    public static Assembly LoadAssembly(string path) => AssemblyImpl(path);
    public static IEnumerable<string> EnumerateFiles(string path, string pattern = "*", SearchOption search = SearchOption.TopDirectoryOnly) => FilesImpl(path, pattern, search);
    public static IEnumerable<string> EnumerateDirectories(string path, string pattern = "*", SearchOption search = SearchOption.TopDirectoryOnly) => DirectoriesImpl(path, pattern, search);
    /// <summary>
    /// Materializes the lazy enumeration, so the whole listing is read before returning.
    /// </summary>
    public static string[] GetFiles(string path, string pattern = "*", SearchOption search = SearchOption.TopDirectoryOnly) => EnumerateFiles(path, pattern, search).ToArray();
    public static string[] GetDirectories(string path, string pattern = "*", SearchOption search = SearchOption.TopDirectoryOnly) => EnumerateDirectories(path, pattern, search).ToArray();

    /// <summary>
    /// Uses a public static method of that name when one exists. CreateDelegate throws if its
    /// signature does not fit T, and since this runs in a static initializer, the error surfaces as
    /// a TypeInitializationException on first use of PackageFiles.
    /// </summary>
    private static T Bind<T>(string name, T fallback) where T : class
    {
        MethodInfo? method = Api?.GetMethod(name, BindingFlags.Public | BindingFlags.Static);
        return method is null ? fallback : (T)(object)method.CreateDelegate(typeof(T));
    }
}
