/*
 * Builds and inspects a farm test scenario. Buildings are placed only where their front door is on
 * the map, passable and has a Back-layer tile, and where every footprint tile has a Back-layer
 * tile too. The lodge goes on the fitting site with the most open tiles reachable from its door,
 * and other test buildings are moved until their doors are reachable from the lodge door.
 * CommitBuilding finishes every placement and clears a margin around it. Before the mid-morning
 * pass, tagged crops, machines, a fruit tree, an aquarium tank and exactly three crab pots are
 * filled with harvestable output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.Objects;
using StardewValley.TerrainFeatures;
using SObject = StardewValley.Object;

namespace HomesteadFarmhands
{
    /// <summary>Creates and drives the distinctive in-game verification sandbox.</summary>
    internal sealed partial class FarmhandsTestScenario
    {
        /// <summary>Places a mature crop and one garden pot on each grower's route immediately before its mid-morning claim pass.</summary>
        private static void ArmMiddayFixtures(Farm farm, Building lodge)
        {
            GameLocation greenhouse = GetGreenhouse(lodge, farm);
            GrowTaggedCropCompletely(farm, "farmer-growing");
            GrowTaggedCropCompletely(greenhouse, "grower-growing");
            // These tiles come from GetExpectedTile for each tag, so setup must already have
            // recorded the midday-debris and midday-rancher positions.
            AddTaggedObject(farm, GetExpectedTile(farm, "midday-debris"), "(O)294", "midday-debris");
            AddTaggedObject(farm, GetExpectedTile(farm, "midday-rancher"), "(O)430", "midday-rancher");

            SetTaggedMachineReady(farm, "ready-tapper", "(O)724");
            // The lightning rod and solar panel fixtures are both given the same output item id.
            SetTaggedMachineReady(farm, "ready-lightning-rod", "(O)787");
            SetTaggedMachineReady(farm, "ready-solar-panel", "(O)787");
            SetTaggedMachineReadyAnywhere(farm, "ready-passive-producer", "(O)404");
            SetTaggedMachineReadyAnywhere(farm, "ready-player-machine", "(O)SpecificBait/143");

            // First throws if no fruit tree carries the outdoor-fruit-tree tag, so setup must have
            // planted it beforehand.
            FruitTree fruitTree = farm.terrainFeatures.Values.OfType<FruitTree>().First(tree => tree.modData.GetValueOrDefault(FixtureKey) == "outdoor-fruit-tree");
            fruitTree.fruit.Add(ItemRegistry.Create("(O)634"));

            Building aquariumBuilding = farm.buildings.First(building => building.modData.GetValueOrDefault(FixtureKey) == "aquarium");
            // Only the first tank of the tagged aquarium building is filled, and First throws if
            // the building has no tanks.
            SObject tank = AquariumManager.GetTanks(aquariumBuilding).First();
            tank.heldObject.Value = ItemRegistry.Create<SObject>("(O)812");
            tank.readyForHarvest.Value = true;

            // Every location is searched, not just the farm, and any count other than three aborts
            // the wave before any pot is changed.
            CrabPot[] pots = Game1.locations.SelectMany(location => location.Objects.Values).OfType<CrabPot>().Where(pot => pot.modData.ContainsKey(FixtureKey)).ToArray();
            if (pots.Length != 3)
                throw new InvalidOperationException($"Expected three tagged crab pots for the mid-day wave, found {pots.Length}.");
            for (int index = 0; index < pots.Length; index++)
            {
                // Held items alternate by index: pots 0 and 2 get (O)715 and pot 1 gets (O)716;
                // each pot also gets the same bait and is flagged ready.
                pots[index].heldObject.Value = ItemRegistry.Create<SObject>(index % 2 == 0 ? "(O)715" : "(O)716");
                pots[index].bait.Value = ItemRegistry.Create<SObject>("(O)685");
                pots[index].readyForHarvest.Value = true;
            }
        }

        private void LogStatus()
        {
            (Farm farm, Building lodge) = GetScenario();
            // The phase comes from the farm's modData and shows as unknown when the key is
            // missing.
            monitor.Log($"Farmhands test phase: {farm.modData.GetValueOrDefault(PhaseKey) ?? "unknown"}.", LogLevel.Info);
            monitor.Log(work.GetDetailedStatus(farm, lodge), LogLevel.Info);
            // The aquarium is found with AquariumManager.IsAquarium rather than the fixture tag,
            // so the first matching building is described.
            Building? aquarium = farm.buildings.FirstOrDefault(AquariumManager.IsAquarium);
            if (aquarium is not null)
                monitor.Log($"Aquarium tanks: {AquariumManager.DescribeTanks(aquarium)}", LogLevel.Info);
            work.LogAllStatuses();
            supportWork.LogAllStatuses();
        }

        private (Farm farm, Building lodge) GetScenario()
        {
            // The scenario farm is the first Farm carrying ScenarioKey, and the lodge is its first
            // worker house; if either is missing, the error tells the user how to run setup.
            Farm? farm = Game1.locations.OfType<Farm>().FirstOrDefault(candidate => candidate.modData.ContainsKey(ScenarioKey));
            Building? lodge = farm?.buildings.FirstOrDefault(FarmhandData.IsWorkerHouse);
            if (farm is null || lodge is null)
                throw new InvalidOperationException("No Farmhands test scenario exists. On a disposable Spring 1, Year 1 save, run: farmhands_test setup confirm");
            return (farm, lodge);
        }

        private Building PlaceBuilding(Farm farm, string id, string label)
        {
            // The instance starts at the origin only so its size can be read; CommitBuilding sets
            // the real tile.
            Building building = Building.CreateInstanceFromId(id, Vector2.Zero);
            foreach (Vector2 tile in CandidateTiles(farm))
            {
                if (!CanFitBuilding(farm, building, tile))
                    continue;
                // The first fitting tile in scan order wins, and door reachability from the lodge
                // is not checked here.
                return CommitBuilding(farm, building, tile, label);
            }
            throw new InvalidOperationException($"The cleared farm map has no visible, passable placement for the test {label} ({id}). This indicates a map-layout compatibility problem, not uncleared debris.");
        }

        private Building PlaceTestLodge(Farm farm, int requiredOpenTiles)
        {
            Building building = Building.CreateInstanceFromId("garnovex.HomesteadFarmhands_WorkerLodge", Vector2.Zero);
            (Vector2 Tile, int Area)? placement = null;
            foreach (Vector2 tile in CandidateTiles(farm))
            {
                if (!CanFitBuilding(farm, building, tile))
                    continue;

                // The building is moved to each candidate so its door can be computed there; it is
                // not moved back, because CommitBuilding later sets the chosen tile.
                building.tileX.Value = (int)tile.X;
                building.tileY.Value = (int)tile.Y;
                Point door = WorkerRoutePlanner.GetFrontDoorPoint(building);
                HashSet<GardenerPoint> reachable = WorkerRoutePlanner.GetGardenerReachableArea(farm, door);
                Rectangle footprint = new((int)tile.X, (int)tile.Y, building.tilesWide.Value, building.tilesHigh.Value);
                // Counts candidate tiles reachable from this door that lie outside the lodge's own
                // footprint and under no existing building. The footprint is checked separately
                // because the lodge is not in farm.buildings yet.
                int area = CandidateTiles(farm).Count(candidate => reachable.Contains(new GardenerPoint((int)candidate.X, (int)candidate.Y))
                    && !footprint.Contains(candidate.ToPoint())
                    && !farm.buildings.Any(existing => existing.occupiesTile((int)candidate.X, (int)candidate.Y)));
                // A strictly greater area is required, so on a tie the earliest tile in scan order
                // is kept.
                if (placement is null || area > placement.Value.Area)
                    placement = (tile, area);
            }
            // This also throws when no tile fits at all; the message then reports 0 usable tiles.
            if (placement is null || placement.Value.Area < requiredOpenTiles)
                throw new InvalidOperationException($"The Homestead's largest lodge work area has only {placement?.Area ?? 0} usable tiles; {requiredOpenTiles} are required.");
            monitor.Log($"Selected the test lodge site at {placement.Value.Tile} with {placement.Value.Area} connected usable work tiles.", LogLevel.Info);
            return CommitBuilding(farm, building, placement.Value.Tile, "lodge");
        }

        private static Building CommitBuilding(Farm farm, Building building, Vector2 tile, string label)
        {
            building.tileX.Value = (int)tile.X;
            building.tileY.Value = (int)tile.Y;
            // Zeroing construction and upgrade days makes the building complete at once.
            building.daysOfConstructionLeft.Value = 0;
            building.daysUntilUpgrade.Value = 0;
            building.owner.Value = Game1.player.UniqueMultiplayerID;
            building.parentLocationName.Value = farm.NameOrUniqueName;
            // The label is stored under FixtureKey, which later lookups such as the aquarium and
            // crab pot searches match on.
            building.modData[FixtureKey] = label;
            // Leave a one-tile maintenance margin so every building keeps a visible, passable front door.
            ClearArea(farm, new Rectangle(building.tileX.Value - 1, building.tileY.Value - 1, building.tilesWide.Value + 2, building.tilesHigh.Value + 2));
            farm.buildings.Add(building);
            building.UpdateIndoorParent();
            building.load();
            return building;
        }

        private void EnsureTestBuildingEntrancesReachable(Farm farm, Building lodge, params Building[] testBuildings)
        {
            foreach (Building building in testBuildings)
            {
                // The lodge's reachable area is recomputed for each building, so areas cleared by
                // earlier relocations are taken into account.
                Point lodgeDoor = WorkerRoutePlanner.GetFrontDoorPoint(lodge);
                HashSet<GardenerPoint> reachable = WorkerRoutePlanner.GetGardenerReachableArea(farm, lodgeDoor);
                Point door = WorkerRoutePlanner.GetFrontDoorPoint(building);
                if (reachable.Contains(new GardenerPoint(door.X, door.Y)))
                    continue;

                Vector2 originalTile = new(building.tileX.Value, building.tileY.Value);
                bool moved = false;
                // CanFitBuilding ignores this building itself, so a candidate may overlap its
                // current spot.
                foreach (Vector2 tile in CandidateTiles(farm))
                {
                    if (!CanFitBuilding(farm, building, tile))
                        continue;
                    building.tileX.Value = (int)tile.X;
                    building.tileY.Value = (int)tile.Y;
                    Point newDoor = WorkerRoutePlanner.GetFrontDoorPoint(building);
                    if (!WorkerRoutePlanner.GetGardenerReachableArea(farm, lodgeDoor).Contains(new GardenerPoint(newDoor.X, newDoor.Y)))
                    {
                        // The original tile is restored after each rejected candidate, so if none
                        // works the building stays where it was when the exception is thrown.
                        building.tileX.Value = (int)originalTile.X;
                        building.tileY.Value = (int)originalTile.Y;
                        continue;
                    }
                    // The margin is cleared only after reachability is confirmed, and then the
                    // search stops at this first accepted tile.
                    ClearArea(farm, new Rectangle(building.tileX.Value - 1, building.tileY.Value - 1, building.tilesWide.Value + 2, building.tilesHigh.Value + 2));
                    building.UpdateIndoorParent();
                    moved = true;
                    monitor.Log($"Relocated test {building.modData.GetValueOrDefault(FixtureKey) ?? building.buildingType.Value} from {originalTile} to {tile} so its entrance is reachable from the lodge.", LogLevel.Info);
                    break;
                }
                if (!moved)
                    throw new InvalidOperationException($"No test placement made the {building.buildingType.Value} entrance reachable from the Farmhand Lodge.");
            }
        }

        private static IEnumerable<Vector2> CandidateTiles(Farm farm)
        {
            // Tiles are yielded row by row from (4,4), so the top four rows and left four columns
            // are never candidates, and earlier means higher, then further left.
            int width = farm.Map.Layers[0].LayerWidth;
            int height = farm.Map.Layers[0].LayerHeight;
            for (int y = 4; y < height; y++)
            for (int x = 4; x < width; x++)
                yield return new Vector2(x, y);
        }

        private static bool CanFitBuilding(Farm farm, Building building, Vector2 position)
        {
            int width = building.tilesWide.Value;
            int height = building.tilesHigh.Value;
            // Only the right and bottom edges are checked, since candidate tiles never start below
            // 4.
            if (position.X + width > farm.Map.Layers[0].LayerWidth || position.Y + height > farm.Map.Layers[0].LayerHeight)
                return false;
            // Building.intersects works in pixels; for example, a 3-by-2 building at tile (5,6)
            // with 64-pixel tiles gives (320,384,192,128).
            Rectangle pixels = new((int)position.X * Game1.tileSize, (int)position.Y * Game1.tileSize, width * Game1.tileSize, height * Game1.tileSize);
            if (farm.buildings.Any(other => !ReferenceEquals(other, building) && other.intersects(pixels)))
                return false;

            int originalX = building.tileX.Value;
            int originalY = building.tileY.Value;
            building.tileX.Value = (int)position.X;
            building.tileY.Value = (int)position.Y;
            // The building is moved only long enough to compute its door, then restored. Without a
            // human door, the tile below the bottom center is used: position (10,10), width 5,
            // height 3 gives (12,13).
            Point door = building.humanDoor.X >= 0
                ? WorkerRoutePlanner.GetFrontDoorPoint(building)
                : new Point((int)position.X + width / 2, (int)position.Y + height);
            building.tileX.Value = originalX;
            building.tileY.Value = originalY;

            Vector2 doorTile = door.ToVector2();
            // isTileOnMap is checked first, so the Tiles index is not reached for off-map doors.
            if (!farm.isTileOnMap(doorTile) || farm.Map.GetLayer("Back")?.Tiles[door.X, door.Y] is null || !farm.isTilePassable(doorTile))
                return false;
            for (int y = (int)position.Y; y < position.Y + height; y++)
            for (int x = (int)position.X; x < position.X + width; x++)
                if (farm.Map.GetLayer("Back")?.Tiles[x, y] is null)
                    return false;
            return true;
        }

        private static IReadOnlyList<Vector2> FindOpenTiles(Farm farm, Building lodge, int count)
        {
            // Fewer than count tiles are returned when fewer reachable, unoccupied tiles exist.
            Point door = WorkerRoutePlanner.GetFrontDoorPoint(lodge);
            HashSet<GardenerPoint> reachable = WorkerRoutePlanner.GetGardenerReachableArea(farm, door);

            // Use the same route connectivity that the maintainer requires. Prefer diggable tiles,
            // then the tiles nearest the lodge door.
            Vector2[] tiles = CandidateTiles(farm)
                .Where(tile => reachable.Contains(new GardenerPoint((int)tile.X, (int)tile.Y)))
                .Where(tile => !farm.buildings.Any(building => building.occupiesTile((int)tile.X, (int)tile.Y)))
                .OrderByDescending(tile => farm.doesTileHaveProperty((int)tile.X, (int)tile.Y, "Diggable", "Back") is not null)
                .ThenBy(tile => Vector2.DistanceSquared(tile, door.ToVector2()))
                .Take(count)
                .ToArray();
            // Only each chosen tile itself is cleared, with no margin around it.
            foreach (Vector2 tile in tiles)
                ClearArea(farm, new Rectangle((int)tile.X, (int)tile.Y, 1, 1));
            return tiles;
        }

        private void ClearEntireHomestead(Farm farm)
        {
            // Counts are taken before clearing so the log can report what was removed.
            int objects = farm.Objects.Count();
            int terrainFeatures = farm.terrainFeatures.Count();
            int resourceClumps = farm.resourceClumps.Count;
            int largeFeatures = farm.largeTerrainFeatures.Count;
            int debris = farm.debris.Count;

            farm.Objects.Clear();
            farm.terrainFeatures.Clear();
            farm.largeTerrainFeatures.Clear();
            farm.resourceClumps.Clear();
            farm.furniture.Clear();
            farm.debris.Clear();
            // The keys are copied first because the dictionary is modified inside the loop.
            foreach (long animalId in farm.animals.Keys.ToArray())
                farm.animals.Remove(animalId);

            // The removal list is materialized so farm.buildings is not changed while it is being
            // enumerated.
            Building[] nonEssentialBuildings = farm.buildings
                .Where(building => !IsEssentialFarmBuilding(building))
                .ToArray();
            foreach (Building building in nonEssentialBuildings)
                farm.buildings.Remove(building);

            monitor.Log($"Cleared the disposable test Homestead {farm.NameOrUniqueName}: {objects} objects, {terrainFeatures} terrain features, {resourceClumps} resource clumps, {largeFeatures} large features, {debris} debris entries, and {nonEssentialBuildings.Length} nonessential buildings removed.", LogLevel.Info);
        }

        private static Farm? GetHostHomestead()
        {
            // The owner id is the master player's id as text, compared ordinally with the farm's
            // stored owner value.
            string ownerId = Game1.MasterPlayer?.UniqueMultiplayerID.ToString() ?? "";
            return Game1.locations.OfType<Farm>().FirstOrDefault(candidate =>
                FarmhandData.IsHomestead(candidate)
                && string.Equals(candidate.modData.GetValueOrDefault("dortatro.QuantumFarm/OwnerId"), ownerId, StringComparison.Ordinal));
        }

        private static Point GetFarmhousePorch(Farm farm)
        {
            // The arrival point is the tile directly below the farmhouse's human door.
            Building farmhouse = farm.buildings.FirstOrDefault(building => string.Equals(building.buildingType.Value, "Farmhouse", StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException($"{farm.NameOrUniqueName} has no farmhouse for the player arrival point.");
            Point door = farmhouse.getPointForHumanDoor();
            return new Point(door.X, door.Y + 1);
        }

        private static bool IsEssentialFarmBuilding(Building building)
        {
            // A null type counts as empty. Any type containing Cabin in any casing is kept; the
            // other three types must match exactly.
            string type = building.buildingType.Value ?? "";
            return type == "Farmhouse"
                || type == "Shipping Bin"
                || type == "Pet Bowl"
                || type.Contains("Cabin", StringComparison.OrdinalIgnoreCase);
        }
    }
}
