/*
 * Runs the Crabber role's timed work: one kind of job walks a route of Aquarium entrances, the
 * other moves batches of crab pots through a stage machine. The queue methods build a job, store
 * it in aquariumJobs or crabberJobs under the lodge's building key, and write phase, location,
 * start, target and facing strings into the lodge's modData. The Update methods are meant to run
 * once per tick; each subtracts the runtime speed multiplier from every job's TicksRemaining and
 * acts only when the count reaches zero. Each acting step then sets the next leg's tick count from
 * a route distance, so a worker advances one leg per countdown. Finishing releases the Crabber
 * from the workforce and sets its phase back to InsideLodge.
 */
using Microsoft.Xna.Framework;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.Objects;
using System;
using System.Collections.Generic;
using System.Linq;

namespace HomesteadFarmhands;

internal sealed partial class SupportWorkEngine
{
    /// <summary>
    /// Returns true when an Aquarium job was stored and travel started. Returns false when no
    /// entrance qualifies; in that case it defers the queue item with a reason, writes issue and
    /// report text, and releases the worker.
    /// </summary>
    private bool QueueAquariumJob(
        StardewValley.Farm farm,
        Building lodge,
        Chest supply,
        Chest harvest,
        WorkQueueKind queueKind)
    {
        // TimedMachineGather means collecting tank output; every other kind means fulfilling tank
        // requests. Each scanned item is kept only when its IsOutput flag matches that choice.
        var collectOutputs = queueKind == WorkQueueKind.TimedMachineGather;
        var items = aquariums.ListWork(farm)
            .Where(item => item.IsOutput == collectOutputs)
            .ToList();
        // Output trips are capped by config.MaximumUniqueItemTypesPerTrip distinct ItemIds, while
        // request trips take every item. When the cap drops some items, representedItems.Count
        // falls below items.Count and MoreItemTrips is set on the job.
        var representedItems = collectOutputs
            ? WorkQueueLogic.SelectCollectionTrip(
                items,
                config.MaximumUniqueItemTypesPerTrip,
                item => item.ItemId)
            : items;
        // Only aquariums whose indoor location holds a represented item become stops. The item ids
        // skip blank values, use ordinal comparison, and are later passed to Service only on
        // output trips.
        var locations = representedItems.Select(item => item.Location).ToHashSet();
        var itemIds = representedItems
            .Select(item => item.ItemId)
            .Where(itemId => !string.IsNullOrWhiteSpace(itemId))
            .Cast<string>()
            .ToHashSet(StringComparer.Ordinal);
        var lodgeDoor = WorkerRoutePlanner.GetFrontDoorPoint(lodge);
        // The reachable area is computed once from the lodge door. Any entrance with no action
        // point inside it is counted as blocked, not as a stop.
        var reachable = WorkerRoutePlanner.GetGardenerReachableArea(farm, lodgeDoor);
        var stops = new List<AquariumStop>();
        var blockedEntrances = 0;
        foreach (var aquarium in farm.buildings.Where(AquariumManager.IsAquarium))
        {
            var indoors = aquarium.GetIndoors();
            if (indoors is null || !locations.Contains(indoors))
                continue;
            var front = WorkerRoutePlanner.GetFrontDoorPoint(aquarium);
            if (!GardenerAreaLogic.TryGetActionPoint(
                    reachable,
                    new GardenerPoint(front.X, front.Y),
                    new GardenerPoint(lodgeDoor.X, lodgeDoor.Y),
                    out var actionPoint))
            {
                blockedEntrances++;
                continue;
            }
            stops.Add(new AquariumStop(aquarium, new Point(actionPoint.X, actionPoint.Y)));
        }
        // Stops are ordered nearest first by squared distance from the lodge door, with ties
        // broken by Y and then X. This keeps the walking order deterministic when distances are
        // equal.
        stops = stops
            .OrderBy(stop => Vector2.DistanceSquared(stop.RouteTile.ToVector2(), lodgeDoor.ToVector2()))
            .ThenBy(stop => stop.RouteTile.Y)
            .ThenBy(stop => stop.RouteTile.X)
            .ToList();
        // The reason text tells a blocked entrance apart from an empty match. An empty match
        // happens when the live scan no longer finds work of this phase in any aquarium.
        if (stops.Count == 0)
        {
            var reason = blockedEntrances > 0
                ? $"no reachable Aquarium entrance; skipped {blockedEntrances} blocked building{(blockedEntrances == 1 ? "" : "s")} until the next clock change"
                : "the live Aquarium scan no longer matches this queued phase";
            workQueue.Defer(lodge, "Crabber", queueKind, reason);
            lodge.modData[FarmhandData.RoleIssueKey("Crabber")] = reason;
            lodge.modData[FarmhandData.RoleReportKey("Crabber")] =
                "No Aquarium work was changed.";
            lodge.modData[FarmhandData.RolePhaseKey("Crabber")] = "InsideLodge";
            ClearRoleTravel(lodge, "Crabber");
            workforce.Release(lodge, "Crabber");
            return false;
        }
        // The first leg runs from the lodge door to the first stop's route tile.
        var first = stops[0];
        var job = new AquariumJob(
                farm,
                lodge,
                supply,
                harvest,
                stops,
                queueKind,
                itemIds)
            {
                TicksRemaining = GetFarmTravelTicks(farm, lodgeDoor, first.RouteTile),
                MoreItemTrips = representedItems.Count < items.Count
            };
        // Each lodge has at most one Aquarium job, because assigning under the same key replaces
        // any earlier job.
        aquariumJobs[FarmhandData.GetBuildingKey(lodge)] = job;
        lodge.modData[FarmhandData.RoleReportKey("Crabber")] =
            $"Walking to {stops.Count} Aquarium entrance{(stops.Count == 1 ? "" : "s")} before " +
            $"{(collectOutputs ? "collecting tank output." : "fulfilling tank requests.")}";
        lodge.modData.Remove(FarmhandData.RoleIssueKey("Crabber"));
        SetRoleTravel(lodge, "Crabber", farm, lodgeDoor, first.RouteTile, "WalkingToAquarium");
        return true;
    }

    /// <summary>
    /// The loop iterates over a ToArray copy, so removing a finished job cannot disturb the
    /// enumeration. Each job visits its stops in order and calls Service only once, at the last
    /// stop, for the whole farm. After that it always walks back to the lodge.
    /// </summary>
    private void UpdateAquariumJobs()
    {
        foreach (var (key, job) in aquariumJobs.ToArray())
        {
            // Ticks fall by the speed multiplier rather than by one. For example, 10 ticks at
            // multiplier 3 go 10, 7, 4, 1, -2, so the job acts on the fourth update.
            job.TicksRemaining -= runtime.SpeedMultiplier;
            if (job.TicksRemaining > 0)
                continue;
            var lodgeDoor = WorkerRoutePlanner.GetFrontDoorPoint(job.Lodge);
            // The return leg has ended. If a blocked reason was recorded, the queue item is
            // deferred again; the issue key is cleared only when nothing was blocked.
            if (job.Returning)
            {
                aquariumJobs.Remove(key);
                if (!string.IsNullOrWhiteSpace(job.BlockedReason))
                    workQueue.Defer(job.Lodge, "Crabber", job.QueueKind, job.BlockedReason!);
                workforce.Release(job.Lodge, "Crabber");
                job.Lodge.modData[FarmhandData.RolePhaseKey("Crabber")] = "InsideLodge";
                ClearRoleTravel(job.Lodge, "Crabber");
                job.Lodge.modData[FarmhandData.RoleReportKey("Crabber")] =
                    $"Aquarium route complete: collected {job.Outputs} output item{(job.Outputs == 1 ? "" : "s")} " +
                    $"and fulfilled {job.Requests} request{(job.Requests == 1 ? "" : "s")}." +
                    (job.MoreItemTrips ? " More Aquarium output types remain for a later queue trip." : "") +
                    (string.IsNullOrWhiteSpace(job.BlockedReason)
                        ? ""
                        : " Remaining work is " + job.BlockedReason + ".");
                if (string.IsNullOrWhiteSpace(job.BlockedReason))
                    job.Lodge.modData.Remove(FarmhandData.RoleIssueKey("Crabber"));
                continue;
            }

            var stop = job.Stops[job.Index];
            diagnostics.RecordWorkEvent(
                job.Lodge,
                "Crabber",
                "target-arrived",
                job.Farm,
                stop.RouteTile,
                stop.RouteTile,
                detail: "Reached an Aquarium entrance.");
            // Index moves to the next stop, and the travel time is taken from the previous route
            // tile to the next one.
            if (job.Index + 1 < job.Stops.Count)
            {
                var next = job.Stops[++job.Index];
                job.TicksRemaining = GetFarmTravelTicks(job.Farm, stop.RouteTile, next.RouteTile);
                SetRoleTravel(job.Lodge, "Crabber", job.Farm, stop.RouteTile, next.RouteTile, "WalkingBetweenAquariums");
                continue;
            }
            // While either chest is busy, Index stays on the last stop and a 15-tick retry is set.
            // Each retry passes the arrival event above again, so target-arrived is recorded once
            // per attempt.
            if (FarmhandChestAccess.IsBusy(job.Supply) || FarmhandChestAccess.IsBusy(job.Harvest))
            {
                job.TicksRemaining = 15;
                job.Lodge.modData[FarmhandData.RoleIssueKey("Crabber")] =
                    "Waiting at the Aquarium for the porch chests to be available.";
                continue;
            }
            // The gather flag and the item-id filter are set together, so request trips pass null
            // for the filter.
            var outcome = aquariums.Service(
                job.Farm,
                job.Supply,
                job.Harvest,
                job.QueueKind == WorkQueueKind.TimedMachineGather,
                job.QueueKind == WorkQueueKind.TimedMachineGather ? job.OutputItemIds : null);
            job.Outputs += outcome.Outputs;
            job.Requests += outcome.Requests;
            diagnostics.RecordWorkEvent(
                job.Lodge,
                "Crabber",
                "aquarium-work-completed",
                stop.Building.GetIndoors() ?? job.Farm,
                stop.RouteTile,
                stop.RouteTile,
                itemStack: outcome.Outputs + outcome.Requests,
                detail: $"outputs={outcome.Outputs}, requests={outcome.Requests}, " +
                    $"harvestBlocked={outcome.HarvestBlocked}, supplyBlocked={outcome.SupplyBlocked}");
            // When both counts are nonzero, the HARVEST wording wins. The reason is kept on the
            // job and deferred only once the return leg ends.
            if (outcome.HarvestBlocked > 0 || outcome.SupplyBlocked > 0)
            {
                job.BlockedReason = outcome.HarvestBlocked > 0
                    ? "waiting for room in HARVEST before gathering Aquarium output"
                    : "waiting for the requested Aquarium supplies";
                job.Lodge.modData[FarmhandData.RoleIssueKey("Crabber")] = job.BlockedReason;
            }
            // The worker returns after servicing even when work was blocked.
            job.Returning = true;
            job.TicksRemaining = GetFarmTravelTicks(job.Farm, stop.RouteTile, lodgeDoor);
            SetRoleTravel(job.Lodge, "Crabber", job.Farm, stop.RouteTile, lodgeDoor, "ReturningFromAquarium");
        }
    }

    /// <summary>
    /// Stage flow: DepartingHome leads to an arrival leg, which sets TravelingToPot. TravelingToPot
    /// or BetweenPots leads to service and ServicingPot. After service the job goes to BetweenPots,
    /// LeavingForNextLocation, LeavingForHome or ReturningHome. ReturningHome has no case of its
    /// own, so it ends in the default branch, which deposits the catch.
    /// </summary>
    private void UpdateCrabberJobs()
    {
        foreach (var (key, job) in crabberJobs.ToArray())
        {
            job.TicksRemaining -= runtime.SpeedMultiplier;
            if (job.TicksRemaining > 0)
                continue;
            switch (job.Stage)
            {
                case CrabberStage.DepartingHome:
                    BeginCrabberArrivalLeg(job);
                    break;
                case CrabberStage.TravelingToPot:
                case CrabberStage.BetweenPots:
                    BeginCrabberService(job);
                    break;
                case CrabberStage.ServicingPot:
                    // BeginCrabberService already made the first service attempt. A failed attempt
                    // retries every 15 ticks, and a successful one waits CrabPotActionPauseTicks
                    // before advancing.
                    if (!job.ServiceComplete)
                    {
                        job.ServiceComplete = TryServiceCrabPotAtArrival(job);
                        job.TicksRemaining = job.ServiceComplete ? CrabPotActionPauseTicks : 15;
                        continue;
                    }
                    AdvanceCrabberAfterService(job);
                    break;
                case CrabberStage.LeavingForNextLocation:
                    BeginCrabberArrivalLeg(job);
                    break;
                case CrabberStage.LeavingForHome:
                    BeginCrabberHomeArrivalLeg(job);
                    break;
                default:
                    // The catch is deposited only when the whole trip fits, so the worker keeps
                    // waiting at the lodge in 15-tick steps.
                    if (!TryDepositCrabberTrip(job))
                    {
                        // Preserve the trip inventory until HARVEST has room.
                        job.TicksRemaining = 15;
                        break;
                    }
                    // The finished batch is consumed all at once. For example, with 10 targets and
                    // a batch ending at 4, Index becomes 4, six pots remain, and the else branch
                    // removes the job. Those six pots are not carried on by this job.
                    job.Index = job.BatchEnd;
                    job.Cursor = job.Index;
                    if (job.Index >= job.Targets.Count)
                    {
                        FinishCrabberQueueItem(key, job);
                        job.Lodge.modData[FarmhandData.RoleReportKey("Crabber")] =
                            job.QueueKind == WorkQueueKind.CrabPotGather
                                ? $"Gathering queue complete: {job.TripNumber} trip{(job.TripNumber == 1 ? "" : "s")}, " +
                                  $"{job.Serviced} pot{(job.Serviced == 1 ? "" : "s")} harvested, and " +
                                  $"{job.Gathered} item{(job.Gathered == 1 ? "" : "s")} deposited into HARVEST."
                                : $"Replenishing queue complete: carried bait to {job.Serviced} empty pot{(job.Serviced == 1 ? "" : "s")} in one route.";
                        job.Lodge.modData.Remove(FarmhandData.RoleIssueKey("Crabber"));
                    }
                    else
                    {
                        var remaining = job.Targets.Count - job.Index;
                        FinishCrabberQueueItem(key, job);
                        job.Lodge.modData[FarmhandData.RoleReportKey("Crabber")] =
                            $"Completed one gathering queue trip and returned its catch to HARVEST; {remaining} pot{(remaining == 1 ? "" : "s")} remain queued for a fresh priority check.";
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Removes the job, releases the worker and clears the travel strings. The issue key is left
    /// for the caller to handle.
    /// </summary>
    private void FinishCrabberQueueItem(string key, CrabberJob job)
    {
        crabberJobs.Remove(key);
        workforce.Release(job.Lodge, "Crabber");
        job.Lodge.modData[FarmhandData.RolePhaseKey("Crabber")] = "InsideLodge";
        job.Lodge.modData.Remove(FarmhandData.RoleStartKey("Crabber"));
        job.Lodge.modData.Remove(FarmhandData.RoleTargetKey("Crabber"));
        job.Lodge.modData.Remove(FarmhandData.RoleLocationKey("Crabber"));
        job.Lodge.modData.Remove(FarmhandData.RoleFacingKey("Crabber"));
    }

    /// <summary>
    /// A batch starts at Index, and BatchEnd bounds the pots visited on this trip. A first pot on
    /// the farm is walked to directly; otherwise the worker first walks to the farm's departure
    /// point.
    /// </summary>
    private void BeginCrabberTrip(CrabberJob job)
    {
        job.Cursor = job.Index;
        job.BatchEnd = GetCrabberBatchEnd(job);
        job.ServiceComplete = false;
        var target = job.Targets[job.Cursor];
        var serviceTile = WorkerRoutePlanner.GetCrabPotApproachPoint(target.Location, target.Tile);
        var lodgeDoor = WorkerRoutePlanner.GetFrontDoorPoint(job.Lodge);
        if (ReferenceEquals(target.Location, job.Farm))
        {
            SetCrabberTravel(job, CrabberStage.TravelingToPot, job.Farm, lodgeDoor, serviceTile, "TravelingToCrabPots");
            return;
        }
        var departure = GetCrabberDeparturePoint(job.Farm, lodgeDoor);
        SetCrabberTravel(job, CrabberStage.DepartingHome, job.Farm, lodgeDoor, departure, "LeavingLodgeForCrabPots");
    }

    /// <summary>
    /// In the target location, the leg starts at the warp arrival point nearest the pot's approach
    /// tile.
    /// </summary>
    private void BeginCrabberArrivalLeg(CrabberJob job)
    {
        var target = job.Targets[job.Cursor];
        var serviceTile = WorkerRoutePlanner.GetCrabPotApproachPoint(target.Location, target.Tile);
        var arrival = GetCrabberArrivalPoint(target.Location, serviceTile);
        SetCrabberTravel(job, CrabberStage.TravelingToPot, target.Location, arrival, serviceTile, "TravelingToCrabPots");
    }

    /// <summary>
    /// This leg is used only when consecutive pots share a location. It runs from the previous
    /// pot's approach tile to the next pot's approach tile.
    /// </summary>
    private void BeginCrabberBetweenPotsLeg(CrabberJob job, CrabPotTarget previous)
    {
        var target = job.Targets[job.Cursor];
        var serviceTile = WorkerRoutePlanner.GetCrabPotApproachPoint(target.Location, target.Tile);
        var start = WorkerRoutePlanner.GetCrabPotApproachPoint(previous.Location, previous.Tile);
        SetCrabberTravel(job, CrabberStage.BetweenPots, target.Location, start, serviceTile, "WalkingBetweenCrabPots");
    }

    /// <summary>
    /// The worker stands on the approach tile facing the pot. The arrival event logs the pot's held
    /// item id and stack, with stack 0 when the pot holds nothing, and service is then attempted at
    /// once.
    /// </summary>
    private void BeginCrabberService(CrabberJob job)
    {
        var target = job.Targets[job.Cursor];
        var serviceTile = WorkerRoutePlanner.GetCrabPotApproachPoint(target.Location, target.Tile);
        SetCrabberStationary(
            job,
            target.Location,
            serviceTile,
            GetFacingDirection(serviceTile, target.Tile.ToPoint()));
        diagnostics.RecordWorkEvent(
            job.Lodge,
            "Crabber",
            "target-arrived",
            target.Location,
            target.Tile.ToPoint(),
            serviceTile,
            target.Pot.heldObject.Value?.QualifiedItemId,
            target.Pot.heldObject.Value?.Stack ?? 0);
        job.ServiceComplete = TryServiceCrabPotAtArrival(job);
        job.TicksRemaining = job.ServiceComplete ? CrabPotActionPauseTicks : 15;
    }

    /// <summary>
    /// Cursor walks the half-open range [Index, BatchEnd). In the report, BatchEnd - Index is the
    /// batch size; for example Index 4 and BatchEnd 8 report 4 pots.
    /// </summary>
    private void AdvanceCrabberAfterService(CrabberJob job)
    {
        var target = job.Targets[job.Cursor];
        job.ServiceComplete = false;
        if (job.Cursor + 1 < job.BatchEnd)
        {
            job.Cursor++;
            var next = job.Targets[job.Cursor];
            if (ReferenceEquals(target.Location, next.Location))
            {
                BeginCrabberBetweenPotsLeg(job, target);
                return;
            }
            var start = WorkerRoutePlanner.GetCrabPotApproachPoint(target.Location, target.Tile);
            var departure = GetCrabberDeparturePoint(target.Location, start);
            SetCrabberTravel(job, CrabberStage.LeavingForNextLocation, target.Location, start, departure, "TravelingBetweenCrabPotAreas");
            return;
        }
        var serviceTile = WorkerRoutePlanner.GetCrabPotApproachPoint(target.Location, target.Tile);
        // The last pot on the farm walks straight to the lodge door. Away from the farm, the
        // worker first walks to the location's departure point and then takes
        // BeginCrabberHomeArrivalLeg.
        if (ReferenceEquals(target.Location, job.Farm))
        {
            var lodgeDoor = WorkerRoutePlanner.GetFrontDoorPoint(job.Lodge);
            SetCrabberTravel(
                job,
                CrabberStage.ReturningHome,
                job.Farm,
                serviceTile,
                lodgeDoor,
                job.QueueKind == WorkQueueKind.CrabPotGather
                    ? "ReturningToLodgeWithCatch"
                    : "ReturningToLodgeAfterReplenishing");
        }
        else
        {
            var departure = GetCrabberDeparturePoint(target.Location, serviceTile);
            SetCrabberTravel(
                job,
                CrabberStage.LeavingForHome,
                target.Location,
                serviceTile,
                departure,
                "LeavingCrabPotAreaForLodge");
        }
        job.Lodge.modData[FarmhandData.RoleReportKey("Crabber")] =
            $"Daily capacity: {job.Targets.Count} of {job.TotalTargets} pots needing service. Returning to the lodge from trip {job.TripNumber} after visiting {job.BatchEnd - job.Index} pots.";
    }

    private void BeginCrabberHomeArrivalLeg(CrabberJob job)
    {
        var lodgeDoor = WorkerRoutePlanner.GetFrontDoorPoint(job.Lodge);
        var arrival = GetCrabberArrivalPoint(job.Farm, lodgeDoor);
        SetCrabberTravel(
            job,
            CrabberStage.ReturningHome,
            job.Farm,
            arrival,
            lodgeDoor,
            job.QueueKind == WorkQueueKind.CrabPotGather
                ? "ReturningToLodgeWithCatch"
                : "ReturningToLodgeAfterReplenishing");
    }

    /// <summary>
    /// The distance is raised to at least 1 tile, so every leg takes some time. The facing key is
    /// removed because a moving worker has no fixed facing.
    /// </summary>
    private static void SetCrabberTravel(
        CrabberJob job,
        CrabberStage stage,
        StardewValley.GameLocation location,
        Point start,
        Point goal,
        string phase)
    {
        job.Stage = stage;
        var distance = WorkerRoutePlanner.GetLocationRouteDistance(location, start, goal);
        job.TicksRemaining = WorkerTravelLogic.GetWaypointTravelTicks(Math.Max(1, distance), Game1.tileSize, 3);
        job.Lodge.modData[FarmhandData.RolePhaseKey("Crabber")] = phase;
        job.Lodge.modData[FarmhandData.RoleLocationKey("Crabber")] = location.NameOrUniqueName;
        job.Lodge.modData[FarmhandData.RoleStartKey("Crabber")] = $"{start.X},{start.Y}";
        job.Lodge.modData[FarmhandData.RoleTargetKey("Crabber")] = $"{goal.X},{goal.Y}";
        job.Lodge.modData.Remove(FarmhandData.RoleFacingKey("Crabber"));
    }

    /// <summary>
    /// Start and target are the same tile, and the facing is stored as a string. Callers set
    /// TicksRemaining themselves.
    /// </summary>
    private static void SetCrabberStationary(
        CrabberJob job,
        StardewValley.GameLocation location,
        Point tile,
        int facing)
    {
        job.Stage = CrabberStage.ServicingPot;
        job.Lodge.modData[FarmhandData.RolePhaseKey("Crabber")] = "ServicingCrabPot";
        job.Lodge.modData[FarmhandData.RoleLocationKey("Crabber")] = location.NameOrUniqueName;
        job.Lodge.modData[FarmhandData.RoleStartKey("Crabber")] = $"{tile.X},{tile.Y}";
        job.Lodge.modData[FarmhandData.RoleTargetKey("Crabber")] = $"{tile.X},{tile.Y}";
        job.Lodge.modData[FarmhandData.RoleFacingKey("Crabber")] = facing.ToString();
    }

    /// <summary>
    /// Every loaded location's warps that lead into destination are collected, and the landing tile
    /// nearest to near is chosen.
    /// </summary>
    private static Point GetCrabberArrivalPoint(StardewValley.GameLocation destination, Point near)
    {
        var warpPoints = StardewValley.Game1.locations
            .SelectMany(location => location.warps)
            .Where(warp => IsWarpTarget(destination, warp.TargetName))
            .Select(warp => (warp.TargetX, warp.TargetY));
        var selected = CrabberLogic.ChooseNearestPoint(near.X, near.Y, warpPoints);
        return new Point(selected.Item1, selected.Item2);
    }
}
