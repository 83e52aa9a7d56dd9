#nullable disable

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewModdingAPI.Utilities;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.GameData;
using StardewValley.GameData.BigCraftables;
using StardewValley.GameData.Characters;
using StardewValley.GameData.LocationContexts;
using StardewValley.Inventories;
using StardewValley.ItemTypeDefinitions;
using StardewValley.Locations;
using StardewValley.Menus;
using StardewValley.Minigames;
using StardewValley.Objects;
using StardewValley.Quests;
using StardewValley.TerrainFeatures;
using StardewValley.Tools;
using xTile.Layers;
using xTile.ObjectModel;
using Object = StardewValley.Object;

namespace HomesteadFarmhands
{
    /// <summary>
    /// An optional deterministic Stardew scenario for AI-driven testing and visual
    /// review.
    /// </summary>
    internal sealed partial class FarmhandsTestScenario
    {
        /// <summary>
        /// Clears generated outdoor objects and manufactured terrain from an area
        /// while preserving unrelated map details (fences, stones, trees, and paths).
        /// </summary>
        private static void ClearArea(Farm farm, Rectangle tileArea)
        {
            var pixelArea = new Rectangle(
                tileArea.X * Game1.tileSize,
                tileArea.Y * Game1.tileSize,
                tileArea.Width * Game1.tileSize,
                tileArea.Height * Game1.tileSize);

            foreach (Vector2 tile in farm.Objects.Keys.Where(tile => tileArea.Contains(tile.ToPoint())).ToArray())
                farm.Objects.Remove(tile);
            foreach (Vector2 tile in farm.terrainFeatures.Keys.Where(tile => tileArea.Contains(tile.ToPoint())).ToArray())
                farm.terrainFeatures.Remove(tile);
            foreach (ResourceClump clump in farm.resourceClumps.Where(clump => clump.getBoundingBox().Intersects(pixelArea)).ToArray())
                farm.resourceClumps.Remove(clump);
            foreach (LargeTerrainFeature feature in farm.largeTerrainFeatures.Where(feature => feature.getBoundingBox().Intersects(pixelArea)).ToArray())
                farm.largeTerrainFeatures.Remove(feature);
        }

        /// <summary>
        /// Plants testable dirt fields for the mature, growing, dead, and empty
        /// cases.  The fifth tile stays bare and is recorded as the expected bare tile.
        /// </summary>
        private static List<Point> CreateFieldFixtures(Farm farm, IReadOnlyList<Vector2> tiles)
        {
            foreach (Vector2 tile in tiles.Take(5))
            {
                var back = farm.Map.GetLayer("Back")
                    .Tiles[(int)tile.X, (int)tile.Y];
                back.Properties["Diggable"] = new PropertyValue("T");
            }

            AddDirt(farm, tiles[0], "farmer-mature", crop => crop.growCompletely());
            AddDirt(farm, tiles[1], "farmer-growing", _ => { });
            AddDirt(farm, tiles[2], "farmer-dead", crop => crop.dead.Value = true);
            AddEmptyDirt(farm, tiles[3], "farmer-empty");
            farm.modData["garnovex.HomesteadFarmhands/TestExpected/farmer-bare"] =
                $"{(int)tiles[4].X},{(int)tiles[4].Y}";

            return tiles.Take(5).Select(tile => tile.ToPoint()).ToList();
        }

        /// <summary>
        /// Creates tagged debris, saplings, and already-producing machines for the
        /// gardener role.  The tags let each generated prop be identified exactly.
        /// </summary>
        private static void CreateGardenerFixtures(Farm farm, IReadOnlyList<Vector2> tiles)
        {
            farm.modData["garnovex.HomesteadFarmhands/TestExpected/midday-debris"] =
                $"{(int)tiles[0].X},{(int)tiles[0].Y}";
            AddTaggedObject(farm, tiles[0], "(O)294", "gardener-twig");
            AddTaggedObject(farm, tiles[1], "(O)343", "gardener-stone");
            AddTaggedObject(farm, tiles[2], "(O)0", "gardener-weed");
            AddTaggedObject(farm, tiles[3], "(O)309", "gardener-loose-seed");

            var seedling = new Tree("1", 0, false);
            seedling.modData[FixtureKey] = "gardener-seedling";
            farm.terrainFeatures.Add(tiles[4], seedling);

            var protectedSeedling = new Tree("1", 0, false);
            protectedSeedling.modData[FixtureKey] = "protected-seedling";
            protectedSeedling.modData["garnovex.HomesteadFarmhands/ManualSapling"] = "player";
            farm.terrainFeatures.Add(tiles[5], protectedSeedling);

            var tapped = new Tree(Tree.bushyTree, Tree.treeStage, false);
            tapped.modData[FixtureKey] = "tapped-tree";
            tapped.hasMoss.Value = true;
            farm.terrainFeatures.Add(tiles[6], tapped);
            AddReadyMachine(farm, tiles[6], "(BC)105", "(O)724", "ready-tapper");
            AddReadyMachine(farm, tiles[7], "(BC)9", "(O)787", "ready-lightning-rod");
            AddReadyMachine(farm, tiles[8], "(BC)231", "(O)787", "ready-solar-panel");

            // Fruit trees are the outdoor stress case: a mature tree already bearing fruit.
            var fruitTree = new FruitTree("628", 4);
            fruitTree.modData[FixtureKey] = "outdoor-fruit-tree";
            fruitTree.fruit.Add(ItemRegistry.Create("(O)634", allowNull: false));
            farm.terrainFeatures.Add(tiles[9], fruitTree);
        }

        /// <summary>
        /// Places deterministic rancher fixtures: an outdoor item, an item inside the
        /// coop, and two ready machines inside the coop.
        /// </summary>
        private static void CreateRancherFixtures(Farm farm, Building coop, IReadOnlyList<Vector2> tiles)
        {
            farm.modData["garnovex.HomesteadFarmhands/TestExpected/midday-rancher"] =
                $"{(int)tiles[1].X},{(int)tiles[1].Y}";
            AddTaggedObject(farm, tiles[0], "(O)430", "rancher-outdoor");

            if (coop.GetIndoors() is not AnimalHouse house)
                throw new InvalidOperationException("The test coop has no AnimalHouse interior.");

            var feedTile = FindOpenInteriorTile(house);
            AddTaggedObject(house, feedTile, "(O)176", "rancher-coop");

            var productTile = FindOpenInteriorTile(house);
            AddReadyMachine(house, productTile, "(BC)MushroomLog", "(O)404", "ready-passive-producer");

            var baitTile = FindOpenInteriorTile(house);
            AddReadyMachine(house, baitTile, "(BC)BaitMaker", "(O)SpecificBait/143", "ready-player-machine", "(O)143");
        }

        /// <summary>
        /// Adds hungry, unpetted residents to the coop and the barn.  The barn
        /// animals carry a current product.  Both animal doors stay closed.
        /// </summary>
        private static void AddAnimals(Building coop, Building barn)
        {
            if (coop.GetIndoors() is not AnimalHouse chickenHouse)
                throw new InvalidOperationException("The test coop has no AnimalHouse interior.");
            foreach (string type in new[] { "White Chicken", "Duck", "Rabbit" })
            {
                var animal = new FarmAnimal(type, Game1.Multiplayer.getNewID(), Game1.player.UniqueMultiplayerID);
                animal.growFully();
                animal.fullness.Value = 0;
                animal.wasPet.Value = false;
                chickenHouse.adoptAnimal(animal);
            }
            coop.currentOccupants.Value = chickenHouse.animalsThatLiveHere.Count;
            coop.animalDoorOpen.Value = false;

            if (barn.GetIndoors() is not AnimalHouse barnHouse)
                throw new InvalidOperationException("The test barn has no AnimalHouse interior.");
            foreach ((string type, string product) in new[] { ("White Cow", "184"), ("Goat", "436"), ("Sheep", "440") })
            {
                var animal = new FarmAnimal(type, Game1.Multiplayer.getNewID(), Game1.player.UniqueMultiplayerID);
                animal.growFully();
                animal.currentProduce.Value = product;
                animal.fullness.Value = 0;
                animal.wasPet.Value = false;
                barnHouse.adoptAnimal(animal);
            }
            barn.currentOccupants.Value = barnHouse.animalsThatLiveHere.Count;
            barn.animalDoorOpen.Value = false;
        }

        /// <summary>
        /// Creates deterministic fixtures for the companion roles on the stock
        /// outdoor map: a broken fence, a forageable item, grass, a product, an egg
        /// and a ball in the Slime Hutch, and a retired Auto-Grabber holding a chest.
        /// </summary>
        private static void CreateExpandedRoleFixtures(
            Farm farm, Building barn, Building slimeHutch, IReadOnlyList<Vector2> tiles)
        {
            var brokenFence = new Fence(tiles[0], "322", false);
            brokenFence.health.Value = 1;
            brokenFence.modData[FixtureKey] = "broken-fence";
            farm.Objects.Add(tiles[0], brokenFence);

            var forage = ItemRegistry.Create<Object>("(O)16", 1, 0, false);
            forage.TileLocation = tiles[1];
            forage.IsSpawnedObject = true;
            forage.modData[FixtureKey] = "homestead-forage";
            farm.Objects.Add(tiles[1], forage);

            var grass = new Grass(Grass.springGrass, 4);
            grass.modData[FixtureKey] = "rancher-grass";
            farm.terrainFeatures.Add(tiles[2], grass);

            if (slimeHutch.GetIndoors() is not SlimeHutch slimeMap)
                throw new InvalidOperationException("The test Slime Hutch has no SlimeHutch interior.");
            // Dry the water troughs so the slime-tending fixture has work to do.
            foreach (int spot in Enumerable.Range(0, slimeMap.waterSpots.Length))
                slimeMap.waterSpots[spot] = false;
            var productTile = FindOpenInteriorTile(slimeMap);
            AddTaggedObject(slimeMap, productTile, "(O)766", "slime-product");
            // A slime egg and a slime ball.
            var eggTile = FindOpenInteriorTile(slimeMap);
            AddTaggedObject(slimeMap, eggTile, "(O)680", "slime-egg");
            var ballTile = FindOpenInteriorTile(slimeMap);
            AddTaggedObject(slimeMap, ballTile, "(BC)56", "slime-ball");

            var barnMap = barn.GetIndoors() as AnimalHouse;
            if (barnMap is null)
                throw new InvalidOperationException("The test barn has no AnimalHouse interior.");
            var machineTile = FindOpenInteriorTile(barnMap);
            var machine = ItemRegistry.Create<Object>("(BC)165", allowNull: false);
            machine.TileLocation = machineTile;
            machine.heldObject.Value = new Chest(true, "130");
            machine.modData[FixtureKey] = "retired-auto-grabber";
            barnMap.Objects.Add(machineTile, machine);
        }
        
        /// <summary>
        /// Adds tagged grass features on the given outdoor tiles so the rancher has
        /// grass to tend.
        /// </summary>
        private static void CreateSiloGrassFixtures(Farm farm, IReadOnlyList<Vector2> tiles)
        {
            foreach (var tile in tiles)
            {
                var grass = new Grass(Grass.springGrass, 4);
                grass.modData[FixtureKey] = "rancher-grass";
                farm.terrainFeatures.Add(tile, grass);
            }
        }
        
        /// <summary>
        /// Adds grower fixtures on empty greenhouse crop-bed tiles and a bearing
        /// fruit tree on a free tree slot.
        /// </summary>

        private static void CreateGreenhouseFixtures(Building greenhouseBuilding)
        {
            var greenhouse = greenhouseBuilding.GetIndoors();
            var layout = SupportWorkEngine.GetGreenhouseLayout(greenhouse);
            var emptyTiles = layout.CropTiles
                .Select(point => new Vector2(point.X, point.Y))
                .Where(tile =>
                    !greenhouse.Objects.ContainsKey(tile) &&
                    !greenhouse.terrainFeatures.ContainsKey(tile))
                .Take(3)
                .ToList();
            if (emptyTiles.Count < 3)
                throw new InvalidOperationException("The greenhouse doesn't expose enough empty connected crop-bed tiles for the grower fixtures.");

            AddDirt(greenhouse, emptyTiles[0], "grower-mature", crop => crop.growCompletely());
            AddDirt(greenhouse, emptyTiles[1], "grower-growing", _ => { });
            AddEmptyDirt(greenhouse, emptyTiles[2], "grower-empty");

            var fruitTile = layout.TreeSlots
                .Select(point => new Vector2(point.X, point.Y))
                .First(tile =>
                    !greenhouse.Objects.ContainsKey(tile) &&
                    !greenhouse.terrainFeatures.ContainsKey(tile) &&
                    !FruitTree.IsGrowthBlocked(tile, greenhouse));
            var fruitTree = new FruitTree("628", 4) { GreenHouseTileTree = true };
            fruitTree.modData[FixtureKey] = "grower-fruit-tree";
            fruitTree.fruit.Add(ItemRegistry.Create("(O)634", allowNull: false));
            fruitTree.fruit.Add(ItemRegistry.Create("(O)634", allowNull: false));
            greenhouse.terrainFeatures.Add(fruitTile, fruitTree);
        }
        
        /// <summary>
        /// Adds three tagged crab pots on free Beach water tiles: two baited and
        /// ready to harvest, plus one empty and baitless.  The local player owns them.
        /// </summary>
        private static void CreateCrabPotFixtures()
        {
            var beach = Game1.getLocationFromName("Beach") ??
                throw new InvalidOperationException("The Beach location isn't loaded.");
            var waterTiles = AllMapTiles(beach).Where(tile =>
                beach.isWaterTile((int)tile.X, (int)tile.Y) &&
                !beach.Objects.ContainsKey(tile)).Take(3).ToList();
            if (waterTiles.Count < 3)
                throw new InvalidOperationException("Couldn't find three free water tiles for crab-pot fixtures.");

            for (int index = 0; index < 3; index++)
            {
                var pot = new CrabPot();
                pot.TileLocation = waterTiles[index];
                pot.owner.Value = Game1.player.UniqueMultiplayerID;
                if (index < 2)
                {
                    pot.heldObject.Value = ItemRegistry.Create<Object>(index == 0 ? "(O)715" : "(O)716", allowNull: false);
                    pot.bait.Value = ItemRegistry.Create<Object>("(O)685", allowNull: false);
                    pot.readyForHarvest.Value = true;
                }
                pot.modData[FixtureKey] = $"crab-pot-{index + 1}";
                beach.Objects.Add(waterTiles[index], pot);
            }
        }

        /// <summary>
        /// Stocks the supply chest with a hoe, a filled watering can, a weapon, and
        /// a starting stack of items.
        /// </summary>
        private static void AddInitialTools(Chest supply)
        {
            supply.Items.Add(new Hoe());
            var wateringCan = new WateringCan { WaterLeft = 40 };
            supply.Items.Add(wateringCan);
            supply.Items.Add(new MeleeWeapon("66"));
            AddItem(supply, "(O)368", 20);
        }
    }
}
