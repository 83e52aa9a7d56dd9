/*
 * Places or relocates a stable owned by a given farmer beside that farmer's house, and checks
 * whether such a stable still sits on a valid site there. Ensure reuses a stable tagged with
 * FixtureKey for that owner or creates a new one. It then asks StableFixturePlacement for a site
 * near the house's exterior porch, clears removable debris from the site's tiles, and positions
 * and registers the stable. CanClear is the shared test for a site, and IsBesideHome applies it to
 * the stable's current footprint over the same candidate list.
 */
using Microsoft.Xna.Framework;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.Objects;
using StardewValley.TerrainFeatures;
using System;
using System.Linq;

namespace QuantumFarm;

internal static class PairedStableFixtureSetup
{
    internal const string FixtureKey = "garnovex.FjordHorse/ValidationFixture";

    internal static Stable Ensure(Farm farm, Building home, Farmer owner)
    {
        if (home == null)
            throw new InvalidOperationException(
                $"No house belonging to {owner.Name} was found on {farm.NameOrUniqueName}.");
        // Only stables carrying the tag and owned by this farmer are reused; untagged stables are
        // left where they are.
        Stable stable = farm.buildings.OfType<Stable>().FirstOrDefault(candidate =>
            candidate.modData.GetValueOrDefault(FixtureKey) == "stable"
            && candidate.owner.Value == owner.UniqueMultiplayerID);
        bool created = stable == null;
        // A new stable starts at the origin. Its real position is set once a site is found, and it
        // is added to buildings only at the end.
        stable ??= Building.CreateInstanceFromId("Stable", Vector2.Zero) as Stable
            ?? throw new InvalidOperationException("Building data did not create a Stable instance.");
        Point porch = ExteriorPorch(home);
        StableFixturePlacement.Site chosen;
        if (!StableFixturePlacement.TryChoose(
                Bounds(home), porch,
                new Point(stable.tilesWide.Value, stable.tilesHigh.Value),
                site => CanClear(farm, stable, site),
                out chosen))
        {
            throw new InvalidOperationException(
                $"No safe stable site beside {owner.Name}'s house on {farm.NameOrUniqueName}; buildings, crops, furniture, machines, and chests are preserved.");
        }
        // CanClear already rejected every blocker except weeds, twigs, breakable stone, grass,
        // untapped trees and plain clumps lying wholly inside the site, so only those are removed
        // here.
        var tiles = chosen.Tiles.ToHashSet();
        foreach (Point tile in tiles)
        {
            Vector2 position = tile.ToVector2();
            farm.objects.Remove(position);
            farm.terrainFeatures.Remove(position);
        }
        // The list is copied first because resourceClumps is modified inside the loop.
        foreach (ResourceClump clump in farm.resourceClumps.Where(clump =>
            tiles.Any(point => ClumpBounds(clump).Contains(point))).ToList())
            farm.resourceClumps.Remove(clump);
        stable.tileX.Value = chosen.Footprint.X;
        stable.tileY.Value = chosen.Footprint.Y;
        // Zeroing construction and upgrade days makes the stable usable immediately, whether it is
        // new or moved.
        stable.daysOfConstructionLeft.Value = 0;
        stable.daysUntilUpgrade.Value = 0;
        stable.parentLocationName.Value = farm.NameOrUniqueName;
        stable.owner.Value = owner.UniqueMultiplayerID;
        stable.modData[FixtureKey] = "stable";
        // An existing stable was found in farm.buildings, so only a new one is added.
        if (created)
            farm.buildings.Add(stable);
        // These calls run after the stable has its final tile, owner and parent location.
        stable.UpdateIndoorParent();
        stable.load();
        return stable;
    }

    /// <summary>
    /// True only if the stable's current footprint equals one of the candidate sites, that site
    /// passes CanClear, and no object, terrain feature or clump is left on its tiles. A stable
    /// moved elsewhere returns false.
    /// </summary>
    internal static bool IsBesideHome(Farm farm, Stable stable, Building home)
    {
        if (farm == null || stable == null || home == null)
            return false;
        Point porch = ExteriorPorch(home);
        return StableFixturePlacement.Candidates(
                Bounds(home), porch,
                new Point(stable.tilesWide.Value, stable.tilesHigh.Value))
            .Any(site =>
                site.Footprint == Bounds(stable)
                && CanClear(farm, stable, site)
                && site.Tiles.All(point =>
                    !farm.objects.ContainsKey(point.ToVector2())
                    && !farm.terrainFeatures.ContainsKey(point.ToVector2()))
                && !farm.resourceClumps.Any(clump =>
                    site.Tiles.Any(point => ClumpBounds(clump).Contains(point))));
    }

    private static bool CanClear(Farm farm, Stable stable, StableFixturePlacement.Site site)
    {
        // On the location named Farm, footprints starting left of column 5 are rejected.
        if (farm.NameOrUniqueName == nameof(Farm) && site.Footprint.Left < 5)
            return false;
        Rectangle pixels = new(
            site.Footprint.X * Game1.tileSize,
            site.Footprint.Y * Game1.tileSize,
            site.Footprint.Width * Game1.tileSize,
            site.Footprint.Height * Game1.tileSize);
        // Players block a site only when the stable is new or moving. A stable already standing on
        // this footprint is not invalidated by someone walking through it.
        if (!farm.buildings.Contains(stable) || Bounds(stable) != site.Footprint)
        {
            if (farm.farmers.Any(player => player.GetBoundingBox().Intersects(pixels)))
                return false;
        }
        foreach (Point point in site.Tiles)
        {
            Vector2 tile = point.ToVector2();
            // Rejects tiles that are off the map, have no Back-layer tile, are water, or are
            // impassable, and tiles covered by any building other than this stable, so the
            // stable's own footprint does not block revalidation. Any overlapping furniture or
            // large terrain feature also rejects the tile.
            if (!farm.isTileOnMap(tile)
                || farm.Map.GetLayer("Back")?.Tiles[point.X, point.Y] == null
                || farm.isWaterTile(point.X, point.Y)
                || !farm.isTilePassable(tile)
                || farm.buildings.Any(other => other != stable
                    && Bounds(other).Contains(point))
                || farm.furniture.Any(item => item.GetBoundingBox().Intersects(
                    new Rectangle(point.X * Game1.tileSize, point.Y * Game1.tileSize, Game1.tileSize, Game1.tileSize)))
                || farm.largeTerrainFeatures.Any(feature => feature.getBoundingBox().Intersects(
                    new Rectangle(point.X * Game1.tileSize, point.Y * Game1.tileSize, Game1.tileSize, Game1.tileSize))))
            {
                return false;
            }
            // Any object other than weeds, twigs or breakable stone blocks the site.
            if (farm.objects.TryGetValue(tile, out StardewValley.Object item)
                && !(item.IsWeeds() || item.IsTwig() || item.IsBreakableStone()))
                return false;
            // Grass and trees can be cleared; any other terrain feature blocks the site.
            if (farm.terrainFeatures.TryGetValue(tile, out TerrainFeature feature)
                && feature is not Grass
                && feature is not Tree)
                return false;
            // When the tile has no entry, feature is null and this test fails. A tapped tree
            // blocks the site.
            if (feature is Tree tree && tree.tapped.Value)
                return false;
        }
        var tiles = site.Tiles.ToHashSet();
        foreach (ResourceClump resource in farm.resourceClumps)
        {
            Rectangle bounds = ClumpBounds(resource);
            // A clump that touches the site blocks it if it is a derived type or extends past the
            // site. For example, a 2x2 clump at (3,3) passes when the site covers columns 3–4 and
            // rows 3–4, but fails when the site covers only column 3.
            if (tiles.Any(bounds.Contains)
                && (resource.GetType() != typeof(ResourceClump)
                    || !Enumerable.Range(bounds.Top, bounds.Height)
                        .SelectMany(y => Enumerable.Range(bounds.Left, bounds.Width)
                            .Select(x => new Point(x, y)))
                        .All(tiles.Contains)))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Uses the tile below the door, but no higher than the first row below the building. A door at
    /// (10,5) on a house spanning rows 3–6 gives (10,7).
    /// </summary>
    private static Point ExteriorPorch(Building home)
    {
        Point door = home.getPointForHumanDoor();
        return new Point(door.X, Math.Max(door.Y + 1, Bounds(home).Bottom));
    }

    private static Rectangle Bounds(Building building) => new(
        building.tileX.Value,
        building.tileY.Value,
        building.tilesWide.Value,
        building.tilesHigh.Value);

    /// <summary>
    /// The clump's tile position is truncated to whole tiles.
    /// </summary>
    private static Rectangle ClumpBounds(ResourceClump clump) => new(
        (int)clump.Tile.X,
        (int)clump.Tile.Y,
        clump.width.Value,
        clump.height.Value);
}
