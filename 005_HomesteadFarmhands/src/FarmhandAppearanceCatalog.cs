/*
 * Resolves a farmhand's portrait and sprite sheet from a fixed role table, so each role always
 * gets the same look. Worker slot ids are first mapped by position onto the legacy role list and
 * then looked up the same way.
 */
namespace HomesteadFarmhands;

using System;
using System.Collections.Generic;

/// <summary>Fixed role-to-appearance registry; farmer identity must never depend on NPC dictionary order.</summary>
internal static class FarmhandAppearanceCatalog
{
    /// <summary>
    /// Ordinal keys are case-sensitive, so "farmer" is not found and GetForRole throws.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, FarmhandAppearance> ByRole =
        new Dictionary<string, FarmhandAppearance>(StringComparer.Ordinal)
        {
            ["Farmer"] = new(
                "farmer-fieldhand",
                "Field Farmer",
                "assets/farmhands/farmer-fieldhand.png"),
            ["Rancher"] = new(
                "rancher-stockkeeper",
                "Stock Rancher",
                "assets/farmhands/rancher-stockkeeper.png"),
            ["Grower"] = new(
                "grower-greenhouse",
                "Greenhouse Grower",
                "assets/farmhands/grower-greenhouse.png"),
            ["Gardener"] = new(
                "gardener-groundskeeper",
                "Grounds Gardener",
                "assets/farmhands/gardener-groundskeeper.png"),
            ["Crabber"] = new(
                "crabber-fisher",
                "Traditional Fisher",
                "assets/farmhands/crabber-fisher.png"),
        };

    public static FarmhandAppearance GetForRole(string role)
    {
        // An unknown role throws ArgumentException instead of falling back to a default.
        if (!ByRole.TryGetValue(role, out FarmhandAppearance appearance))
            throw new ArgumentException($"Unknown farmhand role '{role}'.", nameof(role));

        return appearance;
    }

    /// <summary>Resolves legacy worker slot identifiers through their legacy role.</summary>
    public static FarmhandAppearance GetForWorker(string worker)
    {
        // An id that is not in WorkerSlots, including null, gives -1 and is clamped to 0, so it
        // resolves as Farmer. Worker4 gives index 3, which is Gardener.
        int slot = Array.IndexOf(FarmhandData.WorkerSlots, worker);
        return GetForRole(
            FarmhandData.LegacyRoles[Math.Clamp(slot, 0, FarmhandData.LegacyRoles.Length - 1)]);
    }
}
