/*
 * Finds tile routes by breadth-first search, where every step costs one tile and no route may be
 * longer than the straight Manhattan distance plus a clamped detour allowance. TryFindBoundedPath
 * keeps a predecessor map and a distance map and stops at the first time the goal is dequeued.
 * Reconstruct then turns the predecessor links into an ordered list of tiles. GetNeighborsToward
 * only sets which of several equally short routes wins, not their length. CreateDirectPath is a
 * fallback that builds a path without checking walkability.
 */
namespace HomesteadFarmhands;

/// <summary>A tile coordinate used by the small route planner.</summary>
/// <param name="X">The tile X coordinate.</param>
/// <param name="Y">The tile Y coordinate.</param>
internal readonly record struct RoutePoint(int X, int Y)
{
}

/// <summary>Finds bounded detours that remain close to the direct route between two tiles.</summary>
internal static class WorkerRouteLogic
{
    /// <summary>Finds the shortest walkable route whose length is limited to the direct distance plus an allowed detour.</summary>
    /// <param name="start">The first tile.</param>
    /// <param name="goal">The destination tile.</param>
    /// <param name="maximumExtraTiles">The maximum additional distance above the direct route.</param>
    /// <param name="isWalkable">Determines which tiles may be crossed.</param>
    /// <param name="path">Receives the route when one is found.</param>
    /// <returns>Whether a legitimate route was found within the allowed detour.</returns>
    public static bool TryFindBoundedPath(RoutePoint start, RoutePoint goal, int maximumExtraTiles, Func<RoutePoint, bool> isWalkable, out List<RoutePoint> path)
    {
        // The detour is added on top of the direct distance, e.g. start (0,0) and goal (3,2) give
        // 5, and an allowance of 4 gives a limit of 9; a negative allowance counts as 0.
        var maximumDistance = GetDistance(start, goal) + Math.Max(0, maximumExtraTiles);
        var queue = new Queue<RoutePoint>();
        var previous = new Dictionary<RoutePoint, RoutePoint>();
        var distances = new Dictionary<RoutePoint, int> { [start] = 0 };
        queue.Enqueue(start);

        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            // With unit step costs, the first dequeue of the goal is a shortest route; when start
            // equals goal this returns the single-tile path at once.
            if (current == goal)
            {
                path = Reconstruct(previous, start, goal);
                return true;
            }

            // A tile already at the limit is still checked as a possible goal above, but it is not
            // expanded, so no queued tile ever exceeds maximumDistance.
            var nextDistance = distances[current] + 1;
            if (nextDistance > maximumDistance)
                continue;

            foreach (var neighbor in GetNeighborsToward(current, goal))
            {
                // In breadth-first order the first visit already has the smallest distance, so
                // later visits are skipped, and each tile gets exactly one predecessor.
                if (distances.ContainsKey(neighbor))
                    continue;
                // The start and goal tiles are always accepted, so a worker can leave or enter a
                // tile the predicate rejects, such as a door inside a building footprint.
                if (neighbor != goal && neighbor != start && !isWalkable(neighbor))
                    continue;

                distances[neighbor] = nextDistance;
                previous[neighbor] = current;
                queue.Enqueue(neighbor);
            }
        }

        // On failure the caller gets an empty list, not null.
        path = [];
        return false;
    }

    /// <summary>Builds a deterministic direct X-first path for visibility when no legitimate bounded route exists.</summary>
    public static List<RoutePoint> CreateDirectPath(RoutePoint start, RoutePoint goal)
    {
        // Moves along X first and then along Y, e.g. (0,0) to (2,1) gives (0,0),(1,0),(2,0),(2,1);
        // start equal to goal gives just [start].
        var result = new List<RoutePoint> { start };
        var current = start;
        while (current.X != goal.X)
        {
            current = current with { X = current.X + Math.Sign(goal.X - current.X) };
            result.Add(current);
        }
        while (current.Y != goal.Y)
        {
            current = current with { Y = current.Y + Math.Sign(goal.Y - current.Y) };
            result.Add(current);
        }
        return result;
    }

    /// <summary>Prioritizes directions that make progress toward the goal without forbidding detours.</summary>
    private static IEnumerable<RoutePoint> GetNeighborsToward(RoutePoint current, RoutePoint goal)
    {
        // Always yields four distinct neighbours: steps toward the goal first, then steps away
        // from it, then both sides of any axis already aligned with the goal.
        var directionX = Math.Sign(goal.X - current.X);
        var directionY = Math.Sign(goal.Y - current.Y);
        if (directionX != 0)
            yield return current with { X = current.X + directionX };
        if (directionY != 0)
            yield return current with { Y = current.Y + directionY };

        if (directionX != 0)
            yield return current with { X = current.X - directionX };
        if (directionY != 0)
            yield return current with { Y = current.Y - directionY };

        if (directionX == 0)
        {
            yield return current with { X = current.X + 1 };
            yield return current with { X = current.X - 1 };
        }

        if (directionY == 0)
        {
            yield return current with { Y = current.Y + 1 };
            yield return current with { Y = current.Y - 1 };
        }
    }

    /// <summary>
    /// Follows predecessor links back from the goal until the start is reached and then reverses
    /// the list; every reached tile except start has a link, so the walk ends.
    /// </summary>
    private static List<RoutePoint> Reconstruct(
        IReadOnlyDictionary<RoutePoint, RoutePoint> previous,
        RoutePoint start,
        RoutePoint goal)
    {
        var result = new List<RoutePoint> { goal };
        var current = goal;
        while (current != start)
        {
            current = previous[current];
            result.Add(current);
        }

        result.Reverse();
        return result;
    }

    /// <summary>Calculates the Manhattan distance used by Stardew Valley tile movement.</summary>
    private static int GetDistance(RoutePoint first, RoutePoint second) =>
        Math.Abs(first.X - second.X) + Math.Abs(first.Y - second.Y);
}
