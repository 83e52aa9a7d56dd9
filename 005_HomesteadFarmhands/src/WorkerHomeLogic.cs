/*
 * Finds the first tile below a home door that lies outside the building, for a worker leaving or
 * returning.
 */
using System;

namespace HomesteadFarmhands
{
    /// <summary>Pure route decisions for coming out of, and returning to, a worker home door.</summary>
    internal static class WorkerHomeLogic
    {
        public static RoutePoint GetFrontDoorPoint(
            RoutePoint door,
            Func<RoutePoint, bool> isBuildingTile,
            int maximumSearchTiles)
        {
            // Start just below the door tile and move down until the tile is outside the building.
            RoutePoint candidate = door with { Y = door.Y + 1 };
            // At least one tile is checked; door (10,5) with building rows 6 and 7 returns (10,8),
            // and if every checked tile is building, the next unchecked tile is returned.
            for (int offset = 0; offset < Math.Max(1, maximumSearchTiles); offset++)
            {
                if (!isBuildingTile(candidate))
                {
                    return candidate;
                }
                candidate = candidate with { Y = candidate.Y + 1 };
            }
            return candidate;
        }
    }
}
