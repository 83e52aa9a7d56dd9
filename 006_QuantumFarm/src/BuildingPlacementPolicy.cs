/*
 * Caps how many buildings of one family a player may own: a blueprint is allowed while fewer than
 * three existing buildings share its family. The family is the base type found by following
 * upgrade sources back, so upgraded buildings count against their base type.
 */
namespace QuantumFarm;

internal static class BuildingPlacementPolicy
{
    internal const int MaximumPerType = 3;

    internal static bool CanPlace(
        string? blueprintId,
        IEnumerable<string> existingBuildingIds,
        Func<string, string?> getTypeBeingUpgraded)
    {
        var family = GetFamily(blueprintId, getTypeBeingUpgraded);
        return existingBuildingIds.Count(existing =>
            string.Equals(GetFamily(existing, getTypeBeingUpgraded), family, StringComparison.OrdinalIgnoreCase)) < MaximumPerType;
    }

    internal static string? GetFamily(string? buildingId, Func<string, string?> getTypeBeingUpgraded)
    {
        var current = buildingId ?? "";
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // visited ends cycles: if A upgrades from B and B upgrades from A, the walk stops when A
        // repeats and returns A.
        while (current.Length > 0 && visited.Add(current))
        {
            var source = getTypeBeingUpgraded(current);
            if (string.IsNullOrWhiteSpace(source))
                break;
            current = source;
        }

        return current;
    }
}
