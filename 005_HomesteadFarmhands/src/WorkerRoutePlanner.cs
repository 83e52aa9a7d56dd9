/*
 * Turns game map data into walkability tests for WorkerRouteLogic and converts between Point and
 * RoutePoint in both directions. On the Farm, building footprints are blocked and the caller
 * limits the detour. Interior and Gardener searches use the map area as their limit, which in
 * practice lets any detour through. Farm and interior routes fall back to a direct path when no
 * route is found. Gardener routes fall back to the start tile alone. The distance helpers count
 * steps, which is the number of route tiles minus one.
 */
using Microsoft.Xna.Framework;
using StardewValley;
using StardewValley.Buildings;

namespace HomesteadFarmhands;

/// <summary>Plans bounded legitimate paths for visible workers.</summary>
internal static class WorkerRoutePlanner
{
    /// <summary>Returns a walkable point at the building's human door.</summary>
    /// <param name="building">The Farmhouse or Cabin being entered.</param>
    /// <returns>The walkable door point.</returns>
    public static Point GetFrontDoorPoint(Building building)
    {
        // The game's human-door point, a footprint test for this building and the building height
        // plus two are all passed to WorkerHomeLogic, which picks the returned tile.
        var humanDoor = building.getPointForHumanDoor();
        var point = WorkerHomeLogic.GetFrontDoorPoint(
            new RoutePoint(humanDoor.X, humanDoor.Y),
            candidate => building.occupiesTile(candidate.X, candidate.Y),
            building.tilesHigh.Value + 2);
        return new Point(point.X, point.Y);
    }

    /// <summary>Calculates a bounded route around building tiles.</summary>
    /// <param name="farm">The Farm map being traversed.</param>
    /// <param name="start">The current worker tile.</param>
    /// <param name="goal">The destination tile.</param>
    /// <param name="maximumExtraTiles">The maximum detour allowed around obstacles.</param>
    /// <returns>The legitimate route; a direct X-first path is used only when no bounded route exists.</returns>
    public static IReadOnlyList<Point> GetRoute(Farm farm, Point start, Point goal, int maximumExtraTiles)
    {
        // Footprint tiles are gathered once per call, so each tile test during the search is a set
        // lookup rather than a scan over all buildings.
        var buildingTiles = GetBuildingTiles(farm);
        var startPoint = new RoutePoint(start.X, start.Y);
        var goalPoint = new RoutePoint(goal.X, goal.Y);

        // A tile is walkable here when it lies on the map and outside every footprint; the
        // direct-path fallback ignores this test and may cross buildings.
        var route = WorkerRouteLogic.TryFindBoundedPath(startPoint, goalPoint, maximumExtraTiles, point =>
            farm.isTileOnMap(new Vector2(point.X, point.Y)) && !buildingTiles.Contains(point), out var result)
            ? result
            : WorkerRouteLogic.CreateDirectPath(startPoint, goalPoint);
        return route.Select(point => new Point(point.X, point.Y)).ToArray();
    }

    public static int GetRouteDistance(Farm farm, Point start, Point goal, int maximumExtraTiles)
    {
        // A route of n tiles has n-1 moves, so a one-tile route (start equal to goal) measures 0.
        return Math.Max(0, GetRoute(farm, start, goal, maximumExtraTiles).Count - 1);
    }


    /// <summary>Calculates a legitimate route inside any extra map location.</summary>
    /// <param name="location">The building interior being traversed.</param>
    /// <param name="start">The worker position.</param>
    /// <param name="goal">The destination tile, which may be a doorway.</param>
    public static IReadOnlyList<Point> GetLocationRoute(GameLocation location, Point start, Point goal)
    {
        var startPoint = new RoutePoint(start.X, start.Y);
        var goalPoint = new RoutePoint(goal.X, goal.Y);
        // The limit is the map area, e.g. 20 by 15 tiles gives 300, and 100 per side is assumed
        // when Map is null. No simple path can be longer than the number of tiles, so this limit
        // lets any detour through.
        var maximumTiles = Math.Max(1, (location.Map?.Layers[0].LayerWidth ?? 100) * (location.Map?.Layers[0].LayerHeight ?? 100));
        var route = WorkerRouteLogic.TryFindBoundedPath(
            startPoint,
            goalPoint,
            maximumTiles,
            point => IsLocationWalkable(location, point.X, point.Y, goal),
            out var result)
            ? result
            : WorkerRouteLogic.CreateDirectPath(startPoint, goalPoint);
        return route.Select(point => new Point(point.X, point.Y)).ToArray();
    }

    public static int GetLocationRouteDistance(GameLocation location, Point start, Point goal)
    {
        return Math.Max(0, GetLocationRoute(location, start, goal).Count - 1);
    }

    /// <summary>Chooses an adjacent clear tile for interacting with a crab pot.</summary>
    public static Point GetCrabPotApproachPoint(GameLocation location, Vector2 potTile)
    {
        // The four orthogonal neighbours of the pot are tested with each candidate as its own
        // goal. Only the map, Back-tile, NPCBarrier and Farm-building checks of IsLocationWalkable
        // therefore decide which candidates are kept.
        var pot = potTile.ToPoint();
        var point = CrabberLogic.ChooseNearestPoint(pot.X, pot.Y,
            new[]
            {
                (pot.X - 1, pot.Y),
                (pot.X + 1, pot.Y),
                (pot.X, pot.Y - 1),
                (pot.X, pot.Y + 1)
            }.Where(candidate => IsLocationWalkable(location, candidate.Item1, candidate.Item2, new Point(candidate.Item1, candidate.Item2))));
        return new Point(point.X, point.Y);
    }

    /// <summary>Calculates a visible route for Gardener, staying on the start tile when no route is available.</summary>
    /// <param name="farm">The traversed Farm.</param>
    /// <param name="start">The current worker tile.</param>
    /// <param name="goal">The destination tile.</param>
    /// <returns>The complete bounded route, or only the start tile when no route is available.</returns>
    public static IReadOnlyList<Point> GetGardenerRoute(Farm farm, Point start, Point goal)
    {
        // A failed search returns only the start tile, so the Gardener stays put and
        // GetGardenerRouteDistance reports 0.
        var buildingTiles = GetBuildingTiles(farm);
        var startPoint = new RoutePoint(start.X, start.Y);
        var goalPoint = new RoutePoint(goal.X, goal.Y);
        var maximumTiles = farm.Map.Layers[0].LayerWidth * farm.Map.Layers[0].LayerHeight;
        if (!WorkerRouteLogic.TryFindBoundedPath(startPoint, goalPoint, maximumTiles,
            point => IsVisibleWalkableTile(farm, point.X, point.Y) && !buildingTiles.Contains(point), out var route))
            return new[] { start };

        return route.Select(point => new Point(point.X, point.Y)).ToArray();
    }

    /// <summary>Plans a Gardener route to a task's route tile; false when the route can't reach it.</summary>
    public static bool TryGetGardenerRoute(Farm farm, Point start, SupportWorkEngine.GardenerTask task, out IReadOnlyList<Point> route)
    {
        var goal = new Point((int)task.RouteTile.X, (int)task.RouteTile.Y);
        route = GetGardenerRoute(farm, start, goal);
        return route[^1] == goal;
    }

    public static int GetGardenerRouteDistance(Farm farm, Point start, Point goal)
    {
        return Math.Max(0, GetGardenerRoute(farm, start, goal).Count - 1);
    }

    /// <summary>Collects every Gardener-visible tile reachable by legitimate Farm movement.</summary>
    public static HashSet<GardenerPoint> GetGardenerReachableArea(Farm farm, Point start)
    {
        // Uses the same tile test as GetGardenerRoute, so the area and the routes agree on which
        // tiles count as walkable.
        var buildingTiles = GetBuildingTiles(farm);
        return GardenerAreaLogic.GetReachableArea(new GardenerPoint(start.X, start.Y),
            point => IsVisibleWalkableTile(farm, point.X, point.Y) && !buildingTiles.Contains(new RoutePoint(point.X, point.Y)));
    }

    /// <summary>
    /// isTileOnMap is checked first, so the Back layer is indexed only at coordinates on the map; a
    /// tile needs a Back tile, no NPCBarrier property and must be passable.
    /// </summary>
    private static bool IsVisibleWalkableTile(Farm farm, int x, int y)
    {
        var point = new Vector2(x, y);
        return farm.isTileOnMap(point) && farm.Map.GetLayer("Back")?.Tiles[x, y] is not null
            && farm.doesTileHaveProperty(x, y, "NPCBarrier", "Back") is null && farm.isTilePassable(point);
    }

    /// <summary>
    /// Applies the same map, Back-tile and NPCBarrier checks as IsVisibleWalkableTile, adds Farm
    /// building footprints, and skips the passability check only for the goal tile, so an
    /// impassable doorway can still be entered.
    /// </summary>
    private static bool IsLocationWalkable(GameLocation location, int x, int y, Point goal)
    {
        var point = new Vector2(x, y);
        if (!location.isTileOnMap(point) || location.Map?.GetLayer("Back")?.Tiles[x, y] is null
            || location.doesTileHaveProperty(x, y, "NPCBarrier", "Back") is not null)
            return false;
        if (location is Farm farm && farm.buildings.Any(building => building.occupiesTile(x, y)))
            return false;
        return (x == goal.X && y == goal.Y) || location.isTilePassable(point);
    }

    /// <summary>Stores every tile occupied by Farm buildings as an unavailable legitimate route node.</summary>
    private static HashSet<RoutePoint> GetBuildingTiles(Farm farm)
    {
        // A footprint spans tileX to tileX+tilesWide-1 and tileY to tileY+tilesHigh-1, e.g. a
        // 3-by-2 building at (10,5) blocks the six tiles (10..12, 5..6).
        var result = new HashSet<RoutePoint>();
        foreach (var building in farm.buildings)
        {
            for (var x = building.tileX.Value; x < building.tileX.Value + building.tilesWide.Value; x++)
                for (var y = building.tileY.Value; y < building.tileY.Value + building.tilesHigh.Value; y++)
                    result.Add(new RoutePoint(x, y));
        }
        return result;
    }

}
