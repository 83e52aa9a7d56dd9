/*
 * Builds a rectangular field work area from two corner tiles and checks it against the farm.
 * WorkAreaLogic does the pure geometry and size limits; WorkArea converts its points to game
 * Points, then rejects areas that leave the map or contain no tile that is hoed dirt or diggable
 * ground.
 */
using Microsoft.Xna.Framework;
using StardewValley;
using StardewValley.TerrainFeatures;
using System.Collections.Generic;
using System.Linq;

namespace HomesteadFarmhands
{
    internal readonly record struct WorkAreaPoint(int X, int Y);

    internal static class WorkAreaLogic
    {
        public const int MaximumSpan = 25;

        /// <summary>
        /// Corners may be given in any order; (3,7) and (1,5) give columns 1 to 3 and rows 5 to 7,
        /// a 3 by 3 area of nine tiles listed row by row from (1,5).
        /// </summary>
        public static bool TryCreateRectangle(
            WorkAreaPoint first,
            WorkAreaPoint second,
            int maximumTiles,
            out List<WorkAreaPoint> tiles,
            out string error)
        {
            int left = System.Math.Min(first.X, second.X);
            int right = System.Math.Max(first.X, second.X);
            int top = System.Math.Min(first.Y, second.Y);
            int bottom = System.Math.Max(first.Y, second.Y);
            int width = right - left + 1;
            int height = bottom - top + 1;
            // The product is taken as long so that a large area cannot overflow before the limit
            // check.
            long tileCount = (long)width * height;

            // Return a preallocated empty list on every validation/argument
            // failure; the out parameter is assigned exactly once.
            tiles = new();
            // The span check runs first, so an area within the tile limit can still fail for being
            // more than MaximumSpan wide or tall.
            if (width > MaximumSpan || height > MaximumSpan)
            {
                error = $"The work area can be at most {MaximumSpan} by {MaximumSpan} tiles.";
                return false;
            }
            if (tileCount > maximumTiles)
            {
                error = $"The work area contains {tileCount} tiles; the configured limit is {maximumTiles}.";
                return false;
            }
            for (int y = top; y <= bottom; y++)
            {
                for (int x = left; x <= right; x++)
                {
                    tiles.Add(new WorkAreaPoint(x, y));
                }
            }
            error = string.Empty;
            return true;
        }
    }

    internal static class WorkArea
    {
        public static bool TryCreate(
            Farm farm,
            Point first,
            Point second,
            int maximumTiles,
            out List<Point> tiles,
            out int workableTiles,
            out string error)
        {
            bool createdGeometry = WorkAreaLogic.TryCreateRectangle(
                new WorkAreaPoint(first.X, first.Y),
                new WorkAreaPoint(second.X, second.Y),
                maximumTiles,
                out List<WorkAreaPoint> logicalTiles,
                out error);
            // Converted even on failure, so callers always receive a list, which is empty whenever
            // geometry validation failed.
            tiles = logicalTiles
                .Select(point => new Point(point.X, point.Y))
                .ToList();
            workableTiles = 0;
            if (!createdGeometry)
            {
                return false;
            }
            // Every tile must be on the map; workable tiles are counted only after that check
            // passes.
            if (tiles.Any(point => !farm.isTileOnMap(point.ToVector2())))
            {
                error = "The entire work area must be inside the homestead map.";
                return false;
            }

            workableTiles = tiles.Count(point => IsWorkable(farm, point));
            if (workableTiles == 0)
            {
                error = "The selected area contains no tilled or tillable field tiles.";
                return false;
            }
            return true;
        }

        public static bool IsWorkable(Farm farm, Point point)
        {
            Vector2 tile = point.ToVector2();
            if (farm.buildings.Any(building => building.occupiesTile(point.X, point.Y, false))
                || farm.Objects.ContainsKey(tile))
            {
                return false;
            }
            // An existing terrain feature counts only if it is HoeDirt, while bare ground counts
            // when its Back layer has a Diggable property; buildings and placed objects are
            // rejected before either test.
            return farm.terrainFeatures.TryGetValue(tile, out var feature)
                ? feature is HoeDirt
                : farm.doesTileHaveProperty(point.X, point.Y, "Diggable", "Back") is not null;
        }
    }
}
