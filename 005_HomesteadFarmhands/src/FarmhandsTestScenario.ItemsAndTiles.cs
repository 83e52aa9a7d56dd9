/*
 * Builds, places and looks up the scenario's test props: items handed to the player or a supply
 * chest, tagged dirt, objects and ready machines, and the tiles they go on. Tile searches walk map
 * coordinates in a fixed order and test the same things: no object, no terrain feature, a Back
 * tile, no Buildings tile. Together these make the same save yield the same layout on every run.
 * Tags are written under FixtureKey in each prop's modData, so the check methods can find each
 * prop later by tag alone. Search helpers throw InvalidOperationException when no tile fits, so
 * setup stops early rather than continuing half-built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.Locations;
using StardewValley.Objects;
using StardewValley.TerrainFeatures;
using StardewValley.Tools;
using DalroVel.Automation;

namespace HomesteadFarmhands;

internal sealed partial class FarmhandsTestScenario
{
    /// <summary>Gives the player the tools, machine and baited fishing rod used for validation.</summary>
    private static void GivePlayerValidationEquipment()
    {
        AddValidationItem(ItemRegistry.Create<Tool>("(T)PrismaticPickaxe"));
        AddValidationItem(ItemRegistry.Create<Tool>("(T)PrismaticAxe"));
        AddValidationItem(ItemRegistry.Create("(BC)org.draronex.farmmoever_FarmMover"));

        var rod = new FishingRod(3) { };
        rod.attachments[0] = ItemRegistry.Create<StardewValley.Object>("(O)908", 999);
        rod.attachments[1] = ItemRegistry.Create<StardewValley.Object>("(O)686");
        AddValidationItem(rod);
    }

    /// <summary>
    /// Skips any item whose qualified ID the player already carries, so running setup again adds no
    /// second copy. addItemToInventory returns what it could not place, so a non-null result means
    /// the inventory was full.
    /// </summary>
    private static void AddValidationItem(Item item)
    {
        if (Game1.player.Items.Any(existing => existing?.QualifiedItemId == item.QualifiedItemId))
        {
            return;
        }
        if (Game1.player.addItemToInventory(item) is not null) throw new InvalidOperationException($"The player inventory has no room for validation item {item.QualifiedItemId}.");
    }

    /// <summary>Adds a stack to the chest, failing if the chest can't hold all of it.</summary>
    private static void AddItem(Chest chest, String id, Int32 stack)
    {
        // The created stack is passed whole to chest.addItem, which returns any part that did not
        // fit. So a non-null result means the full stack was not stored.
        var item = ItemRegistry.Create(id, stack);
        if (chest.addItem(item) is not null) throw new InvalidOperationException($"The test SUPPLIES chest couldn't accept {stack} of {id}.");
    }

    private static void AddDirt(GameLocation location, Vector2 tile, String tag, Action<Crop> configure)
    {
        // The dirt starts dry and carries crop "472". The configure callback changes that crop
        // before the dirt is added to the location, so callers can grow it fully, kill it or leave
        // it as it is.
        var dirt = new HoeDirt(HoeDirt.dry, location)
        {
            modData = { [FixtureKey] = tag },
            crop = new("472", (Int32)tile.X, (Int32)tile.Y, location),
        };
        configure(dirt.crop);
        location.terrainFeatures.Add(tile, dirt);
    }

    private static void AddEmptyDirt(GameLocation location, Vector2 tile, String tag)
    {
        location.terrainFeatures.Add(tile, new HoeDirt(HoeDirt.dry, location) { modData = { [FixtureKey] = tag } });
    }

    private static void AddTaggedObject(GameLocation location, Vector2 tile, String id, String tag)
    {
        var item = ItemRegistry.Create<StardewValley.Object>(id);
        item.TileLocation = tile;
        item.modData[FixtureKey] = tag;
        location.Objects.Add(tile, item);
    }

    /// <summary>Places a tagged machine whose output is ready to collect.</summary>
    private static void AddReadyMachine(GameLocation location, Vector2 tile, String machineId, String outputId, String tag, String? inputId = null)
    {
        // All of heldObject, minutesUntilReady = 0, readyForHarvest and showNextIndex are set, so
        // the machine shows as ready with output to collect. lastInputItem is recorded only when
        // inputId is given.
        var machine = ItemRegistry.Create<StardewValley.Object>(machineId);
        machine.TileLocation = tile;
        machine.heldObject.Value = ItemRegistry.Create<StardewValley.Object>(outputId);
        machine.minutesUntilReady.Value = 0;
        machine.readyForHarvest.Value = true;
        machine.showNextIndex.Value = true;
        if (inputId is not null) machine.lastInputItem.Value = ItemRegistry.Create<StardewValley.Object>(inputId);
        machine.modData[FixtureKey] = tag;
        location.Objects.Add(tile, machine);
    }

    /// <summary>
    /// Returns the first free tile in row order (top row first, left to right). The tile is not
    /// reserved, so callers must place something on it before calling again. Otherwise the next
    /// call returns the same tile. First throws when no tile qualifies.
    /// </summary>
    private static Vector2 FindOpenInteriorTile(GameLocation location)
    {
        return AllMapTiles(location).First(tile =>
            !location.Objects.ContainsKey(tile)
            && !location.terrainFeatures.ContainsKey(tile)
            && location.Map.GetLayer("Back")?.Tiles[(int)tile.X, (int)tile.Y] is not null
            && location.Map.GetLayer("Buildings")?.Tiles[(int)tile.X, (int)tile.Y] is null);
    }

    /// <summary>
    /// Finds a straight strip of five open, player-reachable tiles, preferring those nearest the kitchen.
    /// </summary>
    private static (Vector2 ReceiverTile, Vector2 DestinationTile, Vector2[] PathwayTiles, Vector2 WorkbenchTile, RelayDirection InjectDirection) FindOpenRelayFixtureTiles(FarmHouse house)
    {
        // Candidate destinations are sorted by Manhattan distance from the kitchen standing spot,
        // then by Y, then by X, so ties always break the same way.
        var reachable = GetReachableInteriorTiles(house);
        var kitchen = house.getKitchenStandingSpot();
        Vector2[] offsets = { new(1, 0), new(-1, 0), new(0, 1), new(0, -1) };
        foreach (var destinationTile in reachable.OrderBy(tile => System.Math.Abs(tile.X - kitchen.X) + System.Math.Abs(tile.Y - kitchen.Y)).ThenBy(tile => tile.Y).ThenBy(tile => tile.X))
        {
            if (!IsOpenInteriorFixtureTile(house, destinationTile)) continue;
            foreach (var offset in offsets)
            {
                // The five tiles lie on one line through the destination. For example, destination
                // (5,7) with offset (1,0) gives receiver (4,7), pathways (6,7) and (7,7), and
                // workbench (8,7), with direction Right.
                var receiver = destinationTile - offset;
                var pathway = destinationTile + offset;
                var secondPathway = destinationTile + offset * 2;
                var workbench = destinationTile + offset * 3;
                if (!reachable.Contains(receiver) || !reachable.Contains(pathway) || !reachable.Contains(secondPathway) || !reachable.Contains(workbench)) continue;
                if (!IsOpenInteriorFixtureTile(house, receiver) || !IsOpenInteriorFixtureTile(house, pathway) || !IsOpenInteriorFixtureTile(house, secondPathway) || !IsOpenInteriorFixtureTile(house, workbench)) continue;
                return (receiver, destinationTile, new[] { pathway, secondPathway }, workbench, DirectionForOffset(offset));
            }
        }
        throw new InvalidOperationException("No five-tile player-reachable farmhouse strip was available for the Relay, Big Stone Chest, Fjord Pathway, and Workbench fixture.");
    }

    /// <summary>Chooses an open tile beside the target and the direction from it toward the target.</summary>
    private static (Vector2 DeviceTile, RelayDirection Direction) FindDeviceTileForTarget(Farm farm, Vector2 targetTile)
    {
        // Each offset is paired with the direction that points from the device back toward the
        // target. For a target at (10,10), the order tried is (11,10) Left, (10,11) Up, (9,10)
        // Right, then (10,9) Down. The first tile that passes every check wins.
        foreach (var candidate in new[] { (new Vector2(1, 0), RelayDirection.Left), (new Vector2(0, 1), RelayDirection.Up), (new Vector2(-1, 0), RelayDirection.Right), (new Vector2(0, -1), RelayDirection.Down) })
        {
            var tile = targetTile + candidate.Item1;
            // A tile is rejected if it is off the map, holds an object or terrain feature, falls
            // inside any building's tile footprint, or has no Back tile.
            if (!farm.isTileOnMap(tile)
                || farm.Objects.ContainsKey(tile)
                || farm.terrainFeatures.ContainsKey(tile)
                || farm.buildings.Any(building => new Rectangle(building.tileX.Value, building.tileY.Value, building.tilesWide.Value, building.tilesHigh.Value).Contains((Int32)tile.X, (Int32)tile.Y))
                || farm.Map.GetLayer("Back")?.Tiles[(int)tile.X, (int)tile.Y] is null)
            {
                continue;
            }
            return (tile, candidate.Item2);
        }
        throw new InvalidOperationException($"No open adjacent tile was available for a Fjord Relay in Sending mode beside HARVEST at {targetTile}.");
    }

    /// <summary>
    /// Any offset other than (1,0), (-1,0) or (0,1) maps to Up, which covers the (0,-1) offset used
    /// by the strip search.
    /// </summary>
    private static RelayDirection DirectionForOffset(Vector2 offset) => offset.X == 1 && offset.Y == 0 ? RelayDirection.Right
        : offset.X == -1 && offset.Y == 0 ? RelayDirection.Left
        : offset.X == 0 && offset.Y == 1 ? RelayDirection.Down : RelayDirection.Up;

    /// <summary>Breadth-first search from the interior entry tiles using the game's own passability rules.</summary>
    private static HashSet<Vector2> GetReachableInteriorTiles(FarmHouse house)
    {
        var frontier = new Queue<Vector2>();
        var reachable = new HashSet<Vector2>();
        // The search starts from the entry point, the kitchen spot and every warp. Seeds that are
        // off the map or impassable are dropped when dequeued.
        frontier.Enqueue(house.getEntryLocation().ToVector2());
        frontier.Enqueue(house.getKitchenStandingSpot().ToVector2());
        foreach (var warp in house.warps) frontier.Enqueue(new(warp.X, warp.Y));
        while (frontier.Count > 0)
        {
            var tile = frontier.Dequeue();
            // A tile that is on the map and passable but already in the set is skipped, so each
            // tile is expanded once. A tile that is off the map or impassable is also skipped
            // without expanding. Only new passable tiles queue their four neighbours.
            if (house.isTileOnMap(tile) && house.isTilePassable(tile) && !reachable.Add(tile)) continue;
            if (!house.isTileOnMap(tile) || !house.isTilePassable(tile)) continue;
            frontier.Enqueue(tile + new Vector2(1, 0));
            frontier.Enqueue(tile + new Vector2(-1, 0));
            frontier.Enqueue(tile + new Vector2(0, 1));
            frontier.Enqueue(tile + new Vector2(0, -1));
        }
        return reachable;
    }

    private static Boolean IsOpenInteriorFixtureTile(GameLocation location, Vector2 tile)
    {
        var x = (Int32)tile.X;
        var y = (Int32)tile.Y;
        // Bounds come from the first map layer. The comparisons below leave out the outer ring of
        // tiles, so tile x must be from 1 to width - 2.
        var width = location.Map.Layers[0].LayerWidth;
        var height = location.Map.Layers[0].LayerHeight;
        // Furniture is tested against the tile's centre point, since 32 is half of Game1.tileSize.
        return x > 0 && y > 0 && x < width - 1 && y < height - 1
            && !location.Objects.ContainsKey(tile)
            && !location.terrainFeatures.ContainsKey(tile)
            && !location.furniture.Any(furniture => furniture.GetBoundingBox().Contains(x * Game1.tileSize + 32, y * Game1.tileSize + 32))
            && location.Map.GetLayer("Back")?.Tiles[x, y] is not null
            && location.Map.GetLayer("Buildings")?.Tiles[x, y] is null;
    }

    /// <summary>Counts the expected stacks present with exact item and count, ignoring unrelated contents.</summary>
    private static Int32 CountMatchingRelayStacks(Chest chest)
    {
        // Counts how many expected (ID, stack) pairs have at least one chest stack matching both
        // exactly. Extra matching stacks never raise the count above the number of expected
        // entries.
        return RelayExpectedItems.Count(expected => chest.Items.Any(item => item is not null
            && String.Equals(item.QualifiedItemId, expected.Item1, System.StringComparison.Ordinal)
            && item.Stack == expected.Item2));
    }

    private IFjordAutomationValidationApi RequireFjordAutomationApi()
    {
        // GetApi returns null when that mod is not loaded, and that null is turned into an
        // exception here.
        return helper.ModRegistry.GetApi<IFjordAutomationValidationApi>("garnovex.FjordAutomation")
            ?? throw new InvalidOperationException("The Fjord Automation API is unavailable.");
    }

    private void WarpToRelayFixtureWhenSafe()
    {
        // Does nothing until both relay fixtures exist, no event is running and no menu is open.
        if (relayHouse is null || relayDestination is null || Game1.eventUp || Game1.activeClickableMenu is not null) return;
        var chestTile = relayDestination.TileLocation;
        // Tries the tiles below, right, left and above the chest, in that order.
        var safeTile = new[] { chestTile + new Vector2(0, 1), chestTile + new Vector2(1, 0), chestTile + new Vector2(-1, 0), chestTile + new Vector2(0, -1) }
            .FirstOrDefault(tile => relayHouse.isTileOnMap(tile) && relayHouse.isTilePassable(tile) && !relayHouse.Objects.ContainsKey(tile));
        // FirstOrDefault yields Vector2.Zero when none of the four tiles fits, and that value
        // sends the player to the house entry instead.
        if (safeTile == Vector2.Zero) safeTile = relayHouse.getEntryLocation().ToVector2();
        // If the player is already in the house, only their position is moved. Otherwise the game
        // warps them there facing down.
        if (ReferenceEquals(Game1.currentLocation, relayHouse)) Game1.player.setTileLocation(safeTile);
        else Game1.warpFarmer(relayHouse.NameOrUniqueName, (Int32)safeTile.X, (Int32)safeTile.Y, Game1.down);
    }

    private static IEnumerable<Vector2> AllMapTiles(GameLocation location)
    {
        // The loop visits tiles row by row within the first layer's size, so every First over this
        // sequence picks the topmost, then leftmost, match.
        var width = location.Map.Layers[0].LayerWidth;
        var height = location.Map.Layers[0].LayerHeight;
        for (var y = 0; y < height; y++)
        for (var x = 0; x < width; x++) yield return new(x, y);
    }

    private static Boolean IsGreenhouse(Building building)
    {
        // Counts a building as a greenhouse by its type, or by a buildingType containing
        // "Greenhouse" in any case. A null buildingType gives false.
        return building is GreenhouseBuilding || building.buildingType.Value?.Contains("Greenhouse", System.StringComparison.OrdinalIgnoreCase) == true;
    }

    private static GameLocation GetGreenhouse(Building lodge, Farm farm)
    {
        // Reads the Grower role's zone points from the lodge's modData. The building whose
        // top-left tile is among those points is taken, and First throws if there is none.
        var assigned = FarmhandData.ParsePoints(lodge.modData.GetValueOrDefault(FarmhandData.RoleZoneKey("Grower")))
            .ToHashSet();
        return farm.buildings.First(building => assigned.Contains(new(building.tileX.Value, building.tileY.Value))).GetIndoors();
    }

    private static Boolean HasTaggedObject(GameLocation location, String tag)
    {
        return location.Objects.Values.Any(obj => obj.modData.GetValueOrDefault(FixtureKey) == tag);
    }

    private static Boolean HasTaggedAnimalHouseObject(Farm farm, String tag)
    {
        return farm.buildings
            .Select(building => building.GetIndoors())
            .OfType<AnimalHouse>()
            .Any(house => HasTaggedObject(house, tag));
    }

    private static Boolean HasTaggedObjectInBuilding<TLocation>(Farm farm, String tag) where TLocation : GameLocation
    {
        return farm.buildings
            .Select(building => building.GetIndoors())
            .OfType<TLocation>()
            .Any(location => HasTaggedObject(location, tag));
    }

    private static Boolean HasTaggedObjectAnywhere(String tag)
    {
        // Adds each farm's building interiors to the list of locations searched, and skips null
        // interiors.
        var farmBuildingLocations = Game1.locations.OfType<Farm>()
            .SelectMany(farm => farm.buildings.Select(building => building.GetIndoors()));
        return Game1.locations.Concat(farmBuildingLocations)
            .Where(location => location is not null)
            .Any(location => HasTaggedObject(location, tag));
    }

    private static Boolean TaggedFenceWasRepaired(Farm farm)
    {
        // The broken-fence fixture starts at health 1, so any higher health counts as repaired.
        return farm.Objects.Values.OfType<Fence>().Any(fence =>
            fence.modData.GetValueOrDefault(FixtureKey) == "broken-fence" && fence.health.Value > 1f);
    }

    private static Boolean TaggedTreeHasNoMoss(Farm farm, String tag)
    {
        // The tapped-tree fixture is created with moss, so a tagged tree without moss shows it was
        // cleaned.
        return farm.terrainFeatures.Values.OfType<Tree>().Any(tree =>
            tree.modData.GetValueOrDefault(FixtureKey) == tag && !tree.hasMoss.Value);
    }
}
