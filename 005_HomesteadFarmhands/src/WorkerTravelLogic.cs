/*
 * Turns tile distances into movement ticks: the distance times the tile size gives pixels, which
 * are divided by pixels per tick and rounded up, with a result of at least one tick.
 * GetTravelTicks uses the straight Manhattan distance between two tiles, while the distance-based
 * methods take a path length the caller has already measured. GetWaypointTravelTicks gives the
 * same value as GetTravelTicksForDistance for the distance to the next waypoint.
 */
namespace HomesteadFarmhands;

/// <summary>Calculates how long a legitimate worker route should remain visible.</summary>
internal static class WorkerTravelLogic
{
    /// <summary>Returns the Manhattan distance between two tile coordinates.</summary>
    /// <param name="fromX">The source X tile coordinate.</param>
    /// <param name="fromY">The source Y tile coordinate.</param>
    /// <param name="toX">The destination X tile coordinate.</param>
    /// <param name="toY">The destination Y tile coordinate.</param>
    public static int GetTileDistance(int fromX, int fromY, int toX, int toY) =>
        Math.Abs(toX - fromX) + Math.Abs(toY - fromY);

    /// <summary>Returns the number of game ticks needed to leave one tile and enter the next.</summary>
    /// <param name="fromX">The source X tile coordinate.</param>
    /// <param name="fromY">The source Y tile coordinate.</param>
    /// <param name="toX">The destination X tile coordinate.</param>
    /// <param name="toY">The destination Y tile coordinate.</param>
    /// <param name="tileSize">The pixel size of one Stardew tile.</param>
    /// <param name="pixelsPerTick">The number of pixels traversed in one tick.</param>
    public static int GetTravelTicks(int fromX, int fromY, int toX, int toY, int tileSize, int pixelsPerTick)
    {
        return GetTravelTicksForDistance(GetTileDistance(fromX, fromY, toX, toY), tileSize, pixelsPerTick);
    }

    /// <summary>Returns the number of game ticks needed for a tile distance.</summary>
    /// <param name="tileDistance">The path length in Manhattan tiles.</param>
    /// <param name="tileSize">The pixel size of one Stardew tile.</param>
    /// <param name="pixelsPerTick">The number of pixels traversed in one tick.</param>
    public static int GetTravelTicksForDistance(int tileDistance, int tileSize, int pixelsPerTick)
    {
        // The product is built in long, so a large distance times the tile size cannot overflow
        // int; a negative distance counts as zero.
        var totalPixels = (long)Math.Max(0, tileDistance) * tileSize;
        // For example, 3 tiles of 64 pixels at 2 pixels per tick take 192/2 = 96 ticks, and 1 tile
        // at 5 pixels per tick takes 12.8, rounded up to 13. A zero distance still takes 1 tick,
        // and a pixels-per-tick value of 0 or less counts as 1.
        return Math.Max(1, (int)Math.Ceiling((double)totalPixels / Math.Max(1, pixelsPerTick)));
    }

    /// <summary>Returns the hold needed before Stardew may advance to the next exact route waypoint.</summary>
    /// <param name="tileDistance">The distance to the next exact waypoint in Manhattan tiles.</param>
    /// <param name="tileSize">The pixel size of one Stardew tile.</param>
    /// <param name="pixelsPerTick">The number of pixels the NPC movement loop traverses in one tick.</param>
    public static int GetWaypointTravelTicks(int tileDistance, int tileSize, int pixelsPerTick)
    {
        return GetTravelTicksForDistance(tileDistance, tileSize, pixelsPerTick);
    }
}
