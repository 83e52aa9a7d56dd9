/*
 * Completes single Gardener tasks and provides helpers that classify objects, map task kinds to
 * queues, collect machine output, describe tasks for logs, and find main-farm scope and assigned
 * greenhouses. TryCompleteGardenerTask returns true when a task is done or no longer applies, such
 * as when its target is gone or changed. It returns false when the task should be retried, and in
 * most wait cases it writes a Gardener issue into the lodge's modData. The gathering branches add
 * to HARVEST before they remove or clear the source in the world.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using StardewValley;
using StardewValley.GameData.FruitTrees;
using StardewValley.GameData.Machines;
using StardewValley.Buildings;
using StardewValley.Objects;
using StardewValley.TerrainFeatures;

namespace HomesteadFarmhands
{
    internal sealed partial class SupportWorkEngine
    {
        /// <summary>
        /// The task kind picks one branch. Any kind not matched below falls through to the
        /// wild-seedling handling on job.Farm's terrain features.
        /// </summary>
        private static bool TryCompleteGardenerTask(GardenerJob job, GardenerTask task)
        {
            if (task.Kind == GardenerTaskKind.FruitTree)
            {
                if (!task.Location.terrainFeatures.TryGetValue(task.Tile, out TerrainFeature feature) || feature is not FruitTree tree)
                    return true;
                // The loop walks a copy, because fruit is removed while iterating. If HARVEST
                // fills partway, earlier fruit is already moved, so a retry handles only what is
                // left.
                foreach (Item source in tree.fruit.ToArray())
                {
                    Item gathered = source.getOne();
                    gathered.Stack = source.Stack;
                    if (FarmhandChestAccess.IsBusy(job.Harvest) || !TryAddToHarvest(job.Harvest, gathered))
                        return false;
                    tree.fruit.Remove(source);
                    job.Collected += gathered.Stack;
                }

                return true;
            }

            if (task.Kind == GardenerTaskKind.TreeMoss)
            {
                if (!task.Location.terrainFeatures.TryGetValue(task.Tile, out TerrainFeature feature) || feature is not Tree tree || !tree.hasMoss.Value)
                    return true;
                Item moss = Tree.CreateMossItem();
                if (FarmhandChestAccess.IsBusy(job.Harvest) || !TryAddToHarvest(job.Harvest, moss))
                    return false;
                tree.hasMoss.Value = false;
                job.Collected += moss.Stack;
                return true;
            }

            if (task.Kind == GardenerTaskKind.Debris)
            {
                // Debris is removed without producing any item.
                if (!task.Location.Objects.TryGetValue(task.Tile, out StardewValley.Object target) || !IsGardenerDebris(target))
                    return true;
                task.Location.Objects.Remove(task.Tile);
                job.Lodge.modData.Remove(FarmhandData.RoleIssueKey("Gardener"));
                job.Cleared++;
                return true;
            }

            if (task.Kind == GardenerTaskKind.LooseTreeSeed)
            {
                if (!task.Location.Objects.TryGetValue(task.Tile, out StardewValley.Object seedObject) || !IsLooseWildTreeSeed(seedObject))
                    return true;
                Item seed = seedObject.getOne();
                seed.Stack = seedObject.Stack;
                // CanAccept is checked before addItem. A non-null return from addItem is an
                // overflow remainder, which also means the task is retried.
                if (FarmhandChestAccess.IsBusy(job.Harvest) || !CropWorkEngine.CanAccept(job.Harvest, seed))
                {
                    job.Lodge.modData[FarmhandData.RoleIssueKey("Gardener")] = "Waiting for room in the HARVEST chest before collecting loose tree seeds.";
                    return false;
                }
                if (job.Harvest.addItem(seed) != null)
                    return false;
                task.Location.Objects.Remove(task.Tile);
                job.Lodge.modData.Remove(FarmhandData.RoleIssueKey("Gardener"));
                job.Cleared++;
                return true;
            }

            if (task.Kind == GardenerTaskKind.LooseForage)
            {
                if (!task.Location.Objects.TryGetValue(task.Tile, out StardewValley.Object forage) || !IsLooseForage(forage))
                    return true;
                // RecordForageHarvest runs only after the item went into HARVEST and the forage
                // was removed from the map.
                Item gathered = CreateForageHarvest(job.Owner, task.Location, task.Tile, forage, out int forageCount);
                if (FarmhandChestAccess.IsBusy(job.Harvest) || !TryAddToHarvest(job.Harvest, gathered))
                {
                    job.Lodge.modData[FarmhandData.RoleIssueKey("Gardener")] = "Waiting for room in HARVEST before collecting loose forage.";
                    return false;
                }
                task.Location.Objects.Remove(task.Tile);
                RecordForageHarvest(job.Owner, task.Location, forage, forageCount);
                job.Collected += gathered.Stack;
                job.Lodge.modData.Remove(FarmhandData.RoleIssueKey("Gardener"));
                return true;
            }

            if (task.Kind == GardenerTaskKind.FenceRepair)
            {
                // SUPPLIES must be free before the fence is even looked up. Repair uses the first
                // SUPPLIES stack with the fence's own qualified id, and takes one item from it.
                if (FarmhandChestAccess.IsBusy(job.Supply))
                {
                    job.Lodge.modData[FarmhandData.RoleIssueKey("Gardener")] = "Waiting for the SUPPLIES chest to be closed.";
                    return false;
                }
                if (!task.Location.Objects.TryGetValue(task.Tile, out StardewValley.Object fenceObject) || fenceObject is not Fence fence || !IsBrokenFence(fence))
                    return true;
                Item material = job.Supply.Items.FirstOrDefault(item => item is not null && item.Stack > 0 && item.QualifiedItemId == fence.QualifiedItemId);
                if (material is null)
                {
                    job.Lodge.modData[FarmhandData.RoleIssueKey("Gardener")] = $"Waiting for {fence.DisplayName} in SUPPLIES to repair the broken fence.";
                    return true;
                }
                ConsumeOne(job.Supply, material);
                fence.repair();
                fence.PerformRepairIfNecessary();
                job.Cleared++;
                job.Lodge.modData.Remove(FarmhandData.RoleIssueKey("Gardener"));
                return true;
            }

            if (task.Kind == GardenerTaskKind.MachineOutput)
            {
                // A missing machine or one with no ready output counts as done. Output still
                // pending in a chest access means the task is retried.
                if (!task.Location.Objects.TryGetValue(task.Tile, out StardewValley.Object machine))
                    return true;
                if (FarmhandChestAccess.IsOutputPending(machine))
                    return false;
                if (!IsReadyGardenerOutput(machine))
                    return true;
                if (!TryCollectReadyMachineOutput(machine, task.Location, job.Harvest, out int collected))
                {
                    job.Lodge.modData[FarmhandData.RoleIssueKey("Gardener")] = "Waiting for room in the HARVEST chest before collecting machine output.";
                    return false;
                }
                job.Lodge.modData.Remove(FarmhandData.RoleIssueKey("Gardener"));
                job.Collected += collected;
                return true;
            }

            // A tree is cleared only when ShouldRemove agrees, using its growth stage,
            // Tree.treeStage and the ManualSapling protection value. A tree with no SeedItemId is
            // cleared without putting anything into HARVEST.
            if (!job.Farm.terrainFeatures.TryGetValue(task.Tile, out TerrainFeature seedling) ||
                seedling is not Tree seedlingTree ||
                !GardenerTreeLogic.ShouldRemove(seedlingTree.growthStage.Value, Tree.treeStage, GardenerTreeLogic.IsPlayerProtected(seedlingTree.modData.GetValueOrDefault("garnovex.HomesteadFarmhands/ManualSapling"))))
                return true;
            string seedId = seedlingTree.GetData()?.SeedItemId;
            if (!string.IsNullOrWhiteSpace(seedId))
            {
                Item seed = ItemRegistry.Create(seedId);
                if (FarmhandChestAccess.IsBusy(job.Harvest) || !CropWorkEngine.CanAccept(job.Harvest, seed))
                {
                    job.Lodge.modData[FarmhandData.RoleIssueKey("Gardener")] = "Waiting for room in the HARVEST chest before clearing a wild seedling.";
                    return false;
                }
                job.Harvest.addItem(seed);
            }
            job.Lodge.modData.Remove(FarmhandData.RoleIssueKey("Gardener"));
            job.Farm.terrainFeatures.Remove(task.Tile);
            job.Cleared++;
            return true;
        }

        /// <summary>
        /// Debris means a twig, a breakable stone, or any object whose name contains "Weed",
        /// matched without regard to case.
        /// </summary>
        internal static bool IsGardenerDebris(StardewValley.Object obj)
            => obj.IsTwig() || obj.IsBreakableStone() || obj.Name.Contains("Weed", StringComparison.OrdinalIgnoreCase);

        internal static bool IsLooseWildTreeSeed(StardewValley.Object obj)
            => GardenerAreaLogic.IsRegisteredWildTreeSeed(obj.QualifiedItemId, obj.ItemId, Tree.GetWildTreeSeedLookup().ContainsKey);

        internal static bool IsLooseForage(StardewValley.Object obj)
            => obj.IsSpawnedObject && obj.isForage();

        internal static bool IsBrokenFence(StardewValley.Object obj)
            => obj is Fence fence && fence.health.Value <= 1f && !fence.repairQueued.Value;

        /// <summary>
        /// Pending output never counts as ready. Otherwise GardenerOutputLogic decides from five
        /// flags: crab pot, machine_input tag, whether a last input exists, readyForHarvest, and
        /// whether a held object exists.
        /// </summary>
        internal static bool IsReadyGardenerOutput(StardewValley.Object obj)
            => !FarmhandChestAccess.IsOutputPending(obj) && GardenerOutputLogic.ShouldCollect(
                obj is CrabPot,
                obj.HasContextTag("machine_input"),
                obj.lastInputItem.Value is not null,
                obj.readyForHarvest.Value,
                obj.heldObject.Value is not null);

        /// <summary>
        /// The returned id is null when nothing identifies the item. Machine output uses the held
        /// object's id, and other object-based kinds use the object's own id.
        /// </summary>
        private static string GetGardenerItemType(GardenerTask task)
        {
            if (task.Kind == GardenerTaskKind.TreeMoss)
                return "(O)Moss";
            if (task.Kind == GardenerTaskKind.FruitTree && task.Location.terrainFeatures.TryGetValue(task.Tile, out TerrainFeature feature) && feature is FruitTree fruitTree)
                return fruitTree.fruit.FirstOrDefault()?.QualifiedItemId;
            if (task.Kind == GardenerTaskKind.WildSeedling && task.Location.terrainFeatures.TryGetValue(task.Tile, out feature) && feature is Tree seedling)
            {
                string? seedId = seedling.GetData()?.SeedItemId;
                return seedId is null ? null : ItemRegistry.Create(seedId).QualifiedItemId;
            }
            if (task.Location.Objects.TryGetValue(task.Tile, out StardewValley.Object obj))
                return task.Kind == GardenerTaskKind.MachineOutput ? obj.heldObject.Value?.QualifiedItemId : obj.QualifiedItemId;
            return null;
        }

        /// <summary>
        /// Machine output goes to the timed queue and loose or tree harvests to general gathering.
        /// Every other kind, including debris, fences and seedlings, falls to Maintenance.
        /// </summary>
        private static WorkQueueKind GetGardenerQueueKind(GardenerTaskKind kind) => kind switch
        {
            GardenerTaskKind.MachineOutput => WorkQueueKind.TimedMachineGather,
            GardenerTaskKind.LooseTreeSeed
                or GardenerTaskKind.LooseForage
                or GardenerTaskKind.FruitTree
                or GardenerTaskKind.TreeMoss => WorkQueueKind.GeneralGather,
            _ => WorkQueueKind.Maintenance
        };

        /// <summary>
        /// The cave name is "HomesteadCave" plus a suffix stored in the farm's modData. When no
        /// suffix is set, there is no cave and null is returned.
        /// </summary>
        private static GameLocation GetHomesteadCave(Farm farm)
        {
            string suffix = farm.modData.GetValueOrDefault("dortatro.QuantumFarm/HomesteadIndex");
            return string.IsNullOrWhiteSpace(suffix) ? null : Game1.getLocationFromName("HomesteadCave" + suffix);
        }

        /// <summary>
        /// This runs only when the last output rule is flagged RecalculateOnCollect. heldObject is
        /// cleared so OutputMachine can write fresh output, and the old output comes back if
        /// nothing new is produced.
        /// </summary>
        private static void RecalculateMachineOutputOnCollect(StardewValley.Object machine, GameLocation location)
        {
            MachineData machineData = machine.GetMachineData();
            string ruleId = machine.lastOutputRuleId.Value;
            if (ruleId is null || machineData?.OutputRules is null)
                return;
            MachineOutputRule outputRule = machineData.OutputRules.FirstOrDefault(candidate => string.Equals(candidate.Id, ruleId, StringComparison.Ordinal));
            if (outputRule?.RecalculateOnCollect != true)
                return;

            StardewValley.Object currentOutput = machine.heldObject.Value;
            machine.heldObject.Value = null;
            machine.OutputMachine(machineData, outputRule, machine.lastInputItem.Value, null, location, false, false);
            machine.heldObject.Value ??= currentOutput;
        }

        /// <summary>
        /// collectedCount stays 0 on every false return. The machine is cleared only after HARVEST
        /// has taken the whole stack.
        /// </summary>
        private static bool TryCollectReadyMachineOutput(
            StardewValley.Object machine,
            GameLocation location,
            Chest harvest,
            out int collectedCount)
        {
            collectedCount = 0;
            if (FarmhandChestAccess.IsOutputPending(machine) || !IsReadyGardenerOutput(machine))
                return false;
            RecalculateMachineOutputOnCollect(machine, location);

            StardewValley.Object originalOutput = machine.heldObject.Value;
            if (originalOutput is null)
                return false;
            Item gathered = originalOutput.getOne();
            gathered.Stack = originalOutput.Stack;
            if (FarmhandChestAccess.IsBusy(harvest) || !CropWorkEngine.CanAccept(harvest, gathered) || harvest.addItem(gathered) is not null)
                return false;
            collectedCount = gathered.Stack;
            machine.heldObject.Value = null;
            machine.readyForHarvest.Value = false;
            machine.showNextIndex.Value = false;
            machine.ResetParentSheetIndex();

            // Preserve machine decisions that fire when output is collected.
            MachineData nextMachineData = machine.GetMachineData();
            // A single copy of the collected output serves as the input for OutputCollected
            // trigger rules, which may start the next output at once.
            if (MachineDataUtility.TryGetMachineOutputRule(
                    machine,
                    nextMachineData,
                    MachineOutputTrigger.OutputCollected,
                    originalOutput.getOne(),
                    null,
                    location,
                    out MachineOutputRule outputRule,
                    out MachineOutputTriggerRule _,
                    out MachineOutputRule _,
                    out MachineOutputTriggerRule _))
            {
                machine.OutputMachine(
                    nextMachineData,
                    outputRule,
                    machine.lastInputItem.Value,
                    null,
                    location,
                    false,
                    false);
            }

            // A tapper standing on a tree updates that tree's tapper product from the output it
            // just gave.
            if (machine.IsTapper() && location.terrainFeatures.TryGetValue(machine.TileLocation, out TerrainFeature feature) && feature is Tree tappedTree)
                tappedTree.UpdateTapperProduct(machine, originalOutput, false);

            return true;
        }

        private static string GetGardenerLogId(Farm farm, StardewValley.Buildings.Building lodge)
            => farm.NameOrUniqueName + "|" + FarmhandData.GetBuildingKey(lodge);

        /// <summary>
        /// The description uses the first match in order: fish pond, then an object on the tile,
        /// then a tree. If none matches, it is marked currentState=missing.
        /// </summary>
        private static string DescribeGardenerTask(Farm farm, GardenerTask task)
        {
            string baseText = $"location={task.Location.NameOrUniqueName}, tile={(int)task.Tile.X},{(int)task.Tile.Y}, kind={task.Kind}";
            if (task.Building is FishPond pond)
                return $"{baseText}, building=Fish Pond, hasOutput={pond.output.Value is not null}";
            if (task.Location.Objects.TryGetValue(task.Tile, out StardewValley.Object obj))
                return $"{baseText}, object={obj.QualifiedItemId}, name={obj.DisplayName}, stack={obj.Stack}";
            if (task.Location.terrainFeatures.TryGetValue(task.Tile, out TerrainFeature feature) && feature is Tree tree)
                return $"{baseText}, treeType={tree.treeType.Value}, stage={tree.growthStage.Value}, seed={tree.GetData()?.SeedItemId ?? "none"}, protection={tree.modData.GetValueOrDefault("garnovex.HomesteadFarmhands/ManualSapling") ?? "none"}";
            return baseText + ", currentState=missing";
        }
        /// <summary>
        /// Queues work on the main farm only for a lodge on another farm whose owner holds a valid
        /// plot assignment.
        /// </summary>
        private bool TryQueueMainFarmGardener(StardewValley.Buildings.Building lodge, Chest supply, Chest harvest)
        {
            if (!TryGetMainFarmGardenerScope(lodge, out Farm mainFarm, out Point origin, out int top))
                return false;
            return QueueGardener(mainFarm, lodge, supply, harvest);
        }
        /// <summary>
        /// Assignments from 1 to 12 are accepted. top is (assignment - 1) times MainFarmPlotHeight
        /// and origin is (21, top + 16), so assignment 1 gives top 0 and origin (21, 16). On a
        /// false return, origin stays Point.Zero and top stays -1.
        /// </summary>
        private bool TryGetMainFarmGardenerScope(StardewValley.Buildings.Building lodge, out Farm mainFarm, out Point origin, out int top)
        {
            mainFarm = Game1.getFarm();
            origin = Point.Zero;
            top = -1;
            Farm parent = buildings.GetParentFarm(lodge);
            Farmer owner = parent is null ? null : GetOwner(parent);
            if (owner is null || mainFarm == parent
                || !int.TryParse(owner.modData.GetValueOrDefault("dortatro.QuantumFarm/MainFarmPlotAssignment"), out int assignment)
                || assignment < 1 || assignment > 12)
                return false;
            top = (assignment - 1) * GardenerScopeLogic.MainFarmPlotHeight;
            origin = new Point(21, top + 16);
            return true;
        }
        /// <summary>
        /// Uses the Gardener's route distance instead of a location route distance, with the same
        /// tile-size and waypoint arguments as Crabber legs.
        /// </summary>
        private static int GetGardenerTravelTicks(Farm farm, Point start, Point target)
            => WorkerTravelLogic.GetWaypointTravelTicks(WorkerRoutePlanner.GetGardenerRouteDistance(farm, start, target), Game1.tileSize, 3);
        /// <summary>
        /// A greenhouse qualifies when its tile is among the Grower zone points in the lodge's
        /// modData. Duplicates sharing one interior are collapsed, and the rest are sorted nearest
        /// first by squared tile distance to the lodge.
        /// </summary>
        private List<StardewValley.Buildings.Building> GetAssignedGreenhouses(Farm farm, StardewValley.Buildings.Building lodge)
            => farm.buildings
                .Where(building => (building is GreenhouseBuilding
                    || (building.buildingType.Value?.Contains("Greenhouse", StringComparison.OrdinalIgnoreCase) ?? false))
                    && FarmhandData.ParsePoints(lodge.modData.GetValueOrDefault(FarmhandData.RoleZoneKey("Grower"))).Contains(new Point(building.tileX.Value, building.tileY.Value)))
                .DistinctBy(building => building.GetIndoors())
                .OrderBy(building => Vector2.DistanceSquared(
                    new Vector2(building.tileX.Value, building.tileY.Value),
                    new Vector2(lodge.tileX.Value, lodge.tileY.Value)))
                .ToList();
    }
}
