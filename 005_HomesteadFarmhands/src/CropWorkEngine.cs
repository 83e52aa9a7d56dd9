/*
 * Runs host-side crop work for each worker farmhouse. For each building, a trip walks from the
 * porch to a field tile and does one task there: harvest, clear, water, fertilize, plant or hoe.
 * It may then chain more tiles of the same kind before walking back. Trips are kept in an
 * in-memory dictionary keyed by building. Phase, target, held item, carried harvest, last issue
 * and the daily report are written into the building's modData, which the status methods read
 * back. Tasks are chosen by scanning a tile zone in distance order and testing each tile against
 * the supply chest's tools, seeds and fertilizer and the harvest chest's free space. StartDay
 * resets state, Update advances trips, and CheckNow, GetDetailedStatus and LogAllStatuses report
 * on them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Netcode;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.GameData.Crops;
using StardewValley.Menus;
using StardewValley.Objects;
using StardewValley.TerrainFeatures;
using StardewValley.Tools;
using DalroVel.Multiplayer;

namespace HomesteadFarmhands
{
    /// <summary>
    /// Holds all in-flight trips and retry deadlines for every worker farmhouse. Only the host
    /// mutates world state through it; Update, StartDay and CheckNow return early for other
    /// players.
    /// </summary>
    internal sealed class CropWorkEngine
    {
        /// <summary>
        /// Idle buildings are scanned only on updates whose counter is a multiple of this value.
        /// The same number of ticks is also used as the wait before re-checking a busy chest or a
        /// full HARVEST chest.
        /// </summary>
        private const int IdleSearchInterval = 15;
        /// <summary>
        /// Number of Update calls a building is skipped after an exception. The status text turns
        /// the remaining count into seconds by dividing by 60, so 600 is reported as about 10
        /// seconds.
        /// </summary>
        private const int ErrorRetryDelay = 600;

        private readonly IMonitor monitor;
        private readonly ModConfig config;
        private readonly BuildingManager buildings;
        private readonly WorkerRuntimeSettings runtime;
        private readonly WorkforceCoordinator workforce;
        private readonly FarmhandWorkQueue workQueue;
        private readonly FarmhandDiagnostics diagnostics;
        /// <summary>
        /// Trip state per building key. An entry exists from TryStartTrip until FinishTrip or
        /// StopTrip, and Update uses its presence to process the building on every call rather than
        /// every fifteenth.
        /// </summary>
        private readonly Dictionary<string, ActiveTrip> activeTrips = new(StringComparer.Ordinal);
        /// <summary>
        /// Maps a building key to the updateCounter value before which the building is skipped.
        /// Entries are removed on the first Update that reaches or passes the deadline.
        /// </summary>
        private readonly Dictionary<string, int> retryAfterUpdate = new(StringComparer.Ordinal);
        /// <summary>
        /// Counts host Update calls since the last Reset. All retry deadlines are stored relative
        /// to it, so resetting it to zero also invalidates those deadlines, which Reset clears at
        /// the same time.
        /// </summary>
        private int updateCounter;

        public CropWorkEngine(
            IMonitor monitor,
            ModConfig config,
            BuildingManager buildings,
            WorkerRuntimeSettings runtime,
            WorkforceCoordinator workforce,
            FarmhandWorkQueue workQueue,
            FarmhandDiagnostics diagnostics
        )
        {
            this.monitor = monitor;
            this.config = config;
            this.buildings = buildings;
            this.runtime = runtime;
            this.workforce = workforce;
            this.workQueue = workQueue;
            this.diagnostics = diagnostics;
        }

        /// <summary>
        /// Drives every worker farmhouse once per call. Buildings in their error back-off are
        /// skipped. Buildings with an active trip run every call, and idle ones run only when the
        /// counter is a multiple of IdleSearchInterval. For example, with no trip, counter 30 runs
        /// a search but 31 does not. Any exception puts the building into a 600-update back-off,
        /// records an issue and drops its trip, so one failing building cannot stop the others.
        /// </summary>
        public void Update()
        {
            if (!Context.IsMainPlayer || !Context.IsWorldReady)
                return;

            updateCounter++;
            foreach ((Farm farm, Building building) in buildings.GetWorkerHouses())
            {
                string key = FarmhandData.GetBuildingKey(building);
                if (
                    retryAfterUpdate.TryGetValue(key, out int retryAt)
                    && updateCounter < retryAt
                )
                {
                    continue;
                }
                // The deadline has passed or never existed, so the entry is dropped and cannot
                // block later calls.
                retryAfterUpdate.Remove(key);

                if (!activeTrips.ContainsKey(key) && updateCounter % IdleSearchInterval != 0)
                    continue;

                try
                {
                    UpdateBuilding(farm, building, key);
                }
                catch (Exception ex)
                {
                    retryAfterUpdate[key] = updateCounter + ErrorRetryDelay;
                    building.modData["garnovex.HomesteadFarmhands/LastIssue"] =
                        "Work stopped because of an unexpected error; retrying in about 10 seconds.";
                    // The trip is dropped before logging so the worker is released and its phase
                    // keys are cleared even though the task state is unknown.
                    StopTrip(building, key);
                    monitor.Log($"Fieldhand work failed at {key}.\n{ex}", LogLevel.Error);
                }
            }
        }

        /// <summary>
        /// Called at the start of a day. It clears all trips and retry state, then stamps each
        /// farmhouse with today's date key and the empty-report text so RecordResult starts
        /// counting from zero. LastIssue is removed because yesterday's problem may no longer
        /// apply.
        /// </summary>
        public void StartDay()
        {
            if (!Context.IsMainPlayer)
                return;

            Reset();
            string today = GetDateKey();
            foreach ((_, Building building) in buildings.GetWorkerHouses())
            {
                building.modData["garnovex.HomesteadFarmhands/ReportDate"] = today;
                building.modData["garnovex.HomesteadFarmhands/Report"] = "No work completed yet today.";
                building.modData.Remove("garnovex.HomesteadFarmhands/LastIssue");
            }
        }

        /// <summary>
        /// Forgets every in-memory trip and retry and zeroes the counter. When a world is loaded on
        /// the host, it also removes the phase, target and held-item keys so no building still
        /// shows a worker in motion. Carried-harvest keys are left in place, so an idle building
        /// with cargo delivers it on its next update.
        /// </summary>
        public void Reset()
        {
            activeTrips.Clear();
            retryAfterUpdate.Clear();
            updateCounter = 0;
            if (!Context.IsMainPlayer || !Context.IsWorldReady)
                return;

            foreach ((_, Building building) in buildings.GetWorkerHouses())
            {
                building.modData.Remove("garnovex.HomesteadFarmhands/WorkerPhase");
                building.modData.Remove("garnovex.HomesteadFarmhands/WorkerTarget");
                building.modData.Remove("garnovex.HomesteadFarmhands/WorkerHeldItem");
            }
        }

        /// <summary>
        /// Lets a player force one UpdateBuilding pass immediately, bypassing the idle scan
        /// interval but not the error back-off. It returns the resulting detailed status. If the
        /// pass throws, the trip is stopped and an issue is recorded. This catch sets no retry
        /// deadline, so the next scheduled Update may try again at once.
        /// </summary>
        public string CheckNow(Farm farm, Building building)
        {
            if (!Context.IsMainPlayer)
                return "Only the host can trigger an immediate work check.";

            string key = FarmhandData.GetBuildingKey(building);
            if (
                retryAfterUpdate.TryGetValue(key, out int retryAt)
                && updateCounter < retryAt
            )
            {
                // Remaining updates divided by 60 give the seconds shown, floored at 1. For
                // example, 250 updates left shows 4 seconds and 30 left shows 1.
                return $"{FarmhandData.GetWorkerName(building, "Farmer")} is paused after a work error and will retry in about {Math.Max(1, (retryAt - updateCounter) / 60)} seconds.";
            }

            try
            {
                UpdateBuilding(farm, building, key);
            }
            catch (Exception ex)
            {
                StopTrip(building, key);
                building.modData["garnovex.HomesteadFarmhands/LastIssue"] =
                    "Work stopped because of an unexpected error.";
                monitor.Log(
                    $"Immediate fieldhand work check failed at {key}.\n{ex}",
                    LogLevel.Error
                );
            }
            return GetDetailedStatus(farm, building);
        }

        /// <summary>
        /// Builds a human-readable explanation of what the farmhouse's field worker is doing or why
        /// it is idle. Checks run in a fixed order: funding, active trip, error back-off, work
        /// hours, chest presence, chest availability, then a live task search. The first matching
        /// reason is returned. The search is read-only: it plans against the homestead zone with
        /// all priorities and does not start a trip.
        /// </summary>
        public string GetDetailedStatus(Farm farm, Building building)
        {
            bool anyFunded = FarmhandData.WorkerSlots.Any(slot =>
                FarmhandData.IsPaidToday(building, slot)
            );
            if (!anyFunded)
                return "No worker is funded for today's shift.";

            // The name shown comes from the worker holding the Farmer capability if there is one,
            // otherwise the first slot paid today, otherwise Worker1.
            string? worker =
                workforce.GetWorkerForCapability(building, "Farmer")
                ?? FarmhandData.WorkerSlots.FirstOrDefault(slot =>
                    FarmhandData.IsPaidToday(building, slot)
                )
                ?? "Worker1";
            string workerName = FarmhandData.GetWorkerName(building, worker);
            string key = FarmhandData.GetBuildingKey(building);

            if (activeTrips.TryGetValue(key, out ActiveTrip? currentTrip))
            {
                // An outbound trip names its planned task and tile. A returning trip says it
                // carries a harvest if one was picked up this trip or cargo is still stored in
                // modData; otherwise it is simply walking home.
                string activity =
                    currentTrip.Phase == TripPhase.Outbound
                        ? $"walking to {DescribeResult(currentTrip.PlannedResult)} at tile {currentTrip.Target.X}, {currentTrip.Target.Y}"
                        : currentTrip.HarvestReady || HasStoredHarvest(building)
                            ? "carrying a harvest to the porch HARVEST chest"
                            : "returning to the farmhouse porch";
                return $"{workerName} is {activity}. Testing speed: {runtime.SpeedMultiplier}x.";
            }
            if (
                retryAfterUpdate.TryGetValue(key, out int retryAt)
                && updateCounter < retryAt
            )
            {
                return $"{workerName} is paused after a work error and will retry in about {Math.Max(1, (retryAt - updateCounter) / 60)} seconds.";
            }

            // Only the homestead's own zone is used here, so a task that exists only on an
            // assigned main-farm plot is not reported by this status check.
            IReadOnlyList<Point> zone = GetWorkZone(farm, farm, building);
            if (
                !WorkerScheduleLogic.MayStartTrip(
                    Game1.timeOfDay,
                    config.WorkStartTime,
                    config.WorkEndTime
                )
            )
            {
                return $"{workerName} is off duty. Work hours are {config.WorkStartTime}–{config.WorkEndTime}.";
            }
            Chest? supply = buildings.GetRoleChest(building, "Supply");
            Chest? harvest = buildings.GetRoleChest(building, "Harvest");
            if (supply is null || harvest is null)
                return $"{workerName} is idle because a porch chest is missing.";
            if (FarmhandChestAccess.IsBusy(supply) || FarmhandChestAccess.IsBusy(harvest))
                return $"{workerName} is waiting for the porch chests to be available.";

            Farmer owner = GetOwner(farm, building) ?? Game1.MasterPlayer;
            Point frontDoor = WorkerRoutePlanner.GetFrontDoorPoint(building);
            if (
                TryFindTask(
                    farm,
                    zone,
                    frontDoor,
                    owner,
                    supply,
                    harvest,
                    out Point point,
                    out WorkResult found,
                    out bool harvestFull
                )
            )
            {
                return $"{workerName} is ready to {DescribeResult(found)} at tile {point.X}, {point.Y}. Choose Check for Work Now to start immediately.";
            }

            // When no task is found, a full HARVEST chest takes precedence, then a missing tool or
            // seed. The last recorded issue is used only if neither applies.
            string? issue = harvestFull
                ? "The HARVEST chest is full, so mature crops are being left untouched."
                : GetSupplyIssue(farm, zone, supply);
            issue ??= building.modData.GetValueOrDefault("garnovex.HomesteadFarmhands/LastIssue");
            if (issue is not null)
                return $"{workerName} is idle: {issue}";
            return $"{workerName} found no actionable crop work in the assigned area.";
        }

        /// <summary>
        /// Writes one info log line per worker farmhouse. Buildings with a trip get raw trip
        /// telemetry, and the rest get the detailed status. Both kinds are followed by the slot
        /// usage and lock state of the supply and harvest chests.
        /// </summary>
        public void LogAllStatuses()
        {
            if (!Context.IsWorldReady)
            {
                monitor.Log("No save is loaded, so there are no farmhand statuses to report.", LogLevel.Info);
                return;
            }

            List<(Farm Farm, Building Building)> houses = buildings.GetWorkerHouses().ToList();
            if (houses.Count == 0)
            {
                monitor.Log("No Worker Farmhouses were found.", LogLevel.Info);
                return;
            }

            foreach ((Farm farm, Building building) in houses)
            {
                string key = FarmhandData.GetBuildingKey(building);
                string status = activeTrips.TryGetValue(key, out ActiveTrip? trip)
                    ? GetTripTelemetry(building, trip)
                    : GetDetailedStatus(farm, building);
                Chest? supply = buildings.GetRoleChest(building, "Supply");
                Chest? harvest = buildings.GetRoleChest(building, "Harvest");
                status += $"; supplies={GetChestTelemetry(supply)}; harvest={GetChestTelemetry(harvest)}";
                monitor.Log($"Farmhand status [{key}]: {status}", LogLevel.Info);
            }
        }

        /// <summary>
        /// Advances one building's worker by one step and is the only place trips change phase. An
        /// idle building first delivers leftover cargo, otherwise it tries to start a trip. An
        /// active trip counts its timer down and, on arrival, performs or chains work outbound or
        /// deposits cargo on return. Callers must pass the building's own key, and exceptions
        /// propagate to Update or CheckNow.
        /// </summary>
        private void UpdateBuilding(Farm farm, Building building, string key)
        {
            activeTrips.TryGetValue(key, out ActiveTrip? trip);
            // A running trip keeps the farm it was planned on, which can be the main farm rather
            // than the homestead passed in.
            Farm scope = trip?.Farm ?? farm;
            // Cargo in modData can outlive a trip, for example after StopTrip or Reset. It lets
            // MayContinue keep the worker active outside work hours so the crop is still
            // delivered.
            bool needsCarriedHarvestDelivery = HasStoredHarvest(building);
            bool mayStartNewTrip = WorkerScheduleLogic.MayStartTrip(
                Game1.timeOfDay,
                config.WorkStartTime,
                config.WorkEndTime
            );
            // The trip is stopped if the building is under construction or has no paid worker
            // today. Because && binds tighter than ||, it is also stopped when the worker may
            // neither continue nor start a new trip.
            if (
                building.isUnderConstruction(ignoreArchitectural: true)
                || !FarmhandData.WorkerSlots.Any(slot =>
                    FarmhandData.IsPaidToday(building, slot)
                )
                || !WorkerScheduleLogic.MayContinue(trip is not null, needsCarriedHarvestDelivery)
                    && !mayStartNewTrip
            )
            {
                StopTrip(building, key);
                return;
            }

            Chest? supply = buildings.GetRoleChest(building, "Supply");
            Chest? harvest = buildings.GetRoleChest(building, "Harvest");
            if (supply is null || harvest is null)
            {
                building.modData["garnovex.HomesteadFarmhands/LastIssue"] =
                    "The farmhouse supply or harvest chest is missing.";
                StopTrip(building, key);
                return;
            }
            // While either chest's inventory is still replicating, the step is skipped entirely
            // and the trip timer is not decremented. Work therefore pauses rather than acting on a
            // stale item list.
            if (!InventoryReplication.IsSettled(supply) || !InventoryReplication.IsSettled(harvest))
                return;

            if (trip is null)
            {
                // Leftover cargo is delivered at the porch before any new trip begins. Each call
                // makes a single delivery attempt and returns. A full chest leaves the rest in
                // modData for the next pass.
                if (HasStoredHarvest(building))
                {
                    if (FarmhandChestAccess.IsBusy(harvest))
                    {
                        building.modData["garnovex.HomesteadFarmhands/LastIssue"] =
                            "Waiting at the farmhouse for the HARVEST chest to be closed.";
                        return;
                    }
                    WorkResult delivery = TryDeliverStoredHarvest(building, harvest);
                    if (delivery == WorkResult.Harvested)
                        RecordResult(building, delivery);
                    else if (delivery == WorkResult.HarvestBinFull)
                        building.modData["garnovex.HomesteadFarmhands/LastIssue"] =
                            "The HARVEST chest is full; the fieldhand is waiting with the crop.";
                    return;
                }

                TryStartTrip(farm, building, key);
                return;
            }

            // Each processed update subtracts the runtime speed multiplier. For example, 90 ticks
            // at speed 3 arrive after 30 updates. A timer that goes negative still counts as
            // arrived.
            trip.TicksRemaining -= runtime.SpeedMultiplier;
            if (trip.TicksRemaining > 0)
                return;

            Farmer owner = GetOwner(farm, building) ?? Game1.MasterPlayer;
            // Arrival at a field tile. ArrivalRecorded prevents a duplicate target-arrived event
            // when the arrival step is repeated after waiting for a busy chest.
            if (trip.Phase == TripPhase.Outbound)
            {
                if (!trip.ArrivalRecorded)
                {
                    diagnostics.RecordWorkEvent(
                        building,
                        "Farmer",
                        "target-arrived",
                        scope,
                        trip.Target,
                        trip.Target,
                        null,
                        detail: DescribeResult(trip.PlannedResult)
                    );
                    trip.ArrivalRecorded = true;
                }
                if (trip.PlannedResult == WorkResult.Harvested)
                {
                    // Pickup re-validates the crop and chest space, because the tile may have
                    // changed while the worker walked. A null result skips the chaining block and
                    // goes straight to the return trip.
                    Item? harvested = PickupHarvestTask(scope, trip.Target, owner, harvest);
                    if (harvested is not null)
                    {
                        trip.HarvestReady = true;
                        StoreHarvest(building, harvested);
                        trip.HarvestedThisTrip++;
                        trip.CarriedTypes.Add(harvested.QualifiedItemId);
                        diagnostics.RecordWorkEvent(
                            building,
                            "Farmer",
                            "crop-harvested",
                            scope,
                            trip.Target,
                            trip.Target,
                            harvested.QualifiedItemId,
                            harvested.Stack,
                            "Harvest moved into the worker's carried cargo."
                        );
                        // After a successful pickup, the nearest other mature crop from this tile
                        // is sought. Only crops whose harvest item type still fits within
                        // MaximumUniqueItemTypesPerTrip distinct types alongside what is already
                        // carried are considered. If one is found, the worker walks there without
                        // going home.
                        if (
                            TryFindTaskForResult(
                                scope,
                                GetWorkZone(scope, farm, building),
                                trip.Target,
                                owner,
                                supply,
                                harvest,
                                WorkResult.Harvested,
                                out Point maturePoint,
                                out _,
                                trip.CarriedTypes,
                                config.MaximumUniqueItemTypesPerTrip
                            )
                        )
                        {
                            BeginNextPassStep(scope, building, trip, maturePoint, supply);
                            return;
                        }
                    }
                }
                else
                {
                    // A busy supply chest delays the task by IdleSearchInterval ticks instead of
                    // failing it, since tools, seeds and fertilizer are taken straight from that
                    // chest.
                    if (FarmhandChestAccess.IsBusy(supply))
                    {
                        trip.TicksRemaining = IdleSearchInterval;
                        building.modData["garnovex.HomesteadFarmhands/LastIssue"] =
                            "Waiting for the SUPPLIES chest to be closed.";
                        return;
                    }
                    WorkResult result = ExecuteNonHarvestTask(
                        scope,
                        trip.Target,
                        trip.PlannedResult,
                        owner,
                        supply
                    );
                    if (result != WorkResult.None)
                    {
                        RecordResult(building, result);
                        trip.CompletedThisPass++;
                        diagnostics.RecordWorkEvent(
                            building,
                            "Farmer",
                            "field-task-completed",
                            scope,
                            trip.Target,
                            trip.Target,
                            null,
                            detail: DescribeResult(result)
                        );
                    }
                    // Only continuous task kinds chain, and only after a success. The next target
                    // is searched from the current tile, so the pass sweeps outward from where the
                    // worker stands. The limit of 2 has no effect here because no carried types
                    // are passed.
                    if (
                        result != WorkResult.None
                        && FieldPassLogic.IsContinuous(trip.PlannedResult)
                        && TryFindTaskForResult(
                            scope,
                            GetWorkZone(scope, farm, building),
                            trip.Target,
                            owner,
                            supply,
                            harvest,
                            trip.PlannedResult,
                            out Point continuingPoint,
                            out _,
                            maximumItemTypes: 2
                        )
                    )
                    {
                        BeginNextPassStep(
                            scope,
                            building,
                            trip,
                            continuingPoint,
                            supply
                        );
                        return;
                    }
                }
                BeginReturnTrip(scope, building, trip);
                return;
            }

            // Back at the porch. A harvest trip deposits its cargo, and a full or busy chest keeps
            // the trip alive, retrying every IdleSearchInterval ticks until space appears.
            if (trip.HarvestReady)
            {
                if (FarmhandChestAccess.IsBusy(harvest))
                {
                    trip.TicksRemaining = IdleSearchInterval;
                    building.modData["garnovex.HomesteadFarmhands/LastIssue"] =
                        "Waiting at the farmhouse for the HARVEST chest to be closed.";
                    return;
                }
                // The cargo description is captured before delivery, because a successful delivery
                // clears the stored cargo that the description reads.
                string cargo = GetCarriedDescription(building);
                WorkResult deposit = TryDeliverStoredHarvest(building, harvest);
                if (deposit == WorkResult.HarvestBinFull)
                {
                    trip.TicksRemaining = IdleSearchInterval;
                    building.modData["garnovex.HomesteadFarmhands/LastIssue"] =
                        "The HARVEST chest is full; the fieldhand is waiting with the crop.";
                    return;
                }
                if (deposit != WorkResult.None)
                {
                    RecordResult(building, deposit);
                    diagnostics.RecordWorkEvent(
                        building,
                        "Farmer",
                        "cargo-deposited",
                        scope,
                        trip.Origin,
                        trip.Origin,
                        null,
                        detail: cargo
                    );
                }
            }
            // Reached both after a deposit and for non-harvest returns. The trip is removed and
            // the worker released.
            FinishTrip(scope, building, key, supply);
        }

        /// <summary>
        /// Starts a trip for an idle building. It first requires both porch chests to exist and be
        /// closed. It then asks the work queue for a GeneralGather or Maintenance slot. If granted,
        /// it searches the homestead scope and then any assigned main-farm plot, restricted to the
        /// granted kind. When nothing matches, the queue entry is deferred with the reason and the
        /// worker released. Otherwise an outbound ActiveTrip is created and its phase, target,
        /// location and start are published to modData.
        /// </summary>
        private void TryStartTrip(Farm farm, Building building, string key)
        {
            Chest? supply = buildings.GetRoleChest(building, "Supply");
            Chest? harvest = buildings.GetRoleChest(building, "Harvest");
            if (supply is null || harvest is null)
            {
                building.modData["garnovex.HomesteadFarmhands/LastIssue"] =
                    "The farmhouse supply or harvest chest is missing.";
                return;
            }
            if (FarmhandChestAccess.IsBusy(supply) || FarmhandChestAccess.IsBusy(harvest))
            {
                building.modData["garnovex.HomesteadFarmhands/LastIssue"] =
                    "Waiting for the supply and harvest chests to be closed.";
                return;
            }
            // A refused acquisition simply waits for a later idle scan. Nothing is recorded and no
            // worker is released here.
            if (
                !workQueue.TryAcquire(
                    building,
                    "Farmer",
                    new HashSet<WorkQueueKind>
                    {
                        WorkQueueKind.GeneralGather,
                        WorkQueueKind.Maintenance,
                    },
                    out WorkQueueKind acquiredKind,
                    out _
                )
            )
            {
                return;
            }

            Farmer owner = GetOwner(farm, building) ?? Game1.MasterPlayer;
            Farm scope = farm;
            IReadOnlyList<Point> zone = GetWorkZone(farm, farm, building);
            Point origin = WorkerRoutePlanner.GetFrontDoorPoint(building);
            Point target = Point.Zero;
            WorkResult result = WorkResult.None;
            bool harvestFull = false;
            bool found = false;

            // Scopes are tried in the order GetWorkScopes yields them, so homestead work always
            // wins over main-farm plot work. A full HARVEST chest seen in any scope is remembered
            // for the issue message.
            foreach ((Farm candidateScope, IReadOnlyList<Point> candidateZone, Point candidateOrigin) in
                GetWorkScopes(farm, building))
            {
                bool scopeHarvestFull;
                if (
                    !TryFindTask(
                        candidateScope,
                        candidateZone,
                        candidateOrigin,
                        owner,
                        supply,
                        harvest,
                        acquiredKind,
                        out Point found_,
                        out WorkResult result_,
                        out scopeHarvestFull
                    )
                )
                {
                    harvestFull |= scopeHarvestFull;
                    continue;
                }

                scope = candidateScope;
                zone = candidateZone;
                origin = candidateOrigin;
                target = found_;
                result = result_;
                found = true;
                break;
            }

            if (!found)
            {
                string? issue = harvestFull
                    ? "The HARVEST chest is full; mature crops were left untouched."
                    : GetSupplyIssue(farm, zone, supply);
                SetIssue(building, issue);
                workQueue.Defer(
                    building,
                    "Farmer",
                    acquiredKind,
                    issue ?? "the live field scan no longer matches this queued phase"
                );
                workforce.Release(building, "Farmer");
                return;
            }

            // The outbound timer comes from the route distance between the scope's start point and
            // the target, converted to ticks by the travel logic. The trip keeps its scope so
            // later steps act on the same map.
            activeTrips[key] = new ActiveTrip
            {
                Target = target,
                Farm = scope,
                Origin = origin,
                PlannedResult = result,
                QueueKind = acquiredKind,
                Phase = TripPhase.Outbound,
                TicksRemaining = WorkerTravelLogic.GetWaypointTravelTicks(
                    WorkerRoutePlanner.GetRouteDistance(
                        scope,
                        origin,
                        target,
                        config.MaximumBuildingDetourTiles
                    ),
                    Game1.tileSize,
                    3
                ),
            };
            building.modData["garnovex.HomesteadFarmhands/WorkerPhase"] = "Outbound";
            building.modData["garnovex.HomesteadFarmhands/WorkerTarget"] = $"{target.X},{target.Y}";
            building.modData[FarmhandData.RoleLocationKey("Farmer")] = scope.NameOrUniqueName;
            building.modData[FarmhandData.RoleStartKey("Farmer")] = $"{origin.X},{origin.Y}";
            // The new trip starts with empty cargo. Only the first item of the upcoming task is
            // published as held; chained steps update it in BeginNextPassStep.
            ClearStoredHarvest(building);
            SetHeldItem(building, result, supply, scope, target);
            building.modData.Remove("garnovex.HomesteadFarmhands/LastIssue");
        }

        /// <summary>
        /// Convenience overload that searches with no queue restriction, so the full FieldPassLogic
        /// priority list is used. GetDetailedStatus relies on it.
        /// </summary>
        private static bool TryFindTask(
            Farm farm,
            IReadOnlyList<Point> zone,
            Point origin,
            Farmer owner,
            Chest supply,
            Chest harvest,
            out Point target,
            out WorkResult result,
            out bool harvestFull
        )
        {
            return TryFindTask(
                farm,
                zone,
                origin,
                owner,
                supply,
                harvest,
                null,
                out target,
                out result,
                out harvestFull
            );
        }

        /// <summary>
        /// Picks the highest-priority kind of work that has at least one valid tile, and returns
        /// that tile and kind. The queue kind narrows the list: GeneralGather allows only
        /// harvesting, Maintenance allows clearing dead crops then watering, and anything else uses
        /// FieldPassLogic.Priorities. A full HARVEST chest found while looking for harvests stops
        /// the search, so lower-priority work is not started when mature crops are being left
        /// behind.
        /// </summary>
        private static bool TryFindTask(
            Farm farm,
            IReadOnlyList<Point> zone,
            Point origin,
            Farmer owner,
            Chest supply,
            Chest harvest,
            WorkQueueKind? queueKind,
            out Point target,
            out WorkResult result,
            out bool harvestFull
        )
        {
            harvestFull = false;
            IReadOnlyList<WorkResult> priorities = queueKind switch
            {
                WorkQueueKind.GeneralGather => new[] { WorkResult.Harvested },
                WorkQueueKind.Maintenance => new[]
                {
                    WorkResult.ClearedDeadCrop,
                    WorkResult.Watered,
                },
                _ => FieldPassLogic.Priorities,
            };
            foreach (WorkResult desired in priorities)
            {
                if (
                    TryFindTaskForResult(
                        farm,
                        zone,
                        origin,
                        owner,
                        supply,
                        harvest,
                        desired,
                        out target,
                        out bool candidateHarvestFull
                    )
                )
                {
                    result = desired;
                    return true;
                }
                harvestFull |= candidateHarvestFull;
                if (desired == WorkResult.Harvested && harvestFull)
                    break;
            }
            target = Point.Zero;
            result = WorkResult.None;
            return false;
        }

        /// <summary>
        /// Finds the first tile in the zone where the desired task can be planned. Tiles are
        /// ordered by travel-logic distance from the origin, then by row, then by column, so ties
        /// resolve top-to-bottom and left-to-right. For example, tiles (11,10) and (10,11) at equal
        /// distance give (11,10) first. harvestFull reports whether any skipped mature crop was
        /// blocked only by chest space.
        /// </summary>
        private static bool TryFindTaskForResult(
            Farm farm,
            IReadOnlyList<Point> zone,
            Point origin,
            Farmer owner,
            Chest supply,
            Chest harvest,
            WorkResult desired,
            out Point target,
            out bool harvestFull,
            ISet<string>? carriedTypes = null,
            int maximumItemTypes = 2
        )
        {
            harvestFull = false;
            IEnumerable<Point> candidates = zone
                .OrderBy(point => WorkerTravelLogic.GetTileDistance(
                    origin.X,
                    origin.Y,
                    point.X,
                    point.Y
                ))
                .ThenBy(point => point.Y)
                .ThenBy(point => point.X);
            foreach (Point point in candidates)
            {
                // When carried types are given, a harvest candidate is skipped if adding its item
                // type would exceed the distinct-type limit. Types already carried are allowed for
                // the check.
                if (desired == WorkResult.Harvested && carriedTypes is not null)
                {
                    string? candidateType = GetHarvestItemType(farm, point);
                    if (!WorkforceLogic.CanAddItemType(
                            carriedTypes,
                            candidateType,
                            maximumItemTypes
                        ))
                    {
                        continue;
                    }
                }

                if (CanPlanTask(farm, point, desired, owner, supply, harvest, out bool fullAtPoint))
                {
                    target = point;
                    return true;
                }
                harvestFull |= fullAtPoint;
            }
            target = Point.Zero;
            return false;
        }

        /// <summary>
        /// Returns the qualified item id a crop on this tile would yield, or null when there is no
        /// hoed soil, no crop or no harvest id. The id is created as an item so the comparison with
        /// carried types uses the same qualified form that StoreHarvest records.
        /// </summary>
        private static string? GetHarvestItemType(Farm farm, Point point)
        {
            if (
                !farm.terrainFeatures.TryGetValue(
                    point.ToVector2(),
                    out TerrainFeature? terrain
                )
                || terrain is not HoeDirt dirt
                || dirt.crop is null
            )
            {
                return null;
            }
            string? id = dirt.crop.GetData()?.HarvestItemId;
            return id is null
                ? null
                : ItemRegistry.Create(id, 1, 0, allowNull: false).QualifiedItemId;
        }

        /// <summary>
        /// Read-only check of whether the desired task applies to a tile right now. Tiles that are
        /// off the map or hold an object or building are always rejected. Empty soil accepts
        /// fertilizer only when unfertilized, or a seed that can be planted there. Soil with a crop
        /// accepts clearing if dead, harvesting if ripe and the chest can take it, and watering if
        /// alive, dry and a watering can is stocked. Bare ground accepts only hoeing, and only when
        /// diggable and a hoe is stocked.
        /// </summary>
        private static bool CanPlanTask(
            Farm farm,
            Point point,
            WorkResult desired,
            Farmer owner,
            Chest supply,
            Chest harvest,
            out bool harvestFull
        )
        {
            harvestFull = false;
            Vector2 tile = point.ToVector2();
            if (
                !farm.isTileOnMap(tile)
                || farm.Objects.ContainsKey(tile)
                || farm.buildings.Any(candidate => candidate.occupiesTile(point.X, point.Y))
            )
            {
                return false;
            }
            if (farm.terrainFeatures.TryGetValue(tile, out TerrainFeature? terrain))
            {
                if (terrain is not HoeDirt dirt)
                    return false;
                if (dirt.crop is null)
                {
                    if (desired == WorkResult.Fertilized)
                    {
                        return string.IsNullOrEmpty(dirt.fertilizer.Value)
                            && FindItem(supply, IsSoilFertilizer)
                                is not null;
                    }
                    return desired == WorkResult.Planted
                        && FindPlantableSeed(supply, farm, point) is not null;
                }
                if (desired == WorkResult.ClearedDeadCrop)
                    return dirt.crop.dead.Value;
                // The harvest is generated here only to test chest space. Because CreateHarvest
                // seeds its random source from the day and tile, the later real pickup on the same
                // day should produce the same stack and quality.
                if (desired == WorkResult.Harvested && IsHarvestable(dirt.crop))
                {
                    Item? candidate = CreateHarvest(dirt.crop, dirt, tile, owner);
                    harvestFull = candidate is not null && !CanAccept(harvest, candidate);
                    return candidate is not null && !harvestFull;
                }
                return desired == WorkResult.Watered
                    && !dirt.crop.dead.Value
                    && dirt.state.Value == HoeDirt.dry
                    && HasTool<WateringCan>(supply);
            }

            return desired == WorkResult.Hoed
                && HasTool<Hoe>(supply)
                && farm.doesTileHaveProperty(point.X, point.Y, "Diggable", "Back") is not null;
        }

        /// <summary>
        /// Performs a planned non-harvest task on arrival, rechecking every condition because the
        /// tile may have changed during travel. It returns the task that was actually done, or None
        /// when the tile no longer qualifies or the needed item is gone. Consumables are taken from
        /// the supply chest only after the world change succeeds.
        /// </summary>
        private WorkResult ExecuteNonHarvestTask(
            Farm farm,
            Point point,
            WorkResult planned,
            Farmer owner,
            Chest supply
        )
        {
            Vector2 tile = point.ToVector2();
            if (
                !farm.isTileOnMap(tile)
                || farm.Objects.ContainsKey(tile)
                || farm.buildings.Any(candidate => candidate.occupiesTile(point.X, point.Y))
            )
            {
                return WorkResult.None;
            }
            if (farm.terrainFeatures.TryGetValue(tile, out TerrainFeature? terrain))
            {
                if (terrain is not HoeDirt dirt)
                    return WorkResult.None;
                if (planned == WorkResult.ClearedDeadCrop && dirt.crop?.dead.Value == true)
                {
                    dirt.destroyCrop(true);
                    return WorkResult.ClearedDeadCrop;
                }
                if (planned == WorkResult.Watered)
                {
                    Crop? crop = dirt.crop;
                    if (crop is not null && !crop.dead.Value && dirt.state.Value == HoeDirt.dry)
                    {
                        WateringCan? can = FindTool<WateringCan>(supply);
                        if (can is not null)
                        {
                            // WateringCanLogic decides the new water level from the current and
                            // maximum amounts, and that value is written back to the can in the
                            // chest. The soil becomes watered in the same step.
                            WaterUseResult water = WateringCanLogic.UseOne(
                                can.WaterLeft,
                                can.waterCanMax
                            );
                            can.WaterLeft = water.WaterLeft;
                            dirt.state.Value = HoeDirt.watered;
                            return WorkResult.Watered;
                        }
                    }
                }
                if (
                    planned == WorkResult.Fertilized
                    && dirt.crop is null
                    && string.IsNullOrEmpty(dirt.fertilizer.Value)
                )
                {
                    Item? fertilizer = FindItem(supply, IsSoilFertilizer);
                    if (fertilizer is not null)
                    {
                        dirt.fertilizer.Value = fertilizer.QualifiedItemId;
                        ConsumeOne(supply, fertilizer);
                        return WorkResult.Fertilized;
                    }
                }
                if (planned == WorkResult.Planted && dirt.crop is null)
                {
                    Item? seed = FindPlantableSeed(supply, farm, point);
                    if (
                        seed is not null
                        && dirt.plant(seed.ItemId, owner, isFertilizer: false)
                    )
                    {
                        ConsumeOne(supply, seed);
                        return WorkResult.Planted;
                    }
                }
                return WorkResult.None;
            }
            if (
                planned == WorkResult.Hoed
                && HasTool<Hoe>(supply)
                && farm.doesTileHaveProperty(point.X, point.Y, "Diggable", "Back") is not null
            )
            {
                // New soil is added dry. A separate later pass is needed to plant, fertilize or
                // water it.
                farm.terrainFeatures.Add(tile, new HoeDirt(HoeDirt.dry, farm));
                farm.playSound("hoeHit");
                return WorkResult.Hoed;
            }
            return WorkResult.None;
        }

        /// <summary>
        /// Actually harvests a ripe crop and returns the produced item, or null if the tile no
        /// longer holds a harvestable crop or the HARVEST chest cannot fit the item. The item is
        /// not placed in any chest. A regrowing crop is reset to its regrow countdown so
        /// IsHarvestable rejects it until the countdown reaches zero. A single-harvest crop is
        /// destroyed.
        /// </summary>
        private static Item? PickupHarvestTask(
            Farm farm,
            Point point,
            Farmer owner,
            Chest harvest
        )
        {
            Vector2 tile = point.ToVector2();
            if (
                !farm.terrainFeatures.TryGetValue(tile, out TerrainFeature? terrain)
                || terrain is not HoeDirt dirt
                || dirt.crop is null
                || !IsHarvestable(dirt.crop)
            )
            {
                return null;
            }
            Item? planned = CreateHarvest(dirt.crop, dirt, tile, owner);
            if (planned is null || !CanAccept(harvest, planned))
                return null;
            if (dirt.crop.RegrowsAfterHarvest())
            {
                dirt.crop.fullyGrown.Value = true;
                dirt.crop.dayOfCurrentPhase.Value = dirt.crop.GetData()?.RegrowDays ?? 0;
            }
            else
            {
                dirt.destroyCrop(true);
            }
            return planned;
        }

        /// <summary>
        /// Appends the item to the carried cargo list in modData. Entries are encoded as
        /// id,stack,quality and joined with a vertical bar. The single CarriedItem, CarriedStack
        /// and CarriedQuality keys are overwritten with the newest item.
        /// </summary>
        private static void StoreHarvest(Building building, Item item)
        {
            List<CarriedHarvest> cargo = ParseStoredHarvest(building);
            cargo.Add(new CarriedHarvest(item.QualifiedItemId, item.Stack, item.Quality));
            building.modData["garnovex.HomesteadFarmhands/CarriedItems"] = string.Join(
                '|',
                cargo.Select(entry => $"{entry.ItemId},{entry.Stack},{entry.Quality}")
            );
            building.modData["garnovex.HomesteadFarmhands/CarriedItem"] = item.QualifiedItemId;
            building.modData["garnovex.HomesteadFarmhands/CarriedStack"] = item.Stack.ToString();
            building.modData["garnovex.HomesteadFarmhands/CarriedQuality"] = item.Quality.ToString();
        }

        private static bool HasStoredHarvest(Building building)
        {
            return ParseStoredHarvest(building).Count > 0;
        }

        /// <summary>
        /// Moves carried cargo into the HARVEST chest in the order it was picked up. If an entry
        /// fails the space check, that entry and all later ones are kept. If addItem returns a
        /// remainder, the remainder plus later entries are kept. Either case returns
        /// HarvestBinFull. Only when every entry fits is the cargo cleared and Harvested returned.
        /// Empty cargo returns None.
        /// </summary>
        private static WorkResult TryDeliverStoredHarvest(Building building, Chest harvest)
        {
            List<CarriedHarvest> cargo = ParseStoredHarvest(building);
            if (cargo.Count == 0)
                return WorkResult.None;

            for (int entryIndex = 0; entryIndex < cargo.Count; entryIndex++)
            {
                CarriedHarvest entry = cargo[entryIndex];
                Item item = ItemRegistry.Create(entry.ItemId, entry.Stack, entry.Quality);
                if (!CanAccept(harvest, item))
                {
                    WriteStoredHarvest(building, cargo.Skip(entryIndex));
                    return WorkResult.HarvestBinFull;
                }

                Item? remainder = harvest.addItem(item);
                if (remainder is not null)
                {
                    List<CarriedHarvest> remaining =
                        new() { new CarriedHarvest(remainder.QualifiedItemId, remainder.Stack, remainder.Quality) };
                    remaining.AddRange(cargo.Skip(entryIndex + 1));
                    WriteStoredHarvest(building, remaining);
                    return WorkResult.HarvestBinFull;
                }
            }

            ClearStoredHarvest(building);
            return WorkResult.Harvested;
        }

        private static void ClearStoredHarvest(Building building)
        {
            building.modData.Remove("garnovex.HomesteadFarmhands/CarriedItem");
            building.modData.Remove("garnovex.HomesteadFarmhands/CarriedStack");
            building.modData.Remove("garnovex.HomesteadFarmhands/CarriedQuality");
            building.modData.Remove("garnovex.HomesteadFarmhands/CarriedItems");
        }

        /// <summary>
        /// Decodes the cargo list written by StoreHarvest and WriteStoredHarvest. Malformed
        /// segments are dropped, and a stack below 1 becomes 1. If the list yields nothing, a
        /// single entry is rebuilt from the CarriedItem keys, with stack 1 and quality 0 as
        /// defaults. For example, "x,3,1|bad|y,0,2" gives x with stack 3 and quality 1, and y with
        /// stack 1 and quality 2.
        /// </summary>
        private static List<CarriedHarvest> ParseStoredHarvest(Building building)
        {
            List<CarriedHarvest> entries = new();
            string? encoded = building.modData.GetValueOrDefault("garnovex.HomesteadFarmhands/CarriedItems");
            if (!string.IsNullOrWhiteSpace(encoded))
            {
                foreach (
                    string part in encoded.Split('|', StringSplitOptions.RemoveEmptyEntries)
                )
                {
                    string[] fields = part.Split(',', 3);
                    if (
                        fields.Length == 3
                        && int.TryParse(fields[1], out int packedStack)
                        && int.TryParse(fields[2], out int packedQuality)
                    )
                    {
                        entries.Add(
                            new CarriedHarvest(
                                fields[0],
                                Math.Max(1, packedStack),
                                packedQuality
                            )
                        );
                    }
                }
            }

            if (entries.Count == 0)
            {
                string? itemId = building.modData.GetValueOrDefault(
                    "garnovex.HomesteadFarmhands/CarriedItem"
                );
                if (itemId is not null)
                {
                    int stack = int.TryParse(
                        building.modData.GetValueOrDefault(
                            "garnovex.HomesteadFarmhands/CarriedStack"
                        ),
                        out int parsedStack
                    )
                        ? Math.Max(1, parsedStack)
                        : 1;
                    int quality = int.TryParse(
                        building.modData.GetValueOrDefault(
                            "garnovex.HomesteadFarmhands/CarriedQuality"
                        ),
                        out int parsedQuality
                    )
                        ? parsedQuality
                        : 0;
                    entries.Add(new CarriedHarvest(itemId, stack, quality));
                }
            }
            return entries;
        }

        /// <summary>
        /// Rewrites cargo after a partial delivery. An empty sequence clears every cargo key.
        /// Otherwise the list is encoded, and the single-item keys mirror the first remaining entry
        /// rather than the newest.
        /// </summary>
        private static void WriteStoredHarvest(Building building, IEnumerable<CarriedHarvest> entries)
        {
            List<CarriedHarvest> cargo = entries.ToList();
            if (cargo.Count == 0)
            {
                ClearStoredHarvest(building);
                return;
            }
            building.modData["garnovex.HomesteadFarmhands/CarriedItems"] = string.Join(
                '|',
                cargo.Select(entry => $"{entry.ItemId},{entry.Stack},{entry.Quality}")
            );
            CarriedHarvest first = cargo[0];
            building.modData["garnovex.HomesteadFarmhands/CarriedItem"] = first.ItemId;
            building.modData["garnovex.HomesteadFarmhands/CarriedStack"] = first.Stack.ToString();
            building.modData["garnovex.HomesteadFarmhands/CarriedQuality"] = first.Quality.ToString();
        }

        /// <summary>
        /// Switches the trip to its return leg, timing the walk from the last target back to the
        /// trip's origin over the same route planner.
        /// </summary>
        private void BeginReturnTrip(Farm farm, Building building, ActiveTrip trip)
        {
            Point origin = trip.Origin;
            trip.Phase = TripPhase.Returning;
            trip.TicksRemaining = WorkerTravelLogic.GetWaypointTravelTicks(
                WorkerRoutePlanner.GetRouteDistance(farm, trip.Target, origin, config.MaximumBuildingDetourTiles),
                Game1.tileSize,
                3
            );
            building.modData["garnovex.HomesteadFarmhands/WorkerPhase"] = "Returning";
            building.modData["garnovex.HomesteadFarmhands/WorkerTarget"] = $"{origin.X},{origin.Y}";
        }

        /// <summary>
        /// Moves an outbound trip to another tile without returning home. The walk is timed from
        /// the previous target. ArrivalRecorded is reset so the next arrival is logged. The held
        /// item is recomputed for the new tile because a plantable seed can differ per tile.
        /// </summary>
        private void BeginNextPassStep(
            Farm farm,
            Building building,
            ActiveTrip trip,
            Point nextTarget,
            Chest supply
        )
        {
            Point previousTarget = trip.Target;
            trip.Target = nextTarget;
            trip.ArrivalRecorded = false;
            trip.TicksRemaining = WorkerTravelLogic.GetWaypointTravelTicks(
                WorkerRoutePlanner.GetRouteDistance(
                    farm,
                    previousTarget,
                    nextTarget,
                    config.MaximumBuildingDetourTiles
                ),
                Game1.tileSize,
                3
            );
            building.modData["garnovex.HomesteadFarmhands/WorkerPhase"] = "WorkingPass";
            building.modData["garnovex.HomesteadFarmhands/WorkerTarget"] = $"{nextTarget.X},{nextTarget.Y}";
            SetHeldItem(
                building,
                trip.PlannedResult,
                supply,
                farm,
                nextTarget
            );
        }

        /// <summary>
        /// Ends a completed trip. It clears the same state as StopTrip, then replaces LastIssue
        /// with any missing-supply warning for the building's zone. The warning is cleared when
        /// supplies suffice.
        /// </summary>
        private void FinishTrip(Farm farm, Building building, string key, Chest supply)
        {
            activeTrips.Remove(key);
            workforce.Release(building, "Farmer");
            building.modData.Remove("garnovex.HomesteadFarmhands/WorkerPhase");
            building.modData.Remove("garnovex.HomesteadFarmhands/WorkerTarget");
            building.modData.Remove("garnovex.HomesteadFarmhands/WorkerHeldItem");
            building.modData.Remove(FarmhandData.RoleLocationKey("Farmer"));
            building.modData.Remove(FarmhandData.RoleStartKey("Farmer"));
            SetIssue(
                building,
                GetSupplyIssue(farm, GetWorkZone(farm, buildings.GetParentFarm(building) ?? farm, building), supply)
            );
        }

        /// <summary>
        /// Ends a trip without recording work. Cargo keys are untouched, so anything already picked
        /// up is delivered on a later idle pass.
        /// </summary>
        private void StopTrip(Building building, string key)
        {
            activeTrips.Remove(key);
            workforce.Release(building, "Farmer");
            building.modData.Remove("garnovex.HomesteadFarmhands/WorkerPhase");
            building.modData.Remove("garnovex.HomesteadFarmhands/WorkerTarget");
            building.modData.Remove("garnovex.HomesteadFarmhands/WorkerHeldItem");
            building.modData.Remove(FarmhandData.RoleLocationKey("Farmer"));
            building.modData.Remove(FarmhandData.RoleStartKey("Farmer"));
        }

        /// <summary>
        /// Increments today's count for the completed task in the serialized report, refreshes the
        /// report date and clears LastIssue because work has progressed.
        /// </summary>
        private static void RecordResult(Building building, WorkResult completed)
        {
            WorkReport report = WorkReport.Parse(
                building.modData.GetValueOrDefault("garnovex.HomesteadFarmhands/Report")
            );
            report.Add(completed);
            building.modData["garnovex.HomesteadFarmhands/ReportDate"] = GetDateKey();
            building.modData["garnovex.HomesteadFarmhands/Report"] = report.ToString();
            building.modData.Remove("garnovex.HomesteadFarmhands/LastIssue");
        }

        private static void SetIssue(Building building, string? issue)
        {
            if (string.IsNullOrWhiteSpace(issue))
                building.modData.Remove("garnovex.HomesteadFarmhands/LastIssue");
            else
                building.modData["garnovex.HomesteadFarmhands/LastIssue"] = issue;
        }

        /// <summary>
        /// A crop is ready when it is alive, has a harvest item, and has reached the last phase
        /// index, which is the phaseDays count minus one. A non-regrowing crop is then ready at
        /// once. A regrowing crop also needs its day-in-phase countdown at zero or below, which
        /// PickupHarvestTask resets after each harvest.
        /// </summary>
        internal static bool IsHarvestable(Crop crop)
        {
            if (crop.dead.Value)
                return false;
            CropData? data = crop.GetData();
            if (data is null || string.IsNullOrEmpty(data.HarvestItemId))
                return false;

            int finalPhase = crop.phaseDays.Count - 1;
            if (crop.currentPhase.Value < finalPhase)
                return false;
            if (!crop.RegrowsAfterHarvest())
                return crop.fullyGrown.Value || crop.currentPhase.Value >= finalPhase;
            return crop.dayOfCurrentPhase.Value <= 0;
        }

        /// <summary>
        /// Generates the item a harvest would yield. The random source is seeded from the day/save
        /// and the tile, so repeated calls for one tile on one day agree. The stack lies between
        /// the minimum and maximum stack, with the maximum raised by farming level. A repeated
        /// extra-harvest chance can add up to 100 more.
        /// </summary>
        internal static Item? CreateHarvest(
            Crop crop,
            HoeDirt dirt,
            Vector2 tile,
            Farmer owner
        )
        {
            CropData? data = crop.GetData();
            if (data is null || string.IsNullOrEmpty(data.HarvestItemId))
                return null;
            Random random = Utility.CreateDaySaveRandom(
                (double)(tile.X * 1000f),
                tile.Y
            );
            int minimum = Math.Max(1, data.HarvestMinStack);
            int maximum = Math.Max(minimum, data.HarvestMaxStack)
                + (int)(owner.FarmingLevel * data.HarvestMaxIncreasePerFarmingLevel);
            int stack = random.Next(minimum, maximum + 1);
            for (int extra = 0; extra < 100; extra++)
            {
                if (data.ExtraHarvestChance <= 0 || random.NextDouble() >= data.ExtraHarvestChance)
                    break;
                stack++;
            }

            int fertilizer = dirt.GetFertilizerQualityBoostLevel();
            // For example, farming level 10 with no fertilizer boost gives 0.2 + 0 + 0.01 = 0.21.
            // A boost of 2 at level 10 gives 0.2 + 0.4 + 0.01 = 0.61. The second chance is double
            // the first but capped at 0.75.
            double goldChance =
                0.2 * (owner.FarmingLevel / 10.0)
                + 0.2 * fertilizer * ((owner.FarmingLevel + 2.0) / 12.0)
                + 0.01;
            double silverChance = Math.Min(0.75, goldChance * 2.0);
            int quality;
            // Quality is picked as 4, 2, 1 or 0 by successive random draws. A boost of 3 or more
            // both allows quality 4 and guarantees at least 1. The result is clamped to the crop
            // data's quality range; with no maximum set, only the minimum applies.
            if (fertilizer >= 3 && random.NextDouble() < goldChance / 2.0)
                quality = 4;
            else if (random.NextDouble() < goldChance)
                quality = 2;
            else if (random.NextDouble() < silverChance || fertilizer >= 3)
                quality = 1;
            else
                quality = 0;

            int qualityMinimum = data.HarvestMinQuality;
            int qualityMaximum = data.HarvestMaxQuality ?? quality;
            quality = Math.Clamp(quality, qualityMinimum, Math.Max(qualityMinimum, qualityMaximum));
            return ItemRegistry.Create(data.HarvestItemId, stack, quality);
        }

        /// <summary>
        /// Predicts whether a whole stack fits. Any busy chest is rejected. Room left in matching
        /// stacks is subtracted first, then the rest must fit in empty slots at the item's maximum
        /// stack size. For example, 150 items against one stack with 99 free room leaves 51, which
        /// needs at least one empty slot. Multiplication uses long to avoid overflow.
        /// </summary>
        internal static bool CanAccept(Chest chest, Item item)
        {
            if (FarmhandChestAccess.IsBusy(chest))
                return false;
            int remaining = item.Stack;
            foreach (Item existing in chest.Items.Where(existing => existing is not null && existing.canStackWith(item)))
                remaining -= Math.Max(0, existing.maximumStackSize() - existing.Stack);
            if (remaining <= 0)
                return true;
            int used = chest.Items.Count(existing => existing is not null);
            return ((long)Math.Max(0, chest.GetActualCapacity() - used)
                * Math.Max(1, item.maximumStackSize())) >= remaining;
        }

        private static bool HasTool<TTool>(Chest chest)
            where TTool : Tool
        {
            return chest.Items.Any(item => item is TTool);
        }

        private static TTool? FindTool<TTool>(Chest chest)
            where TTool : Tool
        {
            return chest.Items.OfType<TTool>().FirstOrDefault();
        }

        /// <summary>A fertilizer for soil: tree fertilizer shares the category but does nothing on crop soil.</summary>
        internal static bool IsSoilFertilizer(Item item)
        {
            return item.Category == StardewValley.Object.fertilizerCategory && item.QualifiedItemId != ItemRegistry.type_object + "805";
        }

        /// <summary>
        /// Returns the first non-empty chest item matching the predicate, skipping null slots and
        /// zero stacks.
        /// </summary>
        private static Item? FindItem(Chest chest, Func<Item, bool> predicate)
        {
            return chest.Items.FirstOrDefault(item =>
                item is not null && item.Stack > 0 && predicate(item)
            );
        }

        /// <summary>
        /// Finds a seed that the location accepts on this exact tile. Season and tile rules are
        /// left entirely to CanPlantSeedsHere.
        /// </summary>
        internal static Item? FindPlantableSeed(
            Chest chest,
            GameLocation location,
            Point point
        )
        {
            return FindItem(
                chest,
                item =>
                    item.Category == StardewValley.Object.SeedsCategory
                    && location.CanPlantSeedsHere(
                        item.ItemId,
                        point.X,
                        point.Y,
                        false,
                        out string _
                    )
            );
        }

        /// <summary>
        /// Takes one unit from a chest stack, removes the item when it reaches zero, and compacts
        /// null slots left in the item list.
        /// </summary>
        private static void ConsumeOne(Chest chest, Item item)
        {
            item.Stack--;
            if (item.Stack <= 0)
                chest.Items.Remove(item);
            chest.clearNulls();
        }

        /// <summary>
        /// Publishes the item the worker is shown holding for a task, or removes the key when the
        /// task uses no supply item, such as harvesting or clearing.
        /// </summary>
        private static void SetHeldItem(
            Building building,
            WorkResult result,
            Chest supply,
            Farm farm,
            Point target
        )
        {
            Item? held = result switch
            {
                WorkResult.Hoed => FindTool<Hoe>(supply),
                WorkResult.Planted => FindPlantableSeed(supply, farm, target),
                WorkResult.Fertilized => FindItem(supply, IsSoilFertilizer),
                WorkResult.Watered => FindTool<WateringCan>(supply),
                _ => null,
            };
            if (held is null)
                building.modData.Remove("garnovex.HomesteadFarmhands/WorkerHeldItem");
            else
                building.modData["garnovex.HomesteadFarmhands/WorkerHeldItem"] = held.QualifiedItemId;
        }

        /// <summary>
        /// Scans the zone for the first missing supply. Bare workable ground needs a hoe, a dry
        /// living crop needs a watering can, and empty soil needs at least one seed plantable
        /// there. Checks run in that order, so only the first missing supply is reported. A zone
        /// needing nothing, or fully stocked, returns null.
        /// </summary>
        private static string? GetSupplyIssue(
            Farm farm,
            IReadOnlyList<Point> zone,
            Chest supply
        )
        {
            bool needsHoe = false;
            bool needsWater = false;
            bool needsSeed = false;
            bool hasSeed = false;
            foreach (Point point in zone)
            {
                Vector2 tile = point.ToVector2();
                if (!WorkArea.IsWorkable(farm, point))
                    continue;
                if (!farm.terrainFeatures.TryGetValue(tile, out TerrainFeature? terrain))
                {
                    needsHoe = true;
                    continue;
                }
                if (terrain is HoeDirt dirt)
                {
                    needsWater |= dirt.crop is not null
                        && !dirt.crop.dead.Value
                        && dirt.state.Value == HoeDirt.dry;
                    if (dirt.crop is null)
                    {
                        needsSeed = true;
                        hasSeed |= FindPlantableSeed(supply, farm, point) is not null;
                    }
                }
            }
            if (needsHoe && !HasTool<Hoe>(supply))
                return "The SUPPLIES chest needs a hoe.";
            if (needsWater && !HasTool<WateringCan>(supply))
                return "The SUPPLIES chest needs a watering can.";
            if (needsSeed && !hasSeed)
                return "The SUPPLIES chest needs seeds which can be planted here in the current season.";
            return null;
        }

        /// <summary>
        /// Resolves the owning player by parsing an owner id from the farm's modData first, then
        /// the building's hire record. It returns null when neither parses or no connected farmer
        /// has that id; callers then fall back to the master player.
        /// </summary>
        private static Farmer? GetOwner(Farm farm, Building building)
        {
            long id;
            if (
                !long.TryParse(
                    farm.modData.GetValueOrDefault("dortatro.QuantumFarm/OwnerId")
                        ?? building.modData.GetValueOrDefault(
                            "garnovex.HomesteadFarmhands/HiredBy"
                        ),
                    out id
                )
            )
            {
                return null;
            }
            return Game1.getAllFarmers().FirstOrDefault(farmer =>
                farmer.UniqueMultiplayerID == id
            );
        }

        /// <summary>
        /// Yields where the worker may search, in priority order. The homestead zone from the porch
        /// always comes first. The owner's main-farm plot follows only when the homestead is not
        /// the main farm and the owner's plot assignment parses to 1 through 12. That plot's start
        /// point is computed from the plot's top row.
        /// </summary>
        private static IEnumerable<(Farm Farm, IReadOnlyList<Point> Zone, Point Origin)>
            GetWorkScopes(Farm homestead, Building building)
        {
            yield return (
                homestead,
                GetWorkZone(homestead, homestead, building),
                WorkerRoutePlanner.GetFrontDoorPoint(building)
            );

            Farmer? owner = GetOwner(homestead, building);
            Farm mainFarm = Game1.getFarm();
            if (
                owner is null
                || mainFarm == homestead
                || !int.TryParse(
                    owner.modData.GetValueOrDefault(
                        "dortatro.QuantumFarm/MainFarmPlotAssignment"
                    ),
                    out int plot
                ) || plot < 1 || plot > 12
            )
            {
                yield break;
            }

            // Plot rows are stacked vertically. For example, plot 3 starts at twice
            // MainFarmPlotHeight.
            int top = (plot - 1) * GardenerScopeLogic.MainFarmPlotHeight;
            yield return (
                mainFarm,
                GetWorkZone(mainFarm, homestead, building),
                new Point(21, top + 16)
            );
        }

        /// <summary>
        /// Returns the workable tiles a worker may use in a scope. A configured field zone applies
        /// only to the homestead itself. On the main farm with an assigned plot, the scan covers
        /// that plot's rows and columns 5 through 38, clipped to the map. Otherwise the whole map
        /// is scanned. A scope without a loaded map yields an empty list.
        /// </summary>
        private static IReadOnlyList<Point> GetWorkZone(
            Farm scope,
            Farm homestead,
            Building building
        )
        {
            IReadOnlyList<Point> configured = FarmhandData.ParsePoints(
                building.modData.GetValueOrDefault("garnovex.HomesteadFarmhands/FieldZone")
            );
            if (scope == homestead && configured.Count > 0)
                return configured;

            int mapWidth = scope.Map?.Layers[0].LayerWidth ?? 0;
            int mapHeight = scope.Map?.Layers[0].LayerHeight ?? 0;
            int top = 0;
            int bottom = mapHeight;
            int left = 0;
            int right = mapWidth;
            if (scope == Game1.getFarm())
            {
                Farmer? owner = GetOwner(homestead, building);
                if (
                    owner is not null
                    && int.TryParse(
                        owner.modData.GetValueOrDefault(
                            "dortatro.QuantumFarm/MainFarmPlotAssignment"
                        ),
                        out int plot
                    )
                )
                {
                    top = Math.Max(0, (plot - 1) * GardenerScopeLogic.MainFarmPlotHeight);
                    bottom = Math.Min(mapHeight, top + GardenerScopeLogic.MainFarmPlotHeight);
                    left = Math.Min(mapWidth, 5);
                    right = Math.Min(mapWidth, 39);
                }
            }

            List<Point> points = new();
            for (int y = top; y < bottom; y++)
            {
                for (int x = left; x < right; x++)
                {
                    Point point = new(x, y);
                    if (!WorkArea.IsWorkable(scope, point))
                        continue;
                    points.Add(point);
                }
            }
            return points;
        }

        /// <summary>
        /// Builds a key from year, season and day of month, so it differs on each in-game day of a
        /// save.
        /// </summary>
        private static string GetDateKey()
        {
            return $"{Game1.year}:{Game1.currentSeason}:{Game1.dayOfMonth}";
        }

        private static string DescribeResult(WorkResult result)
        {
            return result switch
            {
                WorkResult.Harvested => "harvest a crop",
                WorkResult.ClearedDeadCrop => "clear a dead crop",
                WorkResult.Watered => "water a crop",
                WorkResult.Fertilized => "fertilize soil",
                WorkResult.Planted => "plant a seed",
                WorkResult.Hoed => "hoe soil",
                _ => "perform field work",
            };
        }

        /// <summary>
        /// Formats an active trip for logging. Seconds are ticks divided by 60 times the speed
        /// multiplier; for example, 180 ticks at speed 2 read as 1.5 s. A returning trip reports
        /// the porch door rather than its stored origin.
        /// </summary>
        private string GetTripTelemetry(Building building, ActiveTrip trip)
        {
            Point destination = trip.Phase == TripPhase.Outbound
                ? trip.Target
                : WorkerRoutePlanner.GetFrontDoorPoint(building);
            double seconds = trip.TicksRemaining / (60.0
                * Math.Max(1, runtime.SpeedMultiplier));
            return
                $"phase={trip.Phase}, destination={destination.X},{destination.Y}, remainingTicks={trip.TicksRemaining} "
                + $"(~{seconds:0.0}s), task={DescribeResult(trip.PlannedResult)}, carried={GetCarriedDescription(building)}, "
                + $"passCompleted={trip.CompletedThisPass}, speed={runtime.SpeedMultiplier}x, gameTime={Game1.timeOfDay}";
        }

        private static string GetCarriedDescription(Building building)
        {
            List<CarriedHarvest> cargo = ParseStoredHarvest(building);
            if (cargo.Count == 0)
                return "none";
            return string.Join('+', cargo.Select(item => $"{item.ItemId}x{item.Stack}"));
        }

        private static string GetChestTelemetry(Chest? chest)
        {
            return chest is null
                ? "missing"
                : $"tile={chest.TileLocation.X:0},{chest.TileLocation.Y:0}, locked={chest.GetMutex().IsLocked()}, "
                    + $"items={chest.Items.Count(item => item is not null)}/{chest.GetActualCapacity()}";
        }

        /// <summary>
        /// Turns a serialized report from modData into display text. Missing or empty input gives
        /// the no-work message.
        /// </summary>
        public static string FormatReport(string? raw)
        {
            return WorkReport.Parse(raw).ToDisplayString();
        }

        /// <summary>
        /// Mutable state of one in-flight trip, shared across Update calls. Target changes with
        /// each chained step while Origin stays fixed, so the return leg always ends where the trip
        /// began.
        /// </summary>
        private sealed class ActiveTrip
        {
            public Farm Farm = null!;
            public Point Origin;
            public Point Target;
            public WorkResult PlannedResult;
            public WorkQueueKind QueueKind;
            public TripPhase Phase;
            public int TicksRemaining;
            public bool HarvestReady;
            public bool ArrivalRecorded;
            public int CompletedThisPass;
            public int HarvestedThisTrip;
            /// <summary>
            /// Distinct qualified item ids picked up this trip, checked against the per-trip type
            /// limit when chaining harvests.
            /// </summary>
            public HashSet<string> CarriedTypes { get; } = new(StringComparer.Ordinal);
        }

        private sealed record CarriedHarvest(
            string ItemId,
            int Stack,
            int Quality
        );

        /// <summary>
        /// Counts completed tasks per result. It is serialized as entries of Name=count joined by
        /// semicolons, such as Harvested=3;Watered=2.
        /// </summary>
        private sealed class WorkReport
        {
            private readonly Dictionary<WorkResult, int> counts = new();

            /// <summary>
            /// Unknown result names, non-numeric counts and counts of zero or less are skipped, so
            /// a damaged report loses only those entries.
            /// </summary>
            public static WorkReport Parse(string? value)
            {
                WorkReport report = new();
                if (string.IsNullOrWhiteSpace(value))
                    return report;
                foreach (string part in value.Split(';', StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] fields = part.Split('=', 2);
                    if (
                        fields.Length == 2
                        && Enum.TryParse(fields[0], out WorkResult result)
                        && int.TryParse(fields[1], out int count)
                        && count > 0
                    )
                    {
                        report.counts[result] = count;
                    }
                }
                return report;
            }

            public void Add(WorkResult result)
            {
                counts[result] = counts.GetValueOrDefault(result) + 1;
            }

            /// <summary>
            /// Entries are ordered by enum value so the stored string is stable. ToDisplayString
            /// keeps dictionary order instead.
            /// </summary>
            public override string ToString()
            {
                return counts.Count == 0
                    ? "No work completed yet today."
                    : string.Join(';', counts.OrderBy(pair => pair.Key).Select(pair =>
                        $"{pair.Key}={pair.Value}"));
            }

            public string ToDisplayString()
            {
                return counts.Count == 0
                    ? "No work completed yet today."
                    : string.Join(
                        ", ",
                        counts.Select(pair => $"{pair.Value} {Describe(pair.Key, pair.Value)}")
                    );
            }

            private static string Describe(WorkResult result, int count)
            {
                return result switch
                {
                    WorkResult.Harvested => count == 1 ? "crop delivered" : "crops delivered",
                    WorkResult.Watered => count == 1 ? "crop watered" : "crops watered",
                    WorkResult.Fertilized => count == 1 ? "tile fertilized" : "tiles fertilized",
                    WorkResult.Planted => count == 1 ? "seed planted" : "seeds planted",
                    WorkResult.Hoed => count == 1 ? "tile hoed" : "tiles hoed",
                    WorkResult.ClearedDeadCrop => count == 1 ? "dead crop cleared" : "dead crops cleared",
                    _ => "tasks completed",
                };
            }
        }

        private enum TripPhase
        {
            Outbound,
            Returning,
        }
    }
}
