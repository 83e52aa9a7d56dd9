/*
 * Pure helpers for laying out and ordering the animal home matrix: they fit columns or aquarium
 * boards into a width, clamp scroll offsets, place tanks on a four-wide grid, keep rows in
 * first-seen order and group buildings by type string. No helper keeps state, but PreserveRowOrder
 * writes into the caller's dictionary, so the same dictionary must be passed each time for rows to
 * stay put.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuantumFarm;

internal static class AnimalHomeMatrixNavigation
{
    internal enum BuildingGroup
    {
        Coops,
        Barns,
        Aquariums,
        SlimeHutches,
        Other,
    }

    internal static int VisibleColumns(int availableWidth, int columnWidth, int count)
    {
        // Divisors are floored at 1, and the result is at least 1 unless count is 0 or less; e.g.
        // width 500, column 120, count 10 gives min(10, 4) = 4.
        return Math.Min(Math.Max(0, count), Math.Max(1, availableWidth / Math.Max(1, columnWidth)));
    }

    internal static int ClampOffset(int offset, int delta, int count, int visible)
    {
        // The largest allowed offset is count minus visible, so 10 items with 4 visible keep the
        // offset in 0..6.
        return Math.Clamp(offset + delta, 0, Math.Max(0, count - Math.Max(1, visible)));
    }

    internal static int VisibleAquariumBoards(int availableWidth, int minimumWidth, int gap, int count)
    {
        // One gap is added to the width because n boards need only n-1 gaps; e.g. width 620,
        // minimum 200, gap 10 gives 630 / 210 = 3.
        return Math.Min(Math.Max(0, count), Math.Max(1, (availableWidth + Math.Max(0, gap)) / Math.Max(1, minimumWidth + Math.Max(0, gap))));
    }

    internal static (int Row, int Column) GetAquariumTankPosition(int tankIndex)
    {
        // Tank 5 lands at row 1, column 1; negative indexes map to (0, 0).
        return (Math.Max(0, tankIndex) / 4, Math.Max(0, tankIndex) % 4);
    }

    internal static IReadOnlyList<T> PreserveRowOrder<T, TKey>(IEnumerable<T> items, Func<T, TKey> keySelector, IDictionary<TKey, int> knownRows)
    {
        var source = items.ToList();
        // New keys get rows after the largest known one, so keys seen earlier keep their places.
        var nextRow = knownRows.Count == 0 ? 0 : knownRows.Values.Max() + 1;
        foreach (var item in source)
        {
            var key = keySelector(item);
            if (!knownRows.ContainsKey(key))
                knownRows[key] = nextRow++;
        }

        return source.OrderBy(row => knownRows[keySelector(row)]).ToList();
    }

    internal static BuildingGroup GetBuildingGroup(string? buildingType)
    {
        if (string.Equals(buildingType, "garnovex.HomesteadFarmhands_Aquarium", StringComparison.Ordinal)
            || string.Equals(buildingType, "garnovex.FjordAquarium_Aquarium", StringComparison.Ordinal))
            return BuildingGroup.Aquariums;

        // Tested before Coop and Barn, so a name matching several goes to the first match; null
        // falls through to Other.
        if (buildingType?.Contains("Slime Hutch", StringComparison.OrdinalIgnoreCase) == true)
            return BuildingGroup.SlimeHutches;

        if (buildingType?.Contains("Coop", StringComparison.OrdinalIgnoreCase) == true)
            return BuildingGroup.Coops;

        return buildingType?.Contains("Barn", StringComparison.OrdinalIgnoreCase) == true ? BuildingGroup.Barns : BuildingGroup.Other;
    }
}
