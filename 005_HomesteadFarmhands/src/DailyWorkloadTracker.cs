/*
 * Tallies and lists the day's farmhand work for each lodge that GetWorkerHouses returns. On the
 * main player, Update rescans each lodge once every 60 eligible calls. Scan turns the drop in
 * per-category counts since the last scan into completed work, and keeps Previous, Completed and
 * Total in the lodge's modData between scans. StartDay must run first each day to clear those
 * keys. ListAllWork builds a detailed item list for the same scope: the lodge's homestead, its
 * owner's assigned Main Farm plot, and the owner's crab pots. PrepareQueue then sorts that list
 * into a prioritized queue with trip numbers and readiness checks against the lodge's Supply chest
 * and walkable area.
 */
namespace HomesteadFarmhands;

using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.GameData.FarmAnimals;
using StardewValley.Locations;
using StardewValley.Objects;
using StardewValley.TerrainFeatures;
using StardewValley.Tools;

/// <summary>
/// The only state held here is the scan countdown; daily progress lives in each lodge building's
/// modData under Prefix, so any other code reading those keys sees the same values.
/// </summary>
internal sealed class DailyWorkloadTracker
{
    /// <summary>
    /// Root of every per-category key; a full key is Prefix + category + "/" + field, for example
    /// Prefix + "Crops/Completed".
    /// </summary>
    private const string Prefix = "garnovex.HomesteadFarmhands/Workload/";
    /// <summary>
    /// Category names used as dictionary keys in Scan and CountFarm. Each category that CountFarm
    /// increments must appear here, because incrementing a missing key in the counts dictionary
    /// throws. This order is also the order of the summary text.
    /// </summary>
    private static readonly string[] Categories = ["Crops", "Greenhouses", "Animal care", "Passive machines", "Trees and tappers", "Aquariums", "Crab pots", "Forage and grounds", "Repairs"];
    private readonly BuildingManager buildings;
    private readonly WorkforceCoordinator workforce;
    private readonly AquariumManager aquariums;
    /// <summary>
    /// Eligible Update calls left before the next scan; zero or below means the next eligible call
    /// scans.
    /// </summary>
    private int ticksUntilScan;

    public DailyWorkloadTracker(BuildingManager buildings, WorkforceCoordinator workforce, AquariumManager aquariums)
    {
        this.buildings = buildings;
        this.workforce = workforce;
        this.aquariums = aquariums;
    }

    /// <summary>
    /// Clears each lodge's stored counters and summary so the first scan of the day starts from
    /// zero. With no Previous value, work that is already pending is not mistaken for completed
    /// work. Setting the countdown to 0 makes the next eligible Update scan at once.
    /// </summary>
    public void StartDay()
    {
        this.ticksUntilScan = 0;
        foreach ((Farm _, Building lodge) in this.buildings.GetWorkerHouses())
        {
            foreach (string category in Categories)
            {
                lodge.modData.Remove(Prefix + category + "/Previous");
                lodge.modData.Remove(Prefix + category + "/Total");
                lodge.modData.Remove(Prefix + category + "/Completed");
            }
            lodge.modData.Remove("garnovex.HomesteadFarmhands/DailyTaskSummary");
        }
    }

    public void Update()
    {
        // The countdown is only decremented when the main player is in a loaded world, because ||
        // stops at the first true test; other players never scan or write the counters.
        if (!Context.IsMainPlayer || !Context.IsWorldReady || --this.ticksUntilScan > 0)
        {
            return;
        }

        // Daily tasks need periodic reconciliation, but often enough to reward visible work.
        this.ticksUntilScan = 60;
        // Each lodge is scanned against its own homestead, so counters never mix between lodges.
        foreach ((Farm homestead, Building lodge) in this.buildings.GetWorkerHouses())
        {
            this.Scan(homestead, lodge);
        }
    }

    /// <summary>
    /// Builds the ordered work queue across all lodges without touching the daily counters, so
    /// calling it does not change what Scan records. Before a world is loaded it returns an empty
    /// list.
    /// </summary>
    public IReadOnlyList<WorkDebugItem> ListAllWork()
    {
        if (!Context.IsWorldReady)
        {
            return Array.Empty<WorkDebugItem>();
        }

        List<WorkDebugItem> items = [];
        // Per-lodge lookups keyed by the building key. They are filled during the loop and read
        // afterwards by PrepareQueue, which needs each item's lodge supplies and reachability
        // context.
        Dictionary<string, Chest> lodgeSupplies = new(StringComparer.Ordinal);
        Dictionary<string, WorkQueueContext> queueContexts = new(StringComparer.Ordinal);
        foreach ((Farm homestead, Building lodge) in this.buildings.GetWorkerHouses())
        {
            string lodgeKey = FarmhandData.GetBuildingKey(lodge);
            lodgeSupplies[lodgeKey] = this.buildings.GetRoleChest(lodge, "Supply");
            // The homestead's scope predicate accepts every tile; only the Main Farm listing below
            // is narrowed to a plot.
            ListFarm(homestead, _ => true, lodgeKey, items);

            foreach (Vector2 grassTile in SupportWorkEngine.GetSiloGrassTargets(homestead))
            {
                // Each silo grass target becomes one item; GetQueueReadiness later requires a
                // scythe in the lodge's Supply chest for this action.
                Add(items, lodgeKey, "Animal care", "Cut excess grass for silo", homestead, grassTile, "(O)178");
            }
            foreach (AquariumManager.AquariumWorkItem item in this.aquariums.ListWork(homestead))
            {
                // An aquarium item is either output to collect or a request to fill; for requests,
                // GetQueueReadiness matches ItemId exactly against the Supply contents.
                Add(items, lodgeKey, "Aquariums", item.IsOutput ? "Collect aquarium output" : "Fulfill aquarium request", item.Location, item.Tile, item.ItemId);
            }

            // Crab pots are management objects, not farming output, so the ordinary
            // object output path deliberately filters them out. Their worker assignment
            // still needs a precise per-house queue entry.
            Farmer? owner = GetOwner(homestead);
            // Stays null unless the owner has a valid plot, which tells WorkQueueContext not to
            // build a Main Farm reachable area.
            int? mainFarmTop = null;
            // A missing owner, an unparsable value or a plot number outside 1 to 12 skips Main
            // Farm work entirely.
            if (owner is not null
                && int.TryParse(owner.modData.GetValueOrDefault("dortatro.QuantumFarm/MainFarmPlotAssignment"), out int mainFarmPlot)
                && mainFarmPlot is >= 1 and <= 12)
            {
                // Plots are stacked vertically: plot n starts n-1 plot heights from the top, so
                // plot 1 starts at row 0 and plot 3 starts two plot heights down. Columns 5
                // through 38 bound every plot horizontally.
                int plotTop = (mainFarmPlot - 1) * GardenerScopeLogic.MainFarmPlotHeight;
                mainFarmTop = plotTop;
                ListFarm(Game1.getFarm(), tile => tile.X is >= 5 and < 39
                    && tile.Y >= plotTop && tile.Y < plotTop + GardenerScopeLogic.MainFarmPlotHeight, lodgeKey, items);
            }

            // Main Farm may not have lodge modData, but its pots are still the saved
            // Valley Crabber's own pots. Use the same ownership predicate as the worker
            // behavior so hostile/other-owner pots cannot appear in this morning queue.
            if (owner is not null)
            {
                // Each location in Game1.locations is searched, not only farms, so owned pots are
                // found wherever they were placed.
                foreach (GameLocation location in Game1.locations)
                {
                    foreach ((Vector2 tile, StardewValley.Object pot) in location.Objects.Pairs)
                    {
                        // Only one action is queued per pot: a pot holding a catch is listed for
                        // harvest even if it also lacks bait, matching the single count Scan gives
                        // each pot.
                        if (pot is CrabPot crabPot && CrabberLogic.IsOwnedValleyPot(location.GetLocationContextId(), crabPot.owner.Value, owner.UniqueMultiplayerID))
                        {
                            if (crabPot.heldObject.Value is not null)
                            {
                                Add(items, lodgeKey, "Crab pots", "Harvest crab pot", location, tile, crabPot.heldObject.Value.QualifiedItemId);
                            }
                            else if (crabPot.bait.Value is null)
                            {
                                Add(items, lodgeKey, "Crab pots", "Replenish bait", location, tile, null);
                            }
                        }
                    }
                }
            }
            // Built after this lodge's items, so reachable areas are computed once per lodge
            // rather than once per item.
            queueContexts[lodgeKey] = new WorkQueueContext(homestead, lodge, mainFarmTop);
        }
        // Sorting and trip numbering run once over the items of all lodges together.
        PrepareQueue(items, lodgeSupplies, queueContexts);

        return items;
    }

    /// <summary>
    /// Recounts pending work per category and converts decreases since the last scan into completed
    /// work. Worked example for one category: Previous 5, Completed 0, Total 5 and now 3 pending
    /// gives Completed 2 and Total max(5, 2+3) = 5. If the count then rises to 7, Completed stays 2
    /// and Total becomes max(5, 2+7) = 9.
    /// </summary>
    private void Scan(Farm homestead, Building lodge)
    {
        // Every category starts at zero, so categories with no work still write Previous 0.
        Dictionary<string, int> counts = Categories.ToDictionary(category => category, _ => 0, StringComparer.Ordinal);
        CountFarm(homestead, _ => true, counts);
        counts["Animal care"] += SupportWorkEngine.GetSiloGrassTargets(homestead).Count;
        counts["Aquariums"] += this.aquariums.ListWork(homestead).Count();
        Farmer? owner = GetOwner(homestead);
        // Same plot rules as ListAllWork: only plots 1 to 12 of an owner recorded in the
        // homestead's modData add Main Farm work.
        if (owner is not null && int.TryParse(owner.modData.GetValueOrDefault("dortatro.QuantumFarm/MainFarmPlotAssignment"), out int mainFarmPlot) && mainFarmPlot is >= 1 and <= 12)
        {
            int plotTop = (mainFarmPlot - 1) * GardenerScopeLogic.MainFarmPlotHeight;
            CountFarm(Game1.getFarm(), tile => tile.X is >= 5 and < 39 && tile.Y >= plotTop && tile.Y < plotTop + GardenerScopeLogic.MainFarmPlotHeight, counts);
        }
        if (owner is not null)
        {
            foreach (GameLocation location in Game1.locations)
            {
                foreach (StardewValley.Object pot in location.Objects.Values)
                {
                    // A pot counts once if it holds a catch or has no bait, the same conditions
                    // ListAllWork uses to list it.
                    if (pot is CrabPot crabPot && CrabberLogic.IsOwnedValleyPot(location.GetLocationContextId(), crabPot.owner.Value, owner.UniqueMultiplayerID)
                        && (crabPot.heldObject.Value is not null || crabPot.bait.Value is null))
                    {
                        counts["Crab pots"]++;
                    }
                }
            }
        }

        int completed = 0;
        int total = 0;
        List<string> actionable = [];
        foreach (string category in Categories)
        {
            // Missing or invalid stored values read as 0, so the first scan of a day records no
            // completions.
            int previous = Read(lodge, category, "Previous");
            int done = Read(lodge, category, "Completed");

            // A drop is usually a completed action; a counter can already be ready
            // before the first scan after a save/update, so ignore initial absence.
            done += Math.Max(0, previous - counts[category]);
            // Total never shrinks during the day. It keeps the higher of the stored total and
            // completed plus still pending, so new work raises it while finished work does not
            // lower it.
            int categoryTotal = Math.Max(Read(lodge, category, "Total"), done + counts[category]);
            // Previous is written only after the drop has been taken, because the next scan
            // compares against it.
            Write(lodge, category, "Previous", counts[category]);
            Write(lodge, category, "Completed", done);
            Write(lodge, category, "Total", categoryTotal);
            completed += done;
            total += categoryTotal;
            // Categories with no work so far today are left out of the summary text.
            if (categoryTotal > 0)
            {
                actionable.Add($"{category} {done}/{categoryTotal}");
            }
        }

        // Paid minutes are summed over every worker slot of the lodge and shown in hours with one
        // decimal; for example, 150 minutes displays as 2.5.
        int totalPayMinutes = FarmhandData.WorkerSlots.Sum(slot => this.workforce.GetWorkMinutes(lodge, slot));
        string moves = actionable.Count == 0 ? "no actionable work discovered" : string.Join(", ", actionable);
        // Each scan overwrites the previous summary; StartDay removes it.
        lodge.modData["garnovex.HomesteadFarmhands/DailyTaskSummary"] = $"Daily tasks: {completed}/{total} completed in {totalPayMinutes / 60.0:0.0} worker-hours — {moves}.";
    }

    /// <summary>
    /// Counts pending tasks on one farm, limited to tiles the scope predicate accepts. Buildings
    /// are scoped by their human door tile and indoor animals by their building's door, so a plot
    /// filter includes a building's whole interior when its door lies in the plot.
    /// </summary>
    private static void CountFarm(Farm farm, Func<Vector2, bool> inScope, IDictionary<string, int> counts)
    {
        foreach ((Vector2 tile, TerrainFeature feature) in farm.terrainFeatures.Pairs)
        {
            if (!inScope(tile))
            {
                continue;
            }

            if (feature is HoeDirt { crop: { } crop } soil)
            {
                // A crop counts once, either when ready to harvest or when alive on dry soil that
                // needs water; dead crops and watered soil do not count.
                if (CropWorkEngine.IsHarvestable(crop) || !(crop.dead.Value || soil.state.Value != HoeDirt.dry))
                {
                    counts["Crops"]++;
                }
            }
            else if (feature is Tree { hasMoss.Value: true })
            {
                counts["Trees and tappers"]++;
            }
        }

        foreach ((Vector2 tile, StardewValley.Object obj) in farm.objects.Pairs)
        {
            if (!inScope(tile))
            {
                continue;
            }

            // The first matching branch wins, so a fence at 1 health or less is counted as a
            // repair even if a later test would also match.
            if (obj is Fence fence && fence.health.Value <= 1)
            {
                counts["Repairs"]++;
            }
            else if (obj.IsSpawnedObject && obj.isForage())
            {
                counts["Forage and grounds"]++;
            }
            else if (obj.heldObject.Value is not null && obj.readyForHarvest.Value && obj is not CrabPot)
            {
                // Ready tappers go to Trees and tappers and other ready machines to Passive
                // machines; crab pots are excluded here because they are counted with the
                // ownership check instead.
                counts[obj.IsTapper() ? "Trees and tappers" : "Passive machines"]++;
            }
        }

        foreach (Building building in farm.buildings)
        {
            Point doorPoint = building.getPointForHumanDoor();
            if (!inScope(doorPoint.ToVector2()))
            {
                continue;
            }

            // Farmhouse interiors and any interior whose name contains Cellar, ignoring case, are
            // skipped; other interiors are searched.
            if (building.GetIndoors() is GameLocation { } indoors
                and not FarmHouse
                && !indoors.NameOrUniqueName.Contains("Cellar", StringComparison.OrdinalIgnoreCase))
            {
                // A building is a greenhouse if it is a GreenhouseBuilding or its building type
                // name contains Greenhouse, ignoring case.
                bool isGreenhouse = building is GreenhouseBuilding || (building.buildingType.Value?.Contains("Greenhouse", StringComparison.OrdinalIgnoreCase) ?? false);
                if (isGreenhouse)
                {
                    counts["Greenhouses"] += GetGreenhouseWork(indoors).Count;
                }

                // Inside buildings, every ready machine counts under Passive machines, including
                // machines inside greenhouses.
                foreach (StardewValley.Object readyObject in indoors.Objects.Values)
                {
                    if (readyObject.heldObject.Value is not null
                        && readyObject.readyForHarvest.Value
                        && readyObject is not CrabPot)
                    {
                        counts["Passive machines"]++;
                    }
                }
            }
        }

        // Distinct keeps any animal that appears more than once in the returned collection from
        // being counted twice.
        foreach (FarmAnimal animal in farm.getAllFarmAnimals().Distinct())
        {
            if (!inScope(GetAnimalScopeTile(farm, animal)))
            {
                continue;
            }

            // An animal can add up to two tasks: one if it has not been petted and one if it is an
            // adult holding produce harvested with a tool.
            if (!animal.wasPet.Value)
            {
                counts["Animal care"]++;
            }

            if (animal.currentProduce.Value is not null
                && animal.isAdult()
                && animal.GetAnimalData()?.HarvestType == FarmAnimalHarvestType.HarvestWithTool)
            {
                counts["Animal care"]++;
            }
        }
    }

    /// <summary>
    /// Lists individual work items for one farm under the same scope rules, recording category,
    /// action, location, tile and an optional item id for each. Within each loop, the order of the
    /// branches decides the single action a tile or object gets.
    /// </summary>
    private static void ListFarm(Farm farm, Func<Vector2, bool> inScope, string lodgeKey, ICollection<WorkDebugItem> items)
    {
        foreach ((Vector2 tile, TerrainFeature feature) in farm.terrainFeatures.Pairs)
        {
            if (!inScope(tile))
            {
                continue;
            }

            // Harvesting takes priority over watering; harvest entries carry a qualified item id.
            if (feature is HoeDirt { crop: { } crop } soil)
            {
                if (CropWorkEngine.IsHarvestable(crop))
                {
                    Add(items, lodgeKey, "Crops", "Harvest crop", farm, tile, Qualify(crop.GetData()?.HarvestItemId));
                }
                else if (!(crop.dead.Value || soil.state.Value != HoeDirt.dry))
                {
                    Add(items, lodgeKey, "Crops", "Water crop", farm, tile, crop.GetData()?.HarvestItemId);
                }
            }
            else if (feature is Tree { hasMoss.Value: true })
            {
                Add(items, lodgeKey, "Trees and tappers", "Gather moss", farm, tile, "(O)Moss");
            }
            else if (feature is FruitTree { fruit.Count: > 0 } fruitTree)
            {
                Add(items, lodgeKey, "Trees and tappers", "Gather fruit", farm, tile, fruitTree.fruit.FirstOrDefault()?.QualifiedItemId);
            }
            else if (feature is Tree wildTree
                && GardenerTreeLogic.ShouldRemove(wildTree.growthStage.Value, Tree.treeStage, GardenerTreeLogic.IsPlayerProtected(wildTree.modData.GetValueOrDefault("garnovex.HomesteadFarmhands/ManualSapling"))))
            {
                // Reached only for trees without moss, since mossy trees match the earlier branch.
                // ShouldRemove decides from the growth stage, the mature tree stage and whether
                // the tree carries the ManualSapling mark in its modData.
                Add(items, lodgeKey, "Forage and grounds", "Clear wild seedling", farm, tile, wildTree.GetData()?.SeedItemId);
            }
        }

        foreach ((Vector2 tile, StardewValley.Object obj) in farm.objects.Pairs)
        {
            if (!inScope(tile))
            {
                continue;
            }

            // Each object matches at most one branch, in this order, so an object matching several
            // tests gets only the first action.
            if (SupportWorkEngine.IsBrokenFence(obj) && obj is Fence fence)
            {
                Add(items, lodgeKey, "Repairs", "Repair fence", farm, tile, fence.QualifiedItemId);
            }
            else if (SupportWorkEngine.IsLooseForage(obj))
            {
                Add(items, lodgeKey, "Forage and grounds", "Gather forage", farm, tile, obj.QualifiedItemId);
            }
            else if (SupportWorkEngine.IsLooseWildTreeSeed(obj))
            {
                Add(items, lodgeKey, "Forage and grounds", "Gather loose tree seed", farm, tile, obj.QualifiedItemId);
            }
            else if (SupportWorkEngine.IsGardenerDebris(obj))
            {
                Add(items, lodgeKey, "Forage and grounds", "Clear debris", farm, tile, obj.QualifiedItemId);
            }
            else if (SupportWorkEngine.IsAnimalDrop(obj) || obj.QualifiedItemId is "(O)766" or "(O)557")
            {
                // Two specific qualified item ids are gathered as animal products in addition to
                // what IsAnimalDrop accepts.
                Add(items, lodgeKey, "Animal care", "Gather animal product", farm, tile, obj.QualifiedItemId);
            }
            else if (SupportWorkEngine.IsReadyGardenerOutput(obj))
            {
                // Tappers are split off as in CountFarm; the item id is the held output, not the
                // machine.
                Add(items, lodgeKey, obj.IsTapper() ? "Trees and tappers" : "Passive machines", "Collect output", farm, tile, obj.heldObject.Value.QualifiedItemId);
            }
        }

        foreach (Building building in farm.buildings)
        {
            Point doorPoint = building.getPointForHumanDoor();
            if (!inScope(doorPoint.ToVector2()))
            {
                continue;
            }

            if (building.GetIndoors() is GameLocation indoors and not FarmHouse && !indoors.NameOrUniqueName.Contains("Cellar", StringComparison.OrdinalIgnoreCase))
            {
                bool isGreenhouse = building is GreenhouseBuilding || (building.buildingType.Value?.Contains("Greenhouse", StringComparison.OrdinalIgnoreCase) ?? false);
                if (isGreenhouse)
                {
                    foreach (GreenhouseWorkItem work in GetGreenhouseWork(indoors))
                    {
                        // Bed and tree-slot work from GetGreenhouseWork uses tiles inside the
                        // greenhouse interior.
                        Add(items, lodgeKey, "Greenhouses", work.Action, indoors, work.Tile, work.ItemId);
                    }
                }

                foreach ((Vector2 tile, StardewValley.Object obj) in indoors.Objects.Pairs)
                {
                    // Inside slime hutches, loose products recognized by SlimeHutchProductPolicy
                    // are gathered too; the hutch is recognized by its type.
                    if (SupportWorkEngine.IsAnimalDrop(obj) || (indoors is SlimeHutch && SlimeHutchProductPolicy.IsLooseProduct(obj.QualifiedItemId)))
                    {
                        Add(items, lodgeKey, "Animal care", "Gather indoor animal product", indoors, tile, obj.QualifiedItemId);
                    }
                    else if (SupportWorkEngine.IsReadyGardenerOutput(obj))
                    {
                        // Ready machines inside a greenhouse are filed under Greenhouses with
                        // their own action text; elsewhere they fall under Passive machines.
                        Add(items, lodgeKey, isGreenhouse ? "Greenhouses" : "Passive machines", isGreenhouse ? "Collect greenhouse output" : "Collect output", indoors, tile, obj.heldObject.Value.QualifiedItemId);
                    }
                }

                if (indoors is SlimeHutch hutch)
                {
                    // The tile holds the trough index in TileX and 0 in TileY rather than a map
                    // position; for example, an empty third trough is listed at (2, 0).
                    for (int spot = 0; spot < hutch.waterSpots.Length; ++spot)
                    {
                        if (!hutch.waterSpots[spot])
                        {
                            Add(items, lodgeKey, "Animal care", "Fill slime trough", indoors, new Vector2(spot, 0), null);
                        }
                    }
                }
            }
        }

        foreach (FarmAnimal animal in farm.getAllFarmAnimals().Distinct())
        {
            if (!inScope(GetAnimalScopeTile(farm, animal)))
            {
                continue;
            }

            // Animals without a current location are reported on this farm.
            GameLocation animalLocation = animal.currentLocation ?? farm;
            // Pixel position divided by tile size gives a fractional tile, which Add truncates.
            Vector2 tile = animal.Position / Game1.tileSize;
            if (!animal.wasPet.Value)
            {
                Add(items, lodgeKey, "Animal care", "Pet animal", animalLocation, tile, animal.displayName);
            }

            // Any fullness below the byte maximum of 255 lists a feeding task, so a partly full
            // animal is listed too.
            if (animal.fullness.Value < byte.MaxValue)
            {
                Add(items, lodgeKey, "Animal care", "Feed animal", animalLocation, tile, animal.displayName);
            }

            if (animal.currentProduce.Value is not null
                && animal.isAdult()
                && animal.GetAnimalData()?.HarvestType == FarmAnimalHarvestType.HarvestWithTool)
            {
                Add(items, lodgeKey, "Animal care", "Gather animal produce", animalLocation, tile, Qualify(animal.currentProduce.Value));
            }
        }
    }

    /// <summary>
    /// Tile coordinates are cast to int, dropping the fraction toward zero. The location is stored
    /// by name, which WorkQueueContext later compares against farm and building interior names.
    /// </summary>
    private static void Add(ICollection<WorkDebugItem> items, string lodgeKey, string category, string action, GameLocation location, Vector2 tile, string? itemId)
    {
        items.Add(new WorkDebugItem
        {
            LodgeKey = lodgeKey,
            Category = category,
            Action = action,
            Location = location.NameOrUniqueName,
            TileX = (int)tile.X,
            TileY = (int)tile.Y,
            ItemId = itemId
        });
    }

    /// <summary>
    /// Gives the tile used for scope tests. It is the animal's own tile when the animal is on this
    /// farm or has no location, otherwise the human door tile of the building whose interior holds
    /// it. If no building matches, the raw position is used.
    /// </summary>
    private static Vector2 GetAnimalScopeTile(Farm farm, FarmAnimal animal)
    {
        GameLocation? location = animal.currentLocation;
        if (location is null || location == farm)
        {
            return animal.Position / Game1.tileSize;
        }

        Building? building = farm.buildings.FirstOrDefault(candidate => candidate.GetIndoors() == location);
        return building is null ? animal.Position / Game1.tileSize : building.getPointForHumanDoor().ToVector2();
    }

    /// <summary>
    /// Returns null for empty or whitespace ids; otherwise ItemRegistry.Create resolves the id, so
    /// an unqualified id comes back with its type prefix.
    /// </summary>
    private static string? Qualify(string? itemId)
    {
        return string.IsNullOrWhiteSpace(itemId) ? null : ItemRegistry.Create(itemId).QualifiedItemId;
    }

    /// <summary>
    /// Sets kind, priority, capability and readiness on each item, sorts the items, then numbers
    /// positions and trips. The caller's list keeps its discovery order; the sorted order is
    /// recorded only through QueuePosition on each item.
    /// </summary>
    private static void PrepareQueue(
        List<WorkDebugItem> items,
        IReadOnlyDictionary<string, Chest> lodgeSupplies,
        IReadOnlyDictionary<string, WorkQueueContext> queueContexts)
    {
        List<WorkDebugItem> ordered = items
            .Select(item =>
            {
                WorkQueueKind kind = WorkQueueLogic.Classify(item.Category, item.Action);
                item.QueueKind = kind.ToString();
                // Priority is the enum's numeric value plus one, so the first kind gets priority
                // 1.
                item.QueuePriority = (int)kind + 1;
                item.QueueCapability = WorkQueueLogic.GetCapability(item.Category, item.Action, kind);
                lodgeSupplies.TryGetValue(item.LodgeKey, out Chest? supply);
                queueContexts.TryGetValue(item.LodgeKey, out WorkQueueContext? queueContext);
                (item.QueueReady, item.QueueBlockedReason) = GetQueueReadiness(item, supply, queueContext);
                return item;
            })
            .OrderBy(item => item.QueuePriority)
            .ThenBy(item => item.QueueCapability, StringComparer.Ordinal)
            // Keep identical actions adjacent even when a lodge's loops discovered them
            // in different groups. This is what turns a long shambling line of mixed
            // terrain features into useful capability-specific trips.
            .ThenBy(item => item.ItemId ?? "", StringComparer.Ordinal)
            .ThenBy(item => item.Location, StringComparer.Ordinal)
            .ThenBy(item => item.TileY)
            .ThenBy(item => item.TileX)
            .ToList();

        // QueueTrip is an estimated morning route estimate, not a blackout timer.
        Dictionary<string, (int Trip, WorkQueueKind Kind, HashSet<string> Species)> tripState = new(StringComparer.Ordinal);
        for (int i = 0; i < ordered.Count; i++)
        {
            WorkDebugItem item = ordered[i];
            item.QueuePosition = i + 1;
            WorkQueueKind kind = Enum.Parse<WorkQueueKind>(item.QueueKind);
            // A capability seen for the first time starts from the default tuple with trip 0, so
            // it becomes trip 1; a change of kind within the same capability opens a new trip.
            // Trip counters are keyed only by capability, so lodges sharing a capability share one
            // counter.
            if (!tripState.TryGetValue(item.QueueCapability, out (int Trip, WorkQueueKind Kind, HashSet<string> Species) state) || state.Kind != kind)
            {
                state = (state.Trip + 1, kind, new HashSet<string>(StringComparer.Ordinal));
            }

            // Sorting has already merged identical actions. Gathering still gets a
            // conservative two-species cap per trip.
            if (WorkQueueLogic.IsGathering(kind) && !string.IsNullOrWhiteSpace(item.ItemId) && !state.Species.Contains(item.ItemId) && state.Species.Count >= 2)
            {
                // Worked example for a gathering run with ids A, A, B, C in sorted order: A and B
                // fill the two-species set, the second A is already present, and C finds the set
                // full, so C opens the next trip with a fresh set. Items without an id never force
                // a new trip.
                state = (state.Trip + 1, kind, new HashSet<string>(StringComparer.Ordinal));
            }

            if (!string.IsNullOrWhiteSpace(item.ItemId))
            {
                state.Species.Add(item.ItemId);
            }

            tripState[item.QueueCapability] = state;
            // Math.Max keeps every trip number at least 1.
            item.QueueTrip = Math.Max(1, state.Trip);
        }
    }

    /// <summary>
    /// Returns whether an item can start now and, if not, the reason shown to the player. Actions
    /// that need supplies are checked first and return at once, so they skip the reachability test;
    /// a fence repair whose fence is in Supply falls through to it. Only Gardener and Rancher items
    /// with a context are tested for reachability; everything else is ready.
    /// </summary>
    private static (bool Ready, string? Reason) GetQueueReadiness(WorkDebugItem item, Chest? supply, WorkQueueContext? context)
    {
        if (item.Action is "Plant empty bed" or "Replant dead greenhouse crop")
        {
            return supply is not null && supply.Items.Any(SupportWorkEngine.IsCropSeed)
                ? (true, null)
                : (false, "waiting for crop seeds in SUPPLIES");
        }

        if (item.Action == "Plant greenhouse fruit tree")
        {
            return supply is not null && supply.Items.Any(SupportWorkEngine.IsFruitTreeSapling)
                ? (true, null)
                : (false, "waiting for fruit-tree saplings in SUPPLIES");
        }

        if (item.Action == "Water greenhouse crop")
        {
            return supply is not null && supply.Items.OfType<WateringCan>().Any()
                ? (true, null)
                : (false, "waiting for a watering can in SUPPLIES");
        }

        if (item.Action == "Replenish bait")
        {
            // Bait needs a non-empty stack that CrabberLogic accepts from its id, category, the
            // game's bait category and the bait_item context tag.
            return supply is not null && supply.Items.Any(value => value is not null && value.Stack > 0
                && CrabberLogic.IsUsableBait(value.QualifiedItemId, value.Category, StardewValley.Object.baitCategory, value.HasContextTag("bait_item")))
                ? (true, null)
                : (false, "waiting for bait in SUPPLIES");
        }

        if (item.Action == "Cut excess grass for silo")
        {
            return supply is not null && supply.Items.OfType<MeleeWeapon>().Any(tool => tool.isScythe())
                ? (true, null)
                : (false, "waiting for a scythe in SUPPLIES");
        }

        if (item.Action == "Fulfill aquarium request")
        {
            // Needs a non-empty stack whose qualified id equals the item's ItemId; when ItemId is
            // null, the message names the requested item generically.
            return supply is not null && supply.Items.Any(value => value is not null && value.Stack > 0 && value.QualifiedItemId == item.ItemId)
                ? (true, null)
                : (false, $"waiting for {item.ItemId ?? "the requested item"} in SUPPLIES");
        }

        if (item.Action == "Repair fence" && (supply is null || !supply.Items.Any(value => value is not null && value.Stack > 0 && value.QualifiedItemId == item.ItemId)))
        {
            return (false, $"waiting for {item.ItemId ?? "a replacement fence"} in SUPPLIES");
        }

        if (item.QueueCapability is "Gardener" or "Rancher" && context is not null && !context.CanReachGardenerItem(item))
        {
            return (false, "no walkable action tile from the lodge or assigned Main Farm entry");
        }

        return (true, null);
    }

    /// <summary>
    /// Proposes at most one action per greenhouse bed, planting for free tree slots, and fruit
    /// gathering for each fruit tree holding fruit. An interior with no map yields nothing.
    /// </summary>
    private static IReadOnlyList<GreenhouseWorkItem> GetGreenhouseWork(GameLocation greenhouse)
    {
        if (greenhouse.Map is null) return Array.Empty<GreenhouseWorkItem>();
        GreenhouseLayout layout = SupportWorkEngine.GetGreenhouseLayout(greenhouse);
        List<GreenhouseWorkItem> work = [];
        foreach (GreenhousePoint point in layout.CropTiles)
        {
            Vector2 tile = new(point.X, point.Y);
            // Each bed gets one action: harvest > water > replant > plant.
            if (greenhouse.objects.ContainsKey(tile)) continue;
            if (!greenhouse.terrainFeatures.TryGetValue(tile, out TerrainFeature? feature))
            {
                work.Add(new GreenhouseWorkItem("Plant empty bed", tile, null));
                continue;
            }
            // Non-soil features on a crop tile produce no work. Within soil the first match wins,
            // and a live crop on watered soil gets no action.
            if (feature is HoeDirt soil)
            {
                if (soil.crop is { } crop && CropWorkEngine.IsHarvestable(crop))
                {
                    work.Add(new GreenhouseWorkItem("Harvest greenhouse crop", tile, Qualify(crop.GetData()?.HarvestItemId)));
                }
                else if (soil.crop is { } growing && !(growing.dead.Value || soil.state.Value != HoeDirt.dry))
                {
                    work.Add(new GreenhouseWorkItem("Water greenhouse crop", tile, null));
                }
                else if (soil.crop?.dead.Value == true)
                {
                    work.Add(new GreenhouseWorkItem("Replant dead greenhouse crop", tile, null));
                }
                else if (soil.crop is null)
                {
                    work.Add(new GreenhouseWorkItem("Plant empty bed", tile, null));
                }
            }
        }
        foreach (GreenhousePoint point in layout.TreeSlots)
        {
            Vector2 tile = new(point.X, point.Y);
            // A tree slot is free only when it has no object and no terrain feature, and the game
            // reports nothing blocking fruit tree growth there.
            if (!greenhouse.objects.ContainsKey(tile)
                && !greenhouse.terrainFeatures.ContainsKey(tile)
                && !FruitTree.IsGrowthBlocked(tile, greenhouse))
            {
                work.Add(new GreenhouseWorkItem("Plant greenhouse fruit tree", tile, null));
            }
        }
        // Fruit trees are gathered wherever they stand in the interior, not only in tree slots.
        foreach ((Vector2 tile, TerrainFeature feature) in greenhouse.terrainFeatures.Pairs)
        {
            if (feature is FruitTree { fruit.Count: > 0 } fruitTree)
            {
                work.Add(new GreenhouseWorkItem("Gather greenhouse fruit", tile, fruitTree.fruit.FirstOrDefault()?.QualifiedItemId));
            }
        }
        return work;
    }

    /// <summary>
    /// Looks up the owning farmer from the farm's modData. A missing or unparsable id, or an id
    /// matching no current farmer, returns null, which turns off Main Farm and crab pot work for
    /// the lodge.
    /// </summary>
    private static Farmer? GetOwner(Farm farm)
    {
        if (!long.TryParse(farm.modData.GetValueOrDefault("dortatro.QuantumFarm/OwnerId"), out long ownerId))
        {
            return null;
        }

        return Game1.getAllFarmers().FirstOrDefault(player => player.UniqueMultiplayerID == ownerId);
    }

    /// <summary>
    /// Missing or invalid values read as 0, and negative stored values are clamped to 0.
    /// </summary>
    private static int Read(Building lodge, string category, string field)
    {
        return int.TryParse(lodge.modData.GetValueOrDefault(Prefix + category + "/" + field), out int value)
            ? Math.Max(0, value)
            : 0;
    }

    /// <summary>
    /// Negative values are stored as 0, so these counters in modData are never negative.
    /// </summary>
    private static void Write(Building lodge, string category, string field, int value)
    {
        lodge.modData[Prefix + category + "/" + field] = Math.Max(0, value).ToString();
    }

    /// <summary>
    /// Action text, interior tile and optional item id for one greenhouse task; Action must match
    /// the strings GetQueueReadiness checks for supply gating to apply.
    /// </summary>
    private readonly record struct GreenhouseWorkItem(string Action, Vector2 Tile, string? ItemId);

    /// <summary>
    /// Reachability data for one lodge, computed once at construction. It holds the lodge's front
    /// door and the area a gardener can reach from it on the homestead, plus the same for the
    /// assigned Main Farm plot when there is one.
    /// </summary>
    private sealed class WorkQueueContext
    {
        private readonly Farm homestead;
        /// <summary>
        /// Taken from Game1.getFarm when the context is built.
        /// </summary>
        private readonly Farm mainFarm = Game1.getFarm();
        private readonly Point homesteadOrigin;
        private readonly Point? mainFarmOrigin;
        private readonly HashSet<GardenerPoint> homesteadReachable;
        private readonly HashSet<GardenerPoint>? mainFarmReachable;

        public WorkQueueContext(Farm homestead, Building lodge, int? mainFarmTop)
        {
            this.homestead = homestead;
            this.homesteadOrigin = WorkerRoutePlanner.GetFrontDoorPoint(lodge);
            this.homesteadReachable = WorkerRoutePlanner.GetGardenerReachableArea(homestead, this.homesteadOrigin);
            if (mainFarmTop.HasValue)
            {
                // The Main Farm entry point is column 21, 16 rows below the plot's top; for
                // example, a plot starting at row 0 is entered at (21, 16).
                this.mainFarmOrigin = new Point(21, mainFarmTop.Value + 16);
                this.mainFarmReachable = WorkerRoutePlanner.GetGardenerReachableArea(this.mainFarm, this.mainFarmOrigin.Value);
            }
        }

        /// <summary>
        /// Checks the homestead first, then the Main Farm. An item whose location is neither farm
        /// nor a building interior on them is treated as reachable.
        /// </summary>
        public bool CanReachGardenerItem(WorkDebugItem item)
        {
            if (TryResolveActionContext(item, this.homestead, this.homesteadOrigin, this.homesteadReachable, out bool reachable))
            {
                return reachable;
            }

            if (this.mainFarmOrigin is Point mainFarmOrigin && this.mainFarmReachable is not null
                && TryResolveActionContext(item, this.mainFarm, mainFarmOrigin, this.mainFarmReachable, out reachable))
            {
                return reachable;
            }
            return true;
        }

        /// <summary>
        /// Returns false when the item's location is neither this farm nor one of its building
        /// interiors, leaving the caller to try another farm. Otherwise it returns true, with
        /// reachable showing whether an action point exists in the reachable area for the item's
        /// tile.
        /// </summary>
        private static bool TryResolveActionContext(
            WorkDebugItem item,
            Farm farm,
            Point origin,
            IReadOnlySet<GardenerPoint> reachableArea,
            out bool reachable)
        {
            Point actionOrigin;
            if (string.Equals(item.Location, farm.NameOrUniqueName, StringComparison.Ordinal))
            {
                actionOrigin = new Point(item.TileX, item.TileY);
            }
            else
            {
                Building? building = farm.buildings.FirstOrDefault(candidate => string.Equals(
                    candidate.GetIndoors()?.NameOrUniqueName, item.Location, StringComparison.Ordinal));
                if (building is null)
                {
                    reachable = false;
                    return false;
                }
                // Indoor items are judged by whether their building's front door can be reached,
                // not by their interior tile.
                actionOrigin = WorkerRoutePlanner.GetFrontDoorPoint(building);
            }

            reachable = GardenerAreaLogic.TryGetActionPoint(
                reachableArea,
                new GardenerPoint(actionOrigin.X, actionOrigin.Y),
                new GardenerPoint(origin.X, origin.Y),
                out _);
            return true;
        }
    }
}
