/*
 * Replaces the game's Farm.addCrows with a Harmony prefix that returns false on every path, so the
 * game's own method never runs. Crows come only when at least one farmer accepted by
 * HomesteadPlayerRoster.IsEligible knows the Scarecrow recipe. Otherwise the prefix snapshots
 * terrain features and scarecrows, then gives each crow a 30% chance and up to ten random picks of
 * a tile. A grown crop within a scarecrow's radius raises that scarecrow's counter instead of
 * being destroyed. CrowProtectionPolicy keeps the recipe and distance decisions free of game
 * types, and IsApplied reports whether a given Harmony owner registered the prefix.
 */
using HarmonyLib;
using Microsoft.Xna.Framework;
using Netcode;
using StardewValley;
using StardewValley.Network;
using StardewValley.TerrainFeatures;
using SObject = StardewValley.Object;

namespace QuantumFarm;

internal static class CrowProtectionPatcher
{
    private const string RecipeName = "Scarecrow";

    /// <summary>
    /// A field reference to Farm's non-public spawnCrowEvent, used to fire the crow event at an
    /// eaten tile.
    /// </summary>
    private static readonly AccessTools.FieldRef<Farm, NetEvent1Field<Vector2, NetVector2>> SpawnCrowEvent =
        AccessTools.FieldRefAccess<Farm, NetEvent1Field<Vector2, NetVector2>>("spawnCrowEvent");

    internal static void ApplyPatches(Harmony harmony)
    {
        // Type.EmptyTypes selects the parameterless overload. If that overload is absent, patching
        // throws instead of quietly doing nothing.
        var addCrowsMethod = AccessTools.Method(typeof(Farm), nameof(Farm.addCrows), Type.EmptyTypes)
            ?? throw new MissingMethodException(typeof(Farm).FullName, nameof(Farm.addCrows));
        harmony.Patch(
            addCrowsMethod,
            prefix: new HarmonyMethod(typeof(CrowProtectionPatcher), nameof(FarmAddCrowsPrefix)));
    }

    internal static bool IsApplied(string owner)
    {
        var addCrowsMethod = AccessTools.Method(
            typeof(Farm),
            nameof(Farm.addCrows),
            Type.EmptyTypes);
        if (addCrowsMethod is null)
        {
            return false;
        }

        // A method with no patch info, or with no prefixes, fails the pattern and returns false.
        return Harmony.GetPatchInfo(addCrowsMethod) is { Prefixes: { } prefixes }
            && prefixes.Any(patch =>
                patch.owner == owner &&
                patch.PatchMethod.Name == nameof(FarmAddCrowsPrefix));
    }

    private static bool FarmAddCrowsPrefix(Farm __instance)
    {
        // With no eligible players, or none who know the recipe, the sequence holds no true value,
        // so no crows appear.
        if (!CrowProtectionPolicy.CanSpawnCrows(
                Game1.getAllFarmers()
                    .Where(HomesteadPlayerRoster.IsEligible)
                    .Select(player => player.craftingRecipes.ContainsKey(RecipeName))))
        {
            return false;
        }

        var terrainFeatures = __instance.terrainFeatures.Pairs.ToArray();
        var scarecrows = __instance.objects.Pairs
            .Where(pair => pair.Value?.IsScarecrow() ?? false)
            .Select(pair => new ScarecrowSnapshot<SObject>(
                pair.Key.X,
                pair.Key.Y,
                pair.Value.GetRadiusForScarecrow(),
                pair.Value))
            .ToArray();

        int cropCount = terrainFeatures.Count(pair =>
            pair.Value is HoeDirt { crop: not null });
        // One crow per 16 planted tiles, capped at 4. For example, 40 crops give 2 crows, 100
        // crops give 6 capped to 4, and 15 crops give none.
        int crowCount = Math.Min(4, cropCount / 16);
        for (int crow = 0; crow < crowCount; crow++)
        {
            if (Game1.random.NextDouble() >= 0.3)
            {
                continue;
            }

            for (int attempt = 0; attempt < 10; attempt++)
            {
                // Random.Next(0) returns 0, so indexing an empty array would throw.
                if (terrainFeatures.Length == 0)
                {
                    break;
                }

                var selected = terrainFeatures[Game1.random.Next(terrainFeatures.Length)];
                // Only crops past phase 1 can be eaten. Any other pick uses up one of the ten
                // attempts.
                if (selected.Value is not HoeDirt { crop.currentPhase.Value: > 1 } hoeDirt)
                {
                    continue;
                }

                if (CrowProtectionPolicy.TryGetProtectingScarecrow(
                        scarecrows,
                        selected.Key.X,
                        selected.Key.Y,
                        out SObject? scarecrow))
                {
                    // A protected crop ends this crow's attempts after bumping the scarecrow's
                    // SpecialVariable.
                    scarecrow!.SpecialVariable++;
                    break;
                }

                hoeDirt.destroyCrop(showAnimation: false);
                SpawnCrowEvent(__instance).Fire(selected.Key);
                break;
            }
        }

        return false;
    }
}

/// <summary>
/// Tile position, scarecrow radius and the carried value. The value is generic so that the policy
/// can run without game objects.
/// </summary>
internal readonly record struct ScarecrowSnapshot<T>(
    float X,
    float Y,
    int Radius,
    T Value);

internal static class CrowProtectionPolicy
{
    /// <summary>
    /// Returns at the first true value, and an empty sequence gives false.
    /// </summary>
    internal static bool CanSpawnCrows(IEnumerable<bool> eligiblePlayersKnowScarecrowRecipe)
    {
        foreach (bool playerKnowsRecipe in eligiblePlayersKnowScarecrowRecipe)
        {
            if (playerKnowsRecipe)
            {
                return true;
            }
        }

        return false;
    }

    internal static bool TryGetProtectingScarecrow<T>(
        IReadOnlyList<ScarecrowSnapshot<T>> scarecrows,
        float cropX,
        float cropY,
        out T? value)
    {
        foreach (var scarecrow in scarecrows)
        {
            float dx = scarecrow.X - cropX;
            float dy = scarecrow.Y - cropY;
            // Strictly inside the radius, and the first match in list order wins. With radius 9,
            // an offset of (8,0) is protected; (9,0) gives distance 9, which is not less than 9;
            // (6,6) gives about 8.49, which is protected.
            if (MathF.Sqrt((dx * dx) + (dy * dy)) < scarecrow.Radius)
            {
                value = scarecrow.Value;
                return true;
            }
        }

        value = default;
        return false;
    }
}
