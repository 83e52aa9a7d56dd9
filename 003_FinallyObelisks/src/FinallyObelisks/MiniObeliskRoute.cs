using System;

namespace FinallyObelisks;

/// <summary>
/// Applying a travel to the same farm uses vanilla's location-free position
/// reset; anything else is a genuine location change.
/// </summary>
internal static class MiniObeliskRoute
{
    public static void Apply(
        string source,
        string destination,
        int x,
        int y,
        Action<int, int> moveWithinLocation,
        Action<string, int, int> warpToLocation)
    {
        if (string.Equals(source, destination, StringComparison.Ordinal))
            moveWithinLocation(x, y);
        else
            warpToLocation(destination, x, y);
    }
}
