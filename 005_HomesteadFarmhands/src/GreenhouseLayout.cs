/*
 * Turns diggable tiles into a layout by flood-filling four-way connected groups. Both lists come
 * back sorted by row, then column, so consumers get a stable order whatever the input order or the
 * HashSet enumeration.
 */
using System.Collections.Generic;
using System.Linq;

namespace HomesteadFarmhands;

/// <summary>A grid coordinate in the Homestead greenhouse interior.</summary>
internal readonly record struct GreenhousePoint(int X, int Y);

/// <summary>
/// The classified soil layout of the Homestead greenhouse, following the layout the player designs.
/// </summary>
internal sealed record GreenhouseLayout(IReadOnlyList<GreenhousePoint> CropTiles, IReadOnlyList<GreenhousePoint> TreeSlots);

/// <summary>Classifies greenhouse soil tiles into crop plots and tree slots.</summary>
internal static class GreenhouseLayoutLogic
{
    /// <summary>
    /// Groups orthogonally adjacent soil into contiguous regions. A region of exactly one tile is
    /// a tree slot; every larger region is crop plots. The classifier follows the layout the player
    /// designs rather than assuming one hard-coded rectangle.
    /// </summary>
    public static GreenhouseLayout Classify(IEnumerable<GreenhousePoint> diggableTiles)
    {
        // Duplicate input tiles collapse here, and an empty input yields two empty lists.
        var remaining = diggableTiles.ToHashSet();
        var crops = new List<GreenhousePoint>();
        var trees = new List<GreenhousePoint>();
        while (remaining.Count > 0)
        {
            var seeds = new Queue<GreenhousePoint>();
            var region = new List<GreenhousePoint>();
            // Any remaining tile can seed a region; the final sort hides which one was picked.
            var seed = remaining.First();
            remaining.Remove(seed);
            seeds.Enqueue(seed);
            while (seeds.Count > 0)
            {
                var point = seeds.Dequeue();
                region.Add(point);
                // Removing from remaining as tiles are enqueued puts each tile in exactly one
                // region and never queues it twice.
                foreach (var neighbor in Neighbors(point))
                    if (remaining.Remove(neighbor))
                        seeds.Enqueue(neighbor);
            }
            // An isolated (2,2) and a strip (5,2),(6,2) give one tree slot and two crop tiles.
            // Diagonal tiles don't connect, so two diagonal tiles are two tree slots.
            if (region.Count == 1)
                trees.Add(region[0]);
            else
                crops.AddRange(region);
        }
        return new GreenhouseLayout(
            crops.OrderBy(point => point.Y).ThenBy(point => point.X).ToArray(),
            trees.OrderBy(point => point.Y).ThenBy(point => point.X).ToArray());
    }

    private static IEnumerable<GreenhousePoint> Neighbors(GreenhousePoint point)
    {
        yield return new GreenhousePoint(point.X - 1, point.Y);
        yield return new GreenhousePoint(point.X + 1, point.Y);
        yield return new GreenhousePoint(point.X, point.Y - 1);
        yield return new GreenhousePoint(point.X, point.Y + 1);
    }
}
