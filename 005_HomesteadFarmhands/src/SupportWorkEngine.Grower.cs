/*
 * Runs one greenhouse pass for the Grower role and holds the item, supply and owner helpers that
 * the Rancher code also uses. RunGrower takes one of two paths, chosen by the queue kind. A gather
 * pass moves ripe crops, tree fruit and finished machine output into HARVEST, within the per-trip
 * cap on distinct item types. Any other pass hoes, fertilizes, plants and waters the crop tiles
 * and plants saplings in the wall tree slots, using SUPPLIES. Supplies it lacks are returned as
 * GrowerSupplyNeed flags, and the lodge's mod data gets the role's target, phase and a text
 * report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Netcode;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.GameData.FruitTrees;
using StardewValley.Objects;
using StardewValley.ItemTypeDefinitions;
using StardewValley.TerrainFeatures;
using StardewValley.Tools;

namespace HomesteadFarmhands;

internal sealed partial class SupportWorkEngine
{
    /// <summary>
    /// Qualified ids that IsAnimalDrop accepts outright; other items can still count as drops
    /// through their context tags. Ordinal comparison keeps the match exact and case-sensitive.
    /// </summary>
    private static readonly HashSet<string> AnimalDropIds = new(StringComparer.Ordinal)
    {
        ItemRegistry.type_object + "107", // Dinosaur egg
        ItemRegistry.type_object + "174", // Large egg
        ItemRegistry.type_object + "176", // Egg
        ItemRegistry.type_object + "180", // Brown egg
        ItemRegistry.type_object + "182", // Large brown egg
        ItemRegistry.type_object + "289", // Ostrich egg
        ItemRegistry.type_object + "430", // Truffle
        ItemRegistry.type_object + "440", // Wool
        ItemRegistry.type_object + "442", // Duck egg
        ItemRegistry.type_object + "444", // Duck feather
        ItemRegistry.type_object + "446", // Rabbit's foot
    };
    /// <summary>
    /// Returns the supply flags that were needed but absent during the pass. moreItemTrips reports
    /// that some items were left behind because of the per-trip type cap, and completedActions is
    /// the total of every counter.
    /// </summary>
    private GrowerSupplyNeed RunGrower(Farm farm, Building lodge, Chest supply, Chest harvest, IReadOnlyList<Building> greenhouses, WorkQueueKind queueKind, out bool moreItemTrips, out int completedActions)
    {
        moreItemTrips = false;
        completedActions = 0;
        // With no greenhouse the pass only writes a report and returns None, so a missing building
        // never shows up as a missing supply.
        if (greenhouses.Count == 0)
        {
            lodge.modData[FarmhandData.RoleReportKey("Grower")] = "No assigned greenhouse is available.";
            return GrowerSupplyNeed.None;
        }

        // GetOwner gives null when the farm has no usable owner id, so harvest and planting fall
        // back to the main player.
        Farmer owner = GetOwner(farm) ?? Game1.MasterPlayer;
        // Shared across every greenhouse in this call, so the type cap applies to the whole trip
        // and not to each building.
        HashSet<string> typesUsed = new(StringComparer.Ordinal);
        int harvested = 0;
        int hoed = 0;
        int fertilized = 0;
        int planted = 0;
        int treeSlotObstructions = 0;
        int saplings = 0;
        int watered = 0;
        GrowerSupplyNeed missing = GrowerSupplyNeed.None;
        foreach (Building greenhouse in greenhouses)
        {
            GameLocation? indoors = greenhouse.GetIndoors();
            // Buildings without an interior map are skipped, because the layout scan needs
            // Map.Layers.
            if (indoors?.Map is null)
            {
                continue;
            }

            GreenhouseLayout layout = GetGreenhouseLayout(indoors);
            // Target and phase are overwritten for each greenhouse, so after the loop they
            // describe the last one that has a map.
            lodge.modData[FarmhandData.RoleTargetKey("Grower")] = $"{greenhouse.tileX.Value},{greenhouse.tileY.Value}";
            lodge.modData[FarmhandData.RolePhaseKey("Grower")] = "InsideGreenhouse";
            if (queueKind == WorkQueueKind.GreenhouseGather)
            {
                // The pairs are copied with ToArray before the loop because harvesting can destroy
                // crops and change the collection being read.
                foreach ((Vector2 tile, TerrainFeature terrainFeature) in indoors.terrainFeatures.Pairs.ToArray())
                {
                    if (terrainFeature is FruitTree fruitTree)
                    {
                        foreach (Item fruit in fruitTree.fruit.ToArray())
                        {
                            // A single-item copy with its stack set to the fruit's stack is what
                            // goes into HARVEST. The fruit entry is removed only after addItem
                            // accepts the whole copy.
                            Item collectedFruit = fruit.getOne();
                            collectedFruit.Stack = fruit.Stack;
                            // Refused types stay on the tree. The flag tells the caller that
                            // another trip is needed for them.
                            if (!WorkforceLogic.CanAddItemType(typesUsed, collectedFruit.QualifiedItemId, config.MaximumUniqueItemTypesPerTrip))
                            {
                                moreItemTrips = true;
                            }
                            else if (CropWorkEngine.CanAccept(harvest, collectedFruit) && harvest.addItem(collectedFruit) is null)
                            {
                                typesUsed.Add(collectedFruit.QualifiedItemId);
                                fruitTree.fruit.Remove(fruit);
                                harvested += collectedFruit.Stack;
                            }
                        }

                        continue;
                    }

                    if (terrainFeature is not HoeDirt cropDirt)
                    {
                        continue;
                    }

                    Crop? crop = cropDirt.crop;
                    if (crop is null || !CropWorkEngine.IsHarvestable(crop))
                    {
                        continue;
                    }

                    // The harvest item is created before the cap and capacity checks. If either
                    // check fails, the crop is left on its tile.
                    Item? collectedCrop = CropWorkEngine.CreateHarvest(crop, cropDirt, tile, owner);
                    if (collectedCrop is not null && !WorkforceLogic.CanAddItemType(typesUsed, collectedCrop.QualifiedItemId, config.MaximumUniqueItemTypesPerTrip))
                    {
                        moreItemTrips = true;
                    }
                    else if (collectedCrop is not null && CropWorkEngine.CanAccept(harvest, collectedCrop) && harvest.addItem(collectedCrop) is null)
                    {
                        typesUsed.Add(collectedCrop.QualifiedItemId);
                        harvested += collectedCrop.Stack;
                        // Regrowing crops stay planted, marked fully grown, with the phase day set
                        // to the crop data's RegrowDays (0 when there is no data). Other crops are
                        // destroyed after harvest.
                        if (crop.RegrowsAfterHarvest())
                        {
                            crop.fullyGrown.Value = true;
                            crop.dayOfCurrentPhase.Value = crop.GetData()?.RegrowDays ?? 0;
                        }
                        else
                        {
                            cropDirt.destroyCrop(false);
                        }
                    }
                }

                // Handle finished machines in the same queue as mature soil crops.
                foreach ((Vector2 tile, StardewValley.Object machine) in indoors.Objects.Pairs.ToArray())
                {
                    // Only machines whose held object is ready output are counted. The type check
                    // uses the output id captured before collection.
                    if (!IsReadyGardenerOutput(machine) || machine.heldObject.Value is not Item readyOutput)
                    {
                        continue;
                    }

                    string outputType = readyOutput.QualifiedItemId;
                    if (!WorkforceLogic.CanAddItemType(typesUsed, outputType, config.MaximumUniqueItemTypesPerTrip))
                    {
                        moreItemTrips = true;
                    }
                    else if (TryCollectReadyMachineOutput(machine, indoors, harvest, out int collected))
                    {
                        typesUsed.Add(outputType);
                        harvested += collected;
                    }
                }
            }
            else
            {
                // Crop tiles receive up to four steps in order: hoe, fertilize, plant, water. Each
                // missing supply is recorded in the flags instead of stopping the pass.
                foreach (GreenhousePoint point in layout.CropTiles)
                {
                    int x = point.X;
                    int y = point.Y;
                    Vector2 position = new(x, y);
                    if (indoors.Objects.ContainsKey(position))
                    {
                        // Tiles holding placed objects are left alone.
                        continue;
                    }

                    HoeDirt dirt;
                    // Bare tiles are tilled only when SUPPLIES contains a hoe. The hoe is checked
                    // for but not used up.
                    if (!indoors.terrainFeatures.TryGetValue(position, out TerrainFeature? terrainFeature))
                    {
                        if (supply.Items.OfType<Hoe>().Any())
                        {
                            dirt = new(HoeDirt.dry, indoors);
                            indoors.terrainFeatures.Add(position, dirt);
                            hoed++;
                        }
                        else
                        {
                            missing |= GrowerSupplyNeed.Hoe;
                            continue;
                        }
                    }
                    else if (terrainFeature is HoeDirt existingDirt)
                    {
                        dirt = existingDirt;
                    }
                    else
                    {
                        // Tiles holding some other terrain feature, such as grass or a tree, are
                        // never replaced.
                        continue;
                    }

                    // A dead crop is cleared first, so the same tile can be replanted in this
                    // pass.
                    if (dirt.crop?.dead.Value == true)
                    {
                        dirt.destroyCrop(false);
                    }

                    if (dirt.crop is null)
                    {
                        // The first fertilizer stack is looked up for every empty tile, but it is
                        // applied only when the soil has no fertilizer yet. One unit is used per
                        // tile.
                        Item? fertilizer = supply.Items.FirstOrDefault(item => item is not null && CropWorkEngine.IsSoilFertilizer(item) && item.Stack > 0);
                        if (string.IsNullOrEmpty(dirt.fertilizer.Value) && fertilizer is not null)
                        {
                            dirt.fertilizer.Value = fertilizer.QualifiedItemId;
                            ConsumeOne(supply, fertilizer);
                            fertilized++;
                        }

                        // When planting fails with a seed in hand, nothing is flagged. Only the
                        // lack of any plantable seed sets CropSeeds.
                        Item? seed = CropWorkEngine.FindPlantableSeed(supply, indoors, new Point(x, y));
                        if (seed is not null && dirt.plant(seed.ItemId, owner, false))
                        {
                            ConsumeOne(supply, seed);
                            planted++;
                        }
                        else if (seed is null)
                        {
                            missing |= GrowerSupplyNeed.CropSeeds;
                        }
                    }

                    if (dirt.crop is not null && dirt.state.Value == HoeDirt.dry)
                    {
                        WateringCan? wateringCan = supply.Items.OfType<WateringCan>().FirstOrDefault();
                        if (wateringCan is not null)
                        {
                            // WateringCanLogic.UseOne computes the can's new water level from its
                            // current level and maximum. The continue skips the missing-can check
                            // below, because the tile is now watered.
                            WaterUseResult wateringResult = WateringCanLogic.UseOne(wateringCan.WaterLeft, wateringCan.waterCanMax);
                            wateringCan.WaterLeft = wateringResult.WaterLeft;
                            dirt.state.Value = HoeDirt.watered;
                            watered++;
                            continue;
                        }
                    }

                    // Reached only when the crop is still dry, which means SUPPLIES had no
                    // watering can.
                    if (dirt.crop is not null && dirt.state.Value == HoeDirt.dry)
                    {
                        missing |= GrowerSupplyNeed.WateringCan;
                    }
                }

                // Tree slots are the wall tiles that GreenhouseLayoutLogic.Classify separated from
                // the crop tiles. A slot is filled only when it is free of both objects and
                // terrain features.
                foreach (GreenhousePoint point in layout.TreeSlots)
                {
                    Vector2 position = new(point.X, point.Y);
                    if (indoors.Objects.ContainsKey(position) || indoors.terrainFeatures.ContainsKey(position))
                    {
                        continue;
                    }

                    // Slots where the game's own growth check fails are counted for the report
                    // rather than flagged as a missing supply.
                    if (FruitTree.IsGrowthBlocked(position, indoors))
                    {
                        treeSlotObstructions++;
                        continue;
                    }

                    Item? sapling = supply.Items.FirstOrDefault(IsFruitTreeSapling);
                    if (sapling is null)
                    {
                        missing |= GrowerSupplyNeed.FruitTreeSaplings;
                        continue;
                    }

                    // New saplings start at growth stage 0 and are marked as greenhouse tile
                    // trees. One sapling item is used for each slot.
                    FruitTree tree = new(sapling.ItemId, 0)
                    {
                        GreenHouseTileTree = true
                    };
                    indoors.terrainFeatures.Add(position, tree);
                    ConsumeOne(supply, sapling);
                    saplings++;
                }
            }
        }

        // The obstruction note is added only when at least one slot was blocked.
        string treeDetail = treeSlotObstructions == 0
            ? string.Empty
            : $" {treeSlotObstructions} wall tree slot(s) were obstructed.";
        lodge.modData[FarmhandData.RoleReportKey("Grower")] = $"Managed {greenhouses.Count} greenhouse(s): {harvested} gathered, {hoed} hoed, {fertilized} fertilized, {planted} seeds planted, {saplings} wall saplings planted, {watered} watered.{treeDetail}";
        // The counters add up units and tiles of different kinds. For example, 12 gathered items
        // plus 2 hoed, 2 planted and 4 watered gives 20 actions.
        completedActions = harvested + hoed + fertilized + planted + saplings + watered;
        return missing;
    }

    /// <summary>
    /// Saplings also carry the seeds category, so they are excluded here to keep crop seeds and
    /// fruit-tree saplings as separate supply needs.
    /// </summary>
    internal static bool IsCropSeed(Item? item)
    {
        // Empty stacks and null slots never count as a seed.
        return item is not null && item.Stack > 0 && item.Category == StardewValley.Object.SeedsCategory && !IsFruitTreeSapling(item);
    }

    internal static bool IsFruitTreeSapling(Item? item)
    {
        // An item counts as a sapling when its id has fruit-tree data and its stack is not empty.
        return item is not null && item.Stack > 0 && FruitTree.TryGetData(item.ItemId, out _);
    }

    /// <summary>
    /// Builds a flag for each grower supply currently in SUPPLIES, using the same tests RunGrower
    /// relies on. There is no flag for fertilizer.
    /// </summary>
    private static GrowerSupplyNeed GetAvailableGrowerSupplies(Chest supply)
    {
        GrowerSupplyNeed available = GrowerSupplyNeed.None;
        if (supply.Items.OfType<Hoe>().Any())
        {
            available |= GrowerSupplyNeed.Hoe;
        }

        if (supply.Items.Any(IsCropSeed))
        {
            available |= GrowerSupplyNeed.CropSeeds;
        }

        if (supply.Items.OfType<WateringCan>().Any())
        {
            available |= GrowerSupplyNeed.WateringCan;
        }

        if (supply.Items.Any(IsFruitTreeSapling))
        {
            available |= GrowerSupplyNeed.FruitTreeSaplings;
        }

        return available;
    }

    /// <summary>
    /// Returns the missing supplies as a comma-separated list in a fixed order, or an empty string
    /// for None. For example, Hoe with WateringCan gives "a hoe, a watering can".
    /// </summary>
    private static string DescribeMissingSupplies(GrowerSupplyNeed missing)
    {
        List<string> labels = new();
        if (missing.HasFlag(GrowerSupplyNeed.Hoe))
        {
            labels.Add("a hoe");
        }

        if (missing.HasFlag(GrowerSupplyNeed.CropSeeds))
        {
            labels.Add("crop seeds");
        }

        if (missing.HasFlag(GrowerSupplyNeed.WateringCan))
        {
            labels.Add("a watering can");
        }

        if (missing.HasFlag(GrowerSupplyNeed.FruitTreeSaplings))
        {
            labels.Add("fruit-tree saplings");
        }

        return string.Join(", ", labels);
    }

    /// <summary>
    /// The grid size comes from the first map layer. Tiles are scanned row by row, and those with a
    /// Diggable property on the Back layer become candidates. Classify then splits them into crop
    /// tiles and wall tree slots.
    /// </summary>
    internal static GreenhouseLayout GetGreenhouseLayout(GameLocation greenhouse)
    {
        int width = greenhouse.Map.Layers[0].LayerWidth;
        int height = greenhouse.Map.Layers[0].LayerHeight;
        List<GreenhousePoint> diggable = [];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                if (greenhouse.doesTileHaveProperty(x, y, "Diggable", "Back") is not null)
                {
                    diggable.Add(new(x, y));
                }
            }
        }

        return GreenhouseLayoutLogic.Classify(diggable);
    }

    /// <summary>
    /// Matches the fixed id set first, then the egg and animal-product context tags.
    /// </summary>
    internal static bool IsAnimalDrop(StardewValley.Object obj)
    {
        return AnimalDropIds.Contains(obj.QualifiedItemId)
            || obj.HasContextTag("egg_item")
            || obj.HasContextTag("animal_product_item");
    }

    /// <summary>
    /// The random source is seeded from the tile position and the save day, so the same tile on the
    /// same day always gives the same quality and stack.
    /// </summary>
    private static Item CreateForageHarvest(Farmer owner, GameLocation location, Vector2 tile, StardewValley.Object forage, out int harvestCount)
    {
        // Vanilla seeds these from actual tile coordinates and the save day.
        System.Random random = Utility.CreateDaySaveRandom(tile.X, tile.Y * 777f);
        Item harvest = forage.getOne();
        // Quality receives the NextDouble method itself, so it can draw as many values as it
        // needs. The stack receives one value drawn afterwards.
        harvest.Quality = ForageHarvestLogic.GetQuality(owner.professions.Contains(Farmer.botanist), owner.ForagingLevel, random.NextDouble);
        harvest.Stack = ForageHarvestLogic.GetCollectedStack(forage.Stack, owner.professions.Contains(Farmer.gatherer), location.isFarmBuildingInterior(), forage.questItem.Value, random.NextDouble());
        // This is the number of base stacks collected. For a stack of 1 collected as 2 the count
        // is 2. Math.Max keeps a zero stack from dividing by zero.
        harvestCount = harvest.Stack / Math.Max(1, forage.Stack);
        return harvest;
    }

    private static void RecordForageHarvest(Farmer owner, GameLocation location, StardewValley.Object forage, int harvestCount)
    {
        // The foraged-items stat always rises by one. Inside farm buildings the only other reward
        // is 5 farming experience, and the per-drop location hook is skipped.
        owner.stats.ItemsForaged++;
        if (location.isFarmBuildingInterior())
        {
            owner.gainExperience(Farmer.farmingSkill, 5);
            return;
        }

        for (int dropNumber = 0; dropNumber < harvestCount; dropNumber++)
        {
            // Preserve vanilla multi-drop per-tile side effects and progress.
            location.OnHarvestedForage(owner, forage);
        }
    }

    /// <summary>
    /// Fails without touching the chest while another user holds it. Success means addItem left
    /// nothing over.
    /// </summary>
    private static bool TryAddToHarvest(Chest harvest, Item item)
    {
        return !FarmhandChestAccess.IsBusy(harvest) && CropWorkEngine.CanAccept(harvest, item) && harvest.addItem(item) is null;
    }

    /// <summary>
    /// Silo hay is used first. Otherwise one weed is taken from the first pasture grass found on
    /// the farm, and the grass is removed when its count reaches zero. Returns false only when
    /// neither source exists.
    /// </summary>
    private static bool TryConsumeHay(Farm farm)
    {
        if (GameLocation.GetHayFromAnySilo(farm) is not null)
        {
            return true;
        }

        KeyValuePair<Vector2, TerrainFeature>? pair = farm.terrainFeatures.Pairs
            .FirstOrDefault(entry => entry.Value is Grass { numberOfWeeds.Value: > 0 });
        if (pair?.Value is not Grass grass)
        {
            return false;
        }

        grass.numberOfWeeds.Value--;
        if (grass.numberOfWeeds.Value <= 0)
        {
            farm.terrainFeatures.Remove(pair.Value.Key);
        }

        return true;
    }

    /// <summary>
    /// Removes one unit from the given item object, drops the item from the chest when its stack
    /// reaches zero, then clears null slots.
    /// </summary>
    private static void ConsumeOne(Chest chest, Item item)
    {
        item.Stack--;
        if (item.Stack <= 0)
        {
            chest.Items.Remove(item);
        }

        chest.clearNulls();
    }

    /// <summary>
    /// Returns null when the farm's owner key is missing, is not a number, or matches no current
    /// farmer. Callers then use the main player.
    /// </summary>
    private static Farmer? GetOwner(Farm farm)
    {
        if (!long.TryParse(farm.modData.GetValueOrDefault("dortatro.QuantumFarm/OwnerId"), out long ownerId))
        {
            return null;
        }

        return Game1.getAllFarmers().FirstOrDefault(farmer => farmer.UniqueMultiplayerID == ownerId);
    }

    private readonly partial record struct RancherTask(GameLocation Location, Vector2 Tile, Vector2 RouteTile, RancherTaskKind Kind, FarmAnimal? Animal, Building? Building, string? ItemId);
}
