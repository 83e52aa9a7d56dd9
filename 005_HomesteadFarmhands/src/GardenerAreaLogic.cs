/*
 * Finds where a gardener can stand. A breadth-first flood fill collects every tile reachable from
 * a start by four-way steps over a walkable predicate. TryGetActionPoint then picks the target
 * itself or a reachable neighbour of it. A seed counts as a registered wild tree seed under either
 * its qualified or its local id.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace HomesteadFarmhands;

internal readonly record struct GardenerPoint(int X, int Y);
internal static class GardenerAreaLogic
{
    public static bool IsRegisteredWildTreeSeed(string qualifiedItemId, string localItemId, Func<string, bool> isRegistered) =>
        !string.IsNullOrWhiteSpace(qualifiedItemId) && isRegistered(qualifiedItemId)
        || !string.IsNullOrWhiteSpace(localItemId) && isRegistered(localItemId);

    public static HashSet<GardenerPoint> GetReachableArea(GardenerPoint start, Func<GardenerPoint, bool> isWalkable)
    {
        var reachable = new HashSet<GardenerPoint>();
        // An unwalkable start gives an empty set. There is no tile limit, so the predicate must
        // bound the area.
        if (!isWalkable(start))
            return reachable;

        var pending = new Queue<GardenerPoint>();
        reachable.Add(start);
        pending.Enqueue(start);
        while (pending.Count > 0)
        {
            foreach (var neighbor in GetNeighbors(pending.Dequeue()))
            {
                if (reachable.Contains(neighbor) || !isWalkable(neighbor))
                    continue;
                reachable.Add(neighbor);
                pending.Enqueue(neighbor);
            }
        }
        return reachable;
    }

    public static bool TryGetActionPoint(IReadOnlySet<GardenerPoint> reachable, GardenerPoint target, GardenerPoint origin, out GardenerPoint actionPoint)
    {
        if (reachable.Contains(target))
        {
            actionPoint = target;
            return true;
        }

        // For an unreachable target, neighbours are ranked by Manhattan distance to origin, ties
        // going to smaller Y, then X. For target (5,5) and origin (5,9), (5,6) at distance 3 beats
        // the others at 5.
        var candidate = GetNeighbors(target)
            .Where(reachable.Contains)
            .OrderBy(point => Math.Abs(point.X - origin.X) + Math.Abs(point.Y - origin.Y))
            .ThenBy(point => point.Y)
            .ThenBy(point => point.X)
            .Select(point => (GardenerPoint?)point)
            .FirstOrDefault();
        actionPoint = candidate.GetValueOrDefault();
        return candidate.HasValue;
    }

    private static IEnumerable<GardenerPoint> GetNeighbors(GardenerPoint point)
    {
        yield return new GardenerPoint(point.X - 1, point.Y);
        yield return new GardenerPoint(point.X + 1, point.Y);
        yield return new GardenerPoint(point.X, point.Y - 1);
        yield return new GardenerPoint(point.X, point.Y + 1);
    }
}
