/*
 * Plans and runs gardener trips from a lodge building. QueueGardener claims a work-queue slot and
 * scans several places for work: farm objects and terrain, reachable building interiors, and a
 * homestead cave. It turns each find into a GardenerTask, keeps the routable and reachable ones,
 * sorts them by distance and caps how many distinct item types one trip handles. It then stores a
 * GardenerJob under the lodge's key. UpdateGardenerJobs counts each job down, completes the
 * current task on arrival, walks to the next route tile and, on the return leg, releases the
 * worker and may queue another trip. Both methods share gardenerJobs, the lodge's role report and
 * phase modData, workQueue and workforce.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.GameData.Machines;
using StardewValley.Locations;
using StardewValley.Objects;
using StardewValley.TerrainFeatures;
using StardewValley.Tools;

namespace HomesteadFarmhands;

internal sealed partial class SupportWorkEngine
{
    /// <summary>
    /// Returns false only when no queue slot can be acquired; an empty scan still returns true
    /// after reporting, deferring and releasing the worker.
    /// </summary>
    private bool QueueGardener(Farm farm, Building lodge, Chest supply, Chest harvest)
    {
        // Any one of the three kinds can satisfy the request; the granted queueKind is kept so the
        // empty-scan path can defer that same kind.
        if (!workQueue.TryAcquire(
                lodge,
                "Gardener",
                new HashSet<WorkQueueKind>
                {
                    WorkQueueKind.TimedMachineGather,
                    WorkQueueKind.GeneralGather,
                    WorkQueueKind.Maintenance
                },
                out WorkQueueKind queueKind,
                out _))
        {
            return false;
        }

        // The search starts at the lodge's front door. On the main farm, an assigned gardener
        // scope replaces that start point and supplies the top row used by the scope check below.
        Point origin = WorkerRoutePlanner.GetFrontDoorPoint(lodge);
        bool isHomestead = FarmhandData.IsHomestead(farm);
        bool isMainFarm = ReferenceEquals(farm, Game1.getFarm());
        // -1 stands for no main-farm top row; it is passed unchanged to
        // GardenerScopeLogic.IsInScope.
        int mainFarmTop = -1;

        if (isMainFarm &&
            TryGetMainFarmGardenerScope(lodge, out _, out Point mainAssignedOrigin, out int mainTop))
        {
            origin = mainAssignedOrigin;
            mainFarmTop = mainTop;
        }

        // The reachable set is computed once from origin and reused for door filtering,
        // action-point resolution and the final reachability filter.
        HashSet<GardenerPoint> reachable = WorkerRoutePlanner.GetGardenerReachableArea(farm, origin);
        bool IsReachable(Vector2 tile)
        {
            return reachable.Contains(new GardenerPoint((int)tile.X, (int)tile.Y));
        }

        // Exterior objects qualify as ready output, one of two big-chest ids, a scarecrow holding
        // nothing, or item (BC)130 on a homestead or main farm. On the main farm, listed
        // appliances with no minutes left also qualify.
        List<GardenerTask> tasks = farm.Objects.Pairs
            .Where(pair =>
                IsReadyGardenerOutput(pair.Value) ||
                (pair.Value is Chest { SpecialChestType: Chest.SpecialChestTypes.BigChest } &&
                    pair.Value.QualifiedItemId is "(BC)216" or "(BC)165") ||
                (pair.Value.IsScarecrow() && pair.Value.heldObject.Value == null) ||
                ((isHomestead || isMainFarm) && pair.Value.QualifiedItemId == "(BC)130") ||
                (isMainFarm && pair.Value.minutesUntilReady.Value <= 0 && (
                    pair.Value.QualifiedItemId is "(F)313" or "(F)311" ||
                    pair.Value.QualifiedItemId is "(BC)SkillsAndProfessions.AgeGuide" or "(BC)SkillsAndProfessions.InternSmelter" ||
                    pair.Value.minutesUntilReady.Value > 0 && SupportWorkLogic.HasTimedServiceRoute(pair.Value.HasContextTag, pair.Value.QualifiedItemId))))
            .Select(pair =>
            {
                string action = pair.Value.QualifiedItemId == "(BC)130"
                    ? (pair.Value.heldObject.Value == null
                        ? $"Tap the walnut tracker to reveal its {WorkforceLogic.BuriedWalnutCheckTileLimit}-tile counterclockwise search arc."
                        : "Open the revealed walnut tracker and collect any buried walnut found by that detection pass.")
                    : pair.Value.QualifiedItemId is "(BC)SkillsAndProfessions.AgeGuide" or "(BC)SkillsAndProfessions.InternSmelter" ||
                        (isMainFarm && pair.Value.minutesUntilReady.Value <= 0 && (pair.Value.QualifiedItemId is "(F)313" or "(F)311" ||
                         pair.Value.minutesUntilReady.Value > 0 && SupportWorkLogic.HasTimedServiceRoute(pair.Value.HasContextTag, pair.Value.QualifiedItemId)))
                        ? "Read the running appliance, wait out only its actual remaining service clock, and follow the fixed Main Farm handoff."
                    : pair.Value.QualifiedItemId == "(BC)216"
                        ? "Open the mini-jukebox and collect its produce directly into the lodge chest."
                    : pair.Value.QualifiedItemId == "(BC)165"
                        ? "Open the incubator and collect only a mature egg, slime ball, or Solar Essence."
                    : pair.Value.IsScarecrow()
                    ? "Open the machine, refuel it, and restore its five-by-five range."
                    : "Open the terminal and collect its presented money, diamonds, or item.";
                // Tile and RouteTile both start on the object itself; ResolveGardenerActionPoint
                // later swaps the route tile for a walkable neighbour.
                return new GardenerTask(
                    farm,
                    pair.Key,
                    pair.Key,
                    GardenerTaskKind.MachineOutput,
                    null); // action
            })
            .ToList();

        // Interiors are skipped for slime hutches, farmhouses, cellars, aquariums, greenhouses,
        // and buildings whose front door is outside the reachable area.
        foreach (Building exteriorBuilding in farm.buildings)
        {
            GameLocation? interior = exteriorBuilding.GetIndoors();
            if (interior == null ||
                interior is SlimeHutch or FarmHouse ||
                interior.NameOrUniqueName.Contains("Cellar", StringComparison.OrdinalIgnoreCase) ||
                AquariumManager.IsAquarium(exteriorBuilding) ||
                exteriorBuilding is GreenhouseBuilding ||
                exteriorBuilding.buildingType.Value?.Contains("Greenhouse", StringComparison.OrdinalIgnoreCase) == true ||
                !IsReachable(WorkerRoutePlanner.GetFrontDoorPoint(exteriorBuilding).ToVector2()))
            {
                continue;
            }
            Vector2 doorTile = WorkerRoutePlanner.GetFrontDoorPoint(exteriorBuilding).ToVector2();
            // Interior tasks route to the exterior door tile, so the trip counts as arriving when
            // it reaches the door. ResolveGardenerActionPoint leaves these tasks unchanged because
            // their location is not the farm.
            tasks.AddRange(interior.Objects.Pairs
                .Where(pair => IsReadyGardenerOutput(pair.Value))
                .Select(pair => new GardenerTask(
                    interior,
                    pair.Key,
                    doorTile,
                    GardenerTaskKind.MachineOutput,
                    null)));
        }

        // Only a homestead farm looks for a cave; other farms add no cave tasks.
        GameLocation? cave = FarmhandData.IsHomestead(farm) ? GetHomesteadCave(farm) : null;
        if (cave != null)
        {
            // The porch is one tile below the farm's warp into the cave; a warp at (34, 5) gives a
            // porch at (34, 6). Without such a warp the fixed tile (67, 7) is used.
            Warp? cavePorchWarp = farm.warps.FirstOrDefault(warp => warp.TargetName == cave.NameOrUniqueName);
            Vector2 cavePorch = cavePorchWarp == null
                ? new Vector2(67f, 7f)
                : new Vector2(cavePorchWarp.X, cavePorchWarp.Y + 1);
            tasks.AddRange(cave.Objects.Pairs
                .Where(pair => IsReadyGardenerOutput(pair.Value) || IsLooseForage(pair.Value))
                .Select(pair => new GardenerTask(
                    cave,
                    pair.Key,
                    cavePorch,
                    GardenerTaskKind.MachineOutput,
                    null)));
        }

        // Scope is decided by row (Y) alone; the column is not checked here.
        bool InScope(Vector2 tile) => GardenerScopeLogic.IsInScope(isHomestead, isMainFarm, mainFarmTop, (int)tile.Y);
        // Switch arms are tried in order, so a mossy Tree is always a moss task and never a wild
        // seedling. For objects, fence repair wins over forage, then tree seed, then debris.
        // Entries matching nothing get a null kind and are filtered out.
        tasks.AddRange(farm.terrainFeatures.Pairs
            .Where(pair => InScope(pair.Key))
            .Select(pair => (pair.Key, Kind: pair.Value switch
            {
                Tree { hasMoss.Value: true } => GardenerTaskKind.TreeMoss,
                FruitTree { fruit.Count: > 0 } => GardenerTaskKind.FruitTree,
                Tree wild when GardenerTreeLogic.ShouldRemove(wild.growthStage.Value, Tree.treeStage, GardenerTreeLogic.IsPlayerProtected(wild.modData.GetValueOrDefault("garnovex.HomesteadFarmhands/ManualSapling"))) => GardenerTaskKind.WildSeedling,
                _ => (GardenerTaskKind?)null,
            }))
            .Concat(farm.Objects.Pairs.Where(pair => InScope(pair.Key)).Select(pair => (pair.Key, Kind: IsBrokenFence(pair.Value) ? GardenerTaskKind.FenceRepair
                : IsLooseForage(pair.Value) ? GardenerTaskKind.LooseForage : IsLooseWildTreeSeed(pair.Value) ? GardenerTaskKind.LooseTreeSeed
                : IsGardenerDebris(pair.Value) ? GardenerTaskKind.Debris : (GardenerTaskKind?)null)))
            .Where(pair => pair.Kind != null)
            .Select(pair => new GardenerTask(farm, pair.Key, pair.Key, pair.Kind!.Value, null))); // the tracker's gardener work items
        // Route tiles are resolved first so that the route check and the distance sort both use
        // the walkable action point.
        tasks = tasks.Select(task => ResolveGardenerActionPoint(task, farm, reachable, origin)).ToList();
        tasks = tasks.Where(task => WorkerRoutePlanner.TryGetGardenerRoute(farm, origin, task, out _)).ToList();
        // MachineOutput tasks are checked at their route tile, the door or porch for interior and
        // cave work; other kinds are checked at the target tile itself. The sort uses
        // straight-line distance from origin, not route length.
        List<GardenerTask> orderedTasks = tasks
            .Where(task => IsReachable(task.Kind == GardenerTaskKind.MachineOutput ? task.RouteTile : task.Tile))
            .OrderBy(task => Vector2.Distance(origin.ToVector2(), task.RouteTile))
            .ToList();

        HashSet<string> itemTypes = new(StringComparer.Ordinal);
        List<GardenerTask> selectedTasks = new();
        // Greedy pass in distance order: tasks with no item type are always taken. Typed tasks are
        // taken only when CanAddItemType accepts them under the per-trip limit. A skipped task
        // stays in the world for a later trip.
        foreach (GardenerTask task in orderedTasks)
        {
            string? itemType = GetGardenerItemType(task);
            if (itemType == null ||
                WorkforceLogic.CanAddItemType(itemTypes, itemType, config.MaximumUniqueItemTypesPerTrip))
            {
                selectedTasks.Add(task);
                if (itemType != null)
                {
                    itemTypes.Add(itemType);
                }
            }
        }

        // True when the type cap left any ordered task behind; this lets UpdateGardenerJobs queue
        // a follow-up trip.
        bool moreItemTrips = selectedTasks.Count < orderedTasks.Count;
        // Counts only tasks that had a route but failed the reachability filter; with 10 routable
        // and 7 reachable this is 3. Tasks dropped by the route check are not counted.
        int ignoredUnreachableTasks = tasks.Count - orderedTasks.Count;
        if (selectedTasks.Count == 0)
        {
            lodge.modData[FarmhandData.RoleReportKey("Gardener")] =
                ignoredUnreachableTasks == 0
                    ? "The hourly scan found no weeds, debris, wild seedlings, loose forage, or ready produce."
                    : $"The hourly scan found no reachable work; ignored {ignoredUnreachableTasks} tile{(ignoredUnreachableTasks == 1 ? "" : "s")} outside the visible walkable assigned area.";
            lodge.modData[FarmhandData.RolePhaseKey("Gardener")] = "InsideLodge";
            ClearRoleTravel(lodge, "Gardener");
            // A homestead with a main-farm scope skips the deferral, because the worker is handed
            // to the main-farm gardener below instead.
            if (!isHomestead || !TryGetMainFarmGardenerScope(lodge, out _, out _, out _))
            {
                workQueue.Defer(lodge, "Gardener", queueKind,
                    ignoredUnreachableTasks == 0
                        ? "the live gardener scan no longer matches this queued phase"
                        : "no reachable gardener action tile");
            }
            workforce.Release(lodge, "Gardener");
            if (isHomestead)
            {
                TryQueueMainFarmGardener(lodge, supply, harvest);
            }
            return true;
        }

        // selectedTasks is non-empty here, so index 0 exists; the first leg is timed from origin
        // to this tile.
        Vector2 firstRouteTile = selectedTasks[0].RouteTile;
        // The owner comes from the lodge's parent farm, or this farm, and falls back to the master
        // player.
        Farmer? owner = GetOwner(buildings.GetParentFarm(lodge) ?? farm) ?? Game1.MasterPlayer;
        GardenerJob job = new(
            farm,
            lodge,
            supply,
            harvest,
            owner,
            selectedTasks,
            origin)
        {
            TicksRemaining = GetGardenerTravelTicks(farm, origin, firstRouteTile.ToPoint()),
            MoreItemTrips = moreItemTrips,
        };
        // Keyed by building, so any earlier job stored for this lodge is replaced.
        gardenerJobs[FarmhandData.GetBuildingKey(lodge)] = job;
        string skippedMessage = ignoredUnreachableTasks == 0
            ? string.Empty
            : $" Ignored {ignoredUnreachableTasks} unreachable or off-map tile{(ignoredUnreachableTasks == 1 ? "" : "s")}.";
        lodge.modData[FarmhandData.RoleReportKey("Gardener")] =
            $"The current scan found {selectedTasks.Count} reachable task{(selectedTasks.Count == 1 ? "" : "s")}; walking to the first one.{skippedMessage}";
        SetRoleTravel(
            lodge,
            "Gardener",
            farm,
            origin,
            firstRouteTile.ToPoint(),
            "WalkingToTask");
        return true;
    }

    /// <summary>
    /// Only tasks on the exterior farm get an action point. When none is found, the task keeps its
    /// existing RouteTile.
    /// </summary>
    private static GardenerTask ResolveGardenerActionPoint(
        GardenerTask task,
        Farm exterior,
        IReadOnlySet<GardenerPoint> reachable,
        Point origin)
    {
        if (!ReferenceEquals(task.Location, exterior))
        {
            return task;
        }

        GardenerPoint target = new((int)task.Tile.X, (int)task.Tile.Y);
        // The with expression yields a new task record, leaving the input task unchanged.
        return GardenerAreaLogic.TryGetActionPoint(
            reachable,
            target,
            new GardenerPoint(origin.X, origin.Y),
            out GardenerPoint actionPoint)
            ? task with { RouteTile = new Vector2(actionPoint.X, actionPoint.Y) }
            : task;
    }

    /// <summary>
    /// Advances every job by one update. ToArray snapshots the entries, so removing a job or
    /// queueing a new one during the loop does not disturb iteration.
    /// </summary>
    private void UpdateGardenerJobs()
    {
        foreach ((string key, GardenerJob job) in gardenerJobs.ToArray())
        {
            // Ticks shrink by the speed multiplier, so they can overshoot below zero; any value at
            // or below zero means the current leg is done.
            job.TicksRemaining -= runtime.SpeedMultiplier;
            if (job.TicksRemaining > 0)
            {
                continue;
            }

            // A finished return leg ends the job: remove it, release the worker, mark the gardener
            // inside and write a summary.
            if (job.Returning)
            {
                gardenerJobs.Remove(key);
                workforce.Release(job.Lodge, "Gardener");
                job.Lodge.modData[FarmhandData.RolePhaseKey("Gardener")] = "InsideLodge";
                ClearRoleTravel(job.Lodge, "Gardener");
                job.Lodge.modData[FarmhandData.RoleReportKey("Gardener")] =
                    job.Cleared == 0 && job.Collected == 0
                        ? "The current work list had no remaining tasks."
                        : $"Completed the current work list: cleared {job.Cleared} tile{(job.Cleared == 1 ? "" : "s")} and collected {job.Collected} produced item{(job.Collected == 1 ? "" : "s")} into HARVEST.";
                // A type-capped trip re-queues on the same farm first; otherwise a homestead hands
                // off to the main-farm gardener, and both need a free worker.
                if (job.MoreItemTrips && workforce.HasAvailableWorker(job.Lodge))
                {
                    QueueGardener(job.Farm, job.Lodge, job.Supply, job.Harvest);
                }
                else if (FarmhandData.IsHomestead(job.Farm) && workforce.HasAvailableWorker(job.Lodge))
                {
                    TryQueueMainFarmGardener(job.Lodge, job.Supply, job.Harvest);
                }
                continue;
            }

            // Index is always in range here, because Returning is set as soon as Index reaches the
            // task count.
            GardenerTask task = job.Tasks[job.Index];
            string? taskItemType = GetGardenerItemType(task);
            // The arrival flag logs arrival once per task even when completion is retried several
            // times.
            if (!job.ArrivalRecorded)
            {
                diagnostics.RecordWorkEvent(
                    job.Lodge,
                    "Gardener",
                    "target-arrived",
                    task.Location,
                    task.Tile.ToPoint(),
                    task.RouteTile.ToPoint(),
                    taskItemType,
                    0,
                    task.Kind.ToString());
                job.ArrivalRecorded = true;
            }
            int clearedBefore = job.Cleared;
            int collectedBefore = job.Collected;
            // On failure the gardener waits 15 ticks and retries the same task without advancing.
            if (!TryCompleteGardenerTask(job, task))
            {
                job.TicksRemaining = 15;
                continue;
            }
            // A completion event is recorded only when a counter changed; the collected delta is
            // clamped at zero.
            if (job.Cleared != clearedBefore || job.Collected != collectedBefore)
            {
                diagnostics.RecordWorkEvent(
                    job.Lodge,
                    "Gardener",
                    "grounds-task-completed",
                    task.Location,
                    task.Tile.ToPoint(),
                    task.RouteTile.ToPoint(),
                    taskItemType,
                    Math.Max(0, job.Collected - collectedBefore),
                    task.Kind.ToString());
            }

            // Advancing resets the arrival flag so the next task logs its own arrival.
            job.Index++;
            job.ArrivalRecorded = false;
            // After the last task, the return leg is timed from that task's route tile back to
            // origin.
            if (job.Index >= job.Tasks.Count)
            {
                job.Returning = true;
                job.TicksRemaining = GetGardenerTravelTicks(job.Farm, task.RouteTile.ToPoint(), job.Origin);
                SetRoleTravel(
                    job.Lodge,
                    "Gardener",
                    job.Farm,
                    task.RouteTile.ToPoint(),
                    job.Origin,
                    "ReturningToLodge");
            }
            else
            {
                // The next leg runs from the current route tile to the next task's route tile,
                // keeping the sorted walking order.
                Vector2 nextRouteTile = job.Tasks[job.Index].RouteTile;
                job.TicksRemaining = GetGardenerTravelTicks(
                    job.Farm,
                    task.RouteTile.ToPoint(),
                    nextRouteTile.ToPoint());
                SetRoleTravel(
                    job.Lodge,
                    "Gardener",
                    job.Farm,
                    task.RouteTile.ToPoint(),
                    nextRouteTile.ToPoint(),
                    "WalkingToTask");
            }
        }
    }
}
