/*
 * Runs the host's support farmhands (rancher, grower, gardener, crabber and aquarium workers) for
 * each worker lodge on the farm. StartDay clears the per-day state and tries to start work at
 * once, and Update runs every tick after that. On each tick Update counts down two scan timers,
 * runs the hourly rechecks, and moves each active job along by the worker speed. Jobs are kept in
 * one dictionary per role, keyed by the lodge's building key, while the started-today set and the
 * recheck minutes use keys of building, role and date. A lodge's progress is written to its
 * modData so other code can read it, and Reset clears both the in-memory jobs and that modData.
 */
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewValley;
using GameBuilding = StardewValley.Buildings.Building;
using GameChest = StardewValley.Objects.Chest;
using GameFarm = StardewValley.Farm;
using GameGameLocation = StardewValley.GameLocation;
using GameItem = StardewValley.Item;
using GameObject = StardewValley.Object;

namespace HomesteadFarmhands;

internal sealed partial class SupportWorkEngine
{
    private const int CrabPotActionPauseTicks = 30;
    private readonly IMonitor monitor;
    private readonly ModConfig config;
    private readonly BuildingManager buildings;
    private readonly AquariumManager aquariums;
    private readonly WorkforceCoordinator workforce;
    private readonly FarmhandWorkQueue workQueue;
    private readonly FarmhandDiagnostics diagnostics;
    private readonly WorkerRuntimeSettings runtime;
    /// <summary>
    /// Each job dictionary is keyed by FarmhandData.GetBuildingKey of the lodge, so a lodge holds
    /// at most one job per role, and queueing again replaces the entry under the same key.
    /// </summary>
    private readonly Dictionary<string, RancherJob> rancherJobs = new(StringComparer.Ordinal);
    private readonly Dictionary<string, GrowerJob> growerJobs = new(StringComparer.Ordinal);
    private readonly Dictionary<string, GardenerJob> gardenerJobs = new(StringComparer.Ordinal);
    private readonly Dictionary<string, AquariumJob> aquariumJobs = new(StringComparer.Ordinal);
    private readonly Dictionary<string, CrabberJob> crabberJobs = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds keys of the form "buildingKey|role|dateKey" from GetStartedKey for roles that started
    /// today; TryRunPeriodicRecheck only acts on keys listed here.
    /// </summary>
    private readonly HashSet<string> startedToday = new(StringComparer.Ordinal);
    /// <summary>
    /// The clock minute (in Game1.timeOfDay form) of the next hourly recheck for each started key;
    /// it is set by MarkStarted and moved forward every time a recheck fires.
    /// </summary>
    private readonly Dictionary<string, int> nextPeriodicRecheckMinute = new(StringComparer.Ordinal);
    /// <summary>
    /// Countdown timers that Update decrements once per tick. At zero the scan runs and the timer
    /// is set back to 60 or 15, and Reset sets both to 0 so the next Update runs both scans at
    /// once.
    /// </summary>
    private int autoGrabberScanTicks;
    private int paidWorkScanTicks;

    public SupportWorkEngine(
        IMonitor monitor,
        ModConfig config,
        BuildingManager buildings,
        AquariumManager aquariums,
        WorkforceCoordinator workforce,
        FarmhandWorkQueue workQueue,
        FarmhandDiagnostics diagnostics,
        WorkerRuntimeSettings runtime)
    {
        (
            this.monitor,
            this.config,
            this.buildings,
            this.aquariums,
            this.workforce,
            this.workQueue,
            this.diagnostics,
            this.runtime
        )
            = (monitor, config, buildings, aquariums, workforce, workQueue, diagnostics, runtime);
    }

    /// <summary>
    /// Only the main player runs farmhand logic, so farmhands leave the shared state alone.
    /// </summary>
    public void StartDay()
    {
        if (!Context.IsMainPlayer)
            return;

        rancherJobs.Clear();
        growerJobs.Clear();
        gardenerJobs.Clear();
        aquariumJobs.Clear();
        crabberJobs.Clear();
        startedToday.Clear();
        nextPeriodicRecheckMinute.Clear();
        // Work starts right away for lodges already paid, and setting the timer to 15 stops Update
        // from running the same scan again on the next tick.
        StartNewlyPaidWork();
        paidWorkScanTicks = 15;
    }

    /// <summary>
    /// A lodge is skipped unless both its Harvest and Supply role chests exist and neither is busy.
    /// Each role is tried on its own, and MarkStarted is called only when its Queue method returns
    /// true, so a role that failed to queue gets no hourly recheck scheduled.
    /// </summary>
    private void StartNewlyPaidWork()
    {
        foreach ((GameFarm farm, GameBuilding lodge) in this.buildings.GetWorkerHouses())
        {
            var harvest = this.buildings.GetRoleChest(lodge, "Harvest");
            var supply = this.buildings.GetRoleChest(lodge, "Supply");
            if (harvest is null || supply is null || FarmhandChestAccess.IsBusy(harvest) || FarmhandChestAccess.IsBusy(supply))
                continue; // The frequent scheduler will retry once the chest is closed or has been restored.

            if (this.CanStart(lodge, "Rancher") && this.QueueRancher(farm, lodge, supply, harvest)) this.MarkStarted(lodge, "Rancher");
            if (this.CanStart(lodge, "Grower") && this.QueueGrower(farm, lodge, supply, harvest)) this.MarkStarted(lodge, "Grower");
            if (this.CanStart(lodge, "Gardener") && this.QueueGardener(farm, lodge, supply, harvest)) this.MarkStarted(lodge, "Gardener");
            if (this.CanStart(lodge, "Crabber") && this.QueueCrabber(farm, lodge, supply, harvest)) this.MarkStarted(lodge, "Crabber");
        }
    }

    /// <summary>
    /// Needs a free worker at the lodge and no current assignment for this role, which stops a role
    /// from being queued twice while it is already running.
    /// </summary>
    private bool CanStart(GameBuilding lodge, string role)
        => this.workforce.HasAvailableWorker(lodge) && !this.workforce.HasAssignment(lodge, role);

    /// <summary>
    /// Records that the role started today and schedules its first hourly recheck from the current
    /// time of day.
    /// </summary>
    private void MarkStarted(GameBuilding lodge, string role)
    {
        string key = GetStartedKey(lodge, role);
        this.startedToday.Add(key);
        // This check holds for every role that StartNewlyPaidWork passes in.
        if (role is "Rancher" or "Grower" or "Gardener" or "Crabber")
            this.nextPeriodicRecheckMinute[key] = SupportRecheckLogic.GetNextHourlyRecheckMinute(Game1.timeOfDay);
    }

    /// <summary>
    /// For a Grower this gives "&lt;buildingKey&gt;|Grower|&lt;dateKey&gt;". Because the date is
    /// part of the key, an entry left from an earlier day never matches today's lookups.
    /// </summary>
    private static string GetStartedKey(GameBuilding lodge, string role)
        => $"{FarmhandData.GetBuildingKey(lodge)}|{role}|{FarmhandData.GetDateKey()}";

    /// <summary>
    /// Order per tick: the retire scan every 60 ticks, the newly-paid scan every 15, rechecks, and
    /// then every role's job update. The grower state machine is updated inline below.
    /// </summary>
    public void Update()
    {
        if (!Context.IsWorldReady || !Context.IsMainPlayer)
            return;

        if (--this.autoGrabberScanTicks <= 0)
        {
            RetireAutoGrabbers();
            this.autoGrabberScanTicks = 60;
        }

        if (--this.paidWorkScanTicks <= 0)
        {
            // Workers can be paid later in the morning. Recheck instead
            // of requiring players to exit and re-enter the lodge for new helpers to start.
            this.StartNewlyPaidWork();
            this.paidWorkScanTicks = 15;
        }

        this.RunPeriodicRechecks();

        this.UpdateRancherJobs();
        this.UpdateGardenerJobs();
        this.UpdateAquariumJobs();
        this.UpdateCrabberJobs();
        // The loop works over a ToArray snapshot because finished jobs are removed and QueueGrower
        // may add an entry under the same key while the loop is still running.
        foreach ((string key, GrowerJob job) in this.growerJobs.ToArray())
        {
            // Time passes faster at a higher speed setting. With TicksRemaining at 60 and a
            // multiplier of 2, the stage ends after 30 ticks.
            job.TicksRemaining -= this.runtime.SpeedMultiplier;
            if (job.TicksRemaining > 0) continue;

            Point frontDoor = WorkerRoutePlanner.GetFrontDoorPoint(job.Lodge);
            // A job waits here after an earlier pass found missing supplies, and it leaves only on
            // a restock or an hourly recheck.
            if (job.Stage == GrowerStage.WaitingAtLodge)
            {
                // The supply chest cannot be read while it is open, so the check is tried again in
                // 15 ticks.
                if (FarmhandChestAccess.IsBusy(job.Supply))
                {
                    job.TicksRemaining = 15;
                    continue;
                }

                var availableSupplies = GetAvailableGrowerSupplies(job.Supply);
                bool supplyRestock = GrowerSupplyLogic.ShouldResume(job.MissingSupplies, availableSupplies);
                bool hourlyRecheck = GrowerSupplyLogic.IsHourlyRecheckDue(Game1.timeOfDay, job.NextRecheckMinute);
                // Both triggers are checked, but a trip starts only inside the configured work
                // hours; if not, the job polls again in 60 ticks.
                if ((!supplyRestock && !hourlyRecheck) || !WorkerScheduleLogic.MayStartTrip(Game1.timeOfDay, this.config.WorkStartTime, this.config.WorkEndTime))
                {
                    job.TicksRemaining = 60;
                    continue;
                }

                // The pass starts again from the first greenhouse, and the missing flags are
                // cleared because RunGrower builds them up again during the new pass.
                job.Index = 0;
                job.MissingSupplies = GrowerSupplyNeed.None;
                job.Stage = GrowerStage.Outbound;
                Point target = job.Greenhouses[0].getPointForHumanDoor();
                job.TicksRemaining = GetFarmTravelTicks(job.Farm, frontDoor, target);
                // If a restock and a recheck are both due, the restock message wins.
                job.Lodge.modData[FarmhandData.RoleReportKey("Grower")] = supplyRestock
                    ? "Supplies were restocked; returning to the assigned greenhouse(s)."
                    : "Beginning the scheduled hourly greenhouse recheck.";
                job.Lodge.modData[FarmhandData.RolePhaseKey("Grower")] = "WalkingToGreenhouse";
                SetRoleTravel(job.Lodge, "Grower", job.Farm, frontDoor, target, "WalkingToGreenhouse");
                job.Lodge.modData.Remove(FarmhandData.RoleIssueKey("Grower"));
                continue;
            }

            // The stages below work on the greenhouse at the current Index.
            GameBuilding greenhouse = job.Greenhouses[job.Index];
            Point indoorDoor = greenhouse.getPointForHumanDoor();
            // Arriving only records the event and then waits 60 ticks before the Inside stage does
            // the actual work.
            if (job.Stage == GrowerStage.Outbound)
            {
                this.diagnostics.RecordWorkEvent(job.Lodge, "Grower", "target-arrived", job.Farm, indoorDoor, indoorDoor, null, 0,
                    "Reached the greenhouse entrance.");
                job.Stage = GrowerStage.Inside;
                job.TicksRemaining = 60;
                job.Lodge.modData[FarmhandData.RolePhaseKey("Grower")] = "InsideGreenhouse";
                continue;
            }

            if (job.Stage == GrowerStage.Inside)
            {
                // RunGrower takes from Supply and puts into Harvest, so both chests must be closed
                // first; the issue text tells the player why the worker is waiting.
                if (FarmhandChestAccess.IsBusy(job.Supply) || FarmhandChestAccess.IsBusy(job.Harvest))
                {
                    job.TicksRemaining = 15;
                    job.Lodge.modData[FarmhandData.RoleIssueKey("Grower")] = "Waiting for the porch chests to be available.";
                    continue;
                }

                job.Lodge.modData.Remove(FarmhandData.RoleIssueKey("Grower"));
                // Missing supplies are OR-ed in, so shortages found in different greenhouses add
                // up over the whole pass.
                job.MissingSupplies |= this.RunGrower(job.Farm, job.Lodge, job.Supply, job.Harvest, new WorkTarget<GameBuilding>(greenhouse),
                    job.QueueKind, out bool moreItemTrips, out int greenhouseActions);
                job.CompletedActions += greenhouseActions;
                // Record the pass once, at the moment the worker is finished inside.
                if (greenhouseActions > 0)
                    this.diagnostics.RecordWorkEvent(job.Lodge, "Grower", "greenhouse-work-completed",
                        greenhouse.GetIndoors() ?? job.Farm, indoorDoor, indoorDoor, null, greenhouseActions,
                        $"Completed {greenhouseActions} greenhouse action(s) after arriving at the greenhouse.");

                // This flag also stays set over the pass, so one greenhouse that needs another
                // trip is enough to queue a new job at the end.
                job.MoreItemTrips |= moreItemTrips;
                job.Stage = GrowerStage.Returning;
                job.TicksRemaining = GetFarmTravelTicks(job.Farm, indoorDoor, frontDoor);
                job.Lodge.modData[FarmhandData.RolePhaseKey("Grower")] = "ReturningToHarvestChest";
                SetRoleTravel(job.Lodge, "Grower", job.Farm, indoorDoor, frontDoor, "ReturningToHarvestChest");
                continue;
            }

            // Returning has ended, because the worker is back at the lodge front door, so the job
            // moves on to the next greenhouse.
            job.Index++;
            if (job.Index >= job.Greenhouses.Count)
            {
                // The job is removed before the worker is released, so a re-queue below starts
                // with a new GrowerJob.
                this.growerJobs.Remove(key);
                // A pass that changed nothing is deferred in the work queue so it is not picked up
                // again at once.
                if (job.CompletedActions == 0)
                    this.workQueue.Defer(job.Lodge, "Grower", job.QueueKind,
                        "greenhouse pass made no state change; the queue will rescan at the next ten-minute clock interval");
                this.workforce.Release(job.Lodge, "Grower");
                ClearRoleTravel(job.Lodge, "Grower");
                if (job.MissingSupplies == GrowerSupplyNeed.None)
                {
                    job.Lodge.modData[FarmhandData.RolePhaseKey("Grower")] = "InsideLodge";
                    job.Lodge.modData.Remove(FarmhandData.RoleIssueKey("Grower"));
                }
                else
                {
                    // Clear travel/production state so this worker can be reused by
                    // another house while its own lodge waits for new seed/fertilizer.
                    job.Lodge.modData[FarmhandData.RolePhaseKey("Grower")] = "InsideLodge";
                    job.Lodge.modData[FarmhandData.RoleIssueKey("Grower")] = $"Waiting for {DescribeMissingSupplies(job.MissingSupplies)} in the SUPPLIES chest.";
                }
                // The new job goes into growerJobs under the same key that was just removed. It is
                // not processed in this loop because the loop runs over a snapshot.
                if (job.MoreItemTrips && this.workforce.HasAvailableWorker(job.Lodge))
                    this.QueueGrower(job.Farm, job.Lodge, job.Supply, job.Harvest); // Fresh walk back to the entrance.
            }
            else
            {
                // Each greenhouse is a separate round trip, so the walk to the next one starts
                // from the lodge front door.
                greenhouse = job.Greenhouses[job.Index];
                indoorDoor = greenhouse.getPointForHumanDoor();
                job.Stage = GrowerStage.Outbound;
                job.TicksRemaining = GetFarmTravelTicks(job.Farm, frontDoor, indoorDoor);
                job.Lodge.modData[FarmhandData.RolePhaseKey("Grower")] = "WalkingToGreenhouse";
                SetRoleTravel(job.Lodge, "Grower", job.Farm, frontDoor, indoorDoor, "WalkingToGreenhouse");
            }
        }
    }
    /// <summary>
    /// The work-hours test is done once for all lodges, and lodges without both chests available
    /// are skipped the same way StartNewlyPaidWork skips them.
    /// </summary>
    private void RunPeriodicRechecks()
    {
        bool withinWorkHours = WorkerScheduleLogic.MayStartTrip(Game1.timeOfDay, this.config.WorkStartTime, this.config.WorkEndTime);
        foreach ((GameFarm farm, GameBuilding lodge) in this.buildings.GetWorkerHouses())
        {
            GameChest? harvest = this.buildings.GetRoleChest(lodge, "Harvest");
            GameChest? supply = this.buildings.GetRoleChest(lodge, "Supply");
            if (harvest is null || supply is null || FarmhandChestAccess.IsBusy(harvest) || FarmhandChestAccess.IsBusy(supply)) continue;
            string buildingKey = FarmhandData.GetBuildingKey(lodge);
            this.TryRunPeriodicRecheck(farm, lodge, supply, harvest, "Rancher", this.rancherJobs.ContainsKey(buildingKey), withinWorkHours);
            this.TryRunPeriodicRecheck(farm, lodge, supply, harvest, "Grower", this.growerJobs.ContainsKey(buildingKey), withinWorkHours);
            this.TryRunPeriodicRecheck(farm, lodge, supply, harvest, "Gardener", this.gardenerJobs.ContainsKey(buildingKey), withinWorkHours);
            // For the Crabber, an active aquarium job also counts as busy, so neither recheck
            // starts while either job is running.
            this.TryRunPeriodicRecheck(farm, lodge, supply, harvest, "Crabber",
                this.aquariumJobs.ContainsKey(buildingKey) || this.crabberJobs.ContainsKey(buildingKey), withinWorkHours);
        }
    }


    /// <summary>
    /// Acts only on roles that started today and have a recheck minute.
    /// SupportRecheckLogic.ShouldRecheck decides using whether any worker slot is paid today, the
    /// work hours, whether a job is active, and the time.
    /// </summary>
    private void TryRunPeriodicRecheck(GameFarm farm, GameBuilding lodge, GameChest supply, GameChest harvest,
        string role, bool hasActiveJob, bool withinWorkHours)
    {
        string key = GetStartedKey(lodge, role);
        if (!this.startedToday.Contains(key) || !this.nextPeriodicRecheckMinute.TryGetValue(key, out int nextRecheck)
            || !SupportRecheckLogic.ShouldRecheck(FarmhandData.WorkerSlots.Any(slot => FarmhandData.IsPaidToday(lodge, slot)),
                withinWorkHours, hasActiveJob, Game1.timeOfDay, nextRecheck))
            return;

        // The next minute is moved forward before queueing, and the Queue result is ignored, so a
        // failed queue attempt waits for the next hourly slot.
        this.nextPeriodicRecheckMinute[key] = SupportRecheckLogic.GetNextHourlyRecheckMinute(Game1.timeOfDay);
        // Any role other than the first three goes to QueueCrabber.
        if (role == "Rancher") this.QueueRancher(farm, lodge, supply, harvest);
        else if (role == "Grower") this.QueueGrower(farm, lodge, supply, harvest);
        else if (role == "Gardener") this.QueueGardener(farm, lodge, supply, harvest);
        else this.QueueCrabber(farm, lodge, supply, harvest);
    }

    /// <summary>
    /// The in-memory state is cleared even when there is no world or the player is not the host.
    /// Lodge modData and workers are changed only when the host has a loaded world.
    /// </summary>
    public void Reset()
    {
        this.rancherJobs.Clear();
        this.growerJobs.Clear();
        this.gardenerJobs.Clear();
        this.aquariumJobs.Clear();
        this.crabberJobs.Clear();
        this.startedToday.Clear();
        this.nextPeriodicRecheckMinute.Clear();
        this.autoGrabberScanTicks = 0;
        this.paidWorkScanTicks = 0;
        if (!Context.IsMainPlayer || !Context.IsWorldReady)
            return;

        foreach ((GameFarm farm, GameBuilding lodge) in this.buildings.GetWorkerHouses())
        {
            // Releases every role in FarmhandData.LegacyRoles, not only the roles this engine
            // queues.
            foreach (string role in FarmhandData.LegacyRoles)
                this.workforce.Release(lodge, role);

            foreach (string role in new[] { "Rancher", "Grower", "Gardener" })
            {
                lodge.modData.Remove(FarmhandData.RolePhaseKey(role));
                ClearRoleTravel(lodge, role);
            }

            // The Crabber's phase, target, start, location and facing keys are each removed by
            // name here, and ClearRoleTravel is not called for it.
            lodge.modData.Remove(FarmhandData.RolePhaseKey("Crabber"));
            lodge.modData.Remove(FarmhandData.RoleTargetKey("Crabber"));
            lodge.modData.Remove(FarmhandData.RoleStartKey("Crabber"));
            lodge.modData.Remove(FarmhandData.RoleLocationKey("Crabber"));
            lodge.modData.Remove(FarmhandData.RoleFacingKey("Crabber"));
        }
    }

    /// <summary>
    /// Looks at every location in Game1.locations and the indoor location of every building on each
    /// farm. Nulls are filtered out, and Distinct removes any location that appears in both sets.
    /// </summary>
    private static void RetireAutoGrabbers()
    {
        var locations = Game1.locations.Concat(Game1.locations.OfType<GameFarm>()
            .SelectMany(farm => farm.buildings.Select(building => building.GetIndoors())))
            .Where(location => location is not null)
            .Distinct();

        foreach (GameGameLocation location in locations)
        {
            // The pairs are copied first because the loop puts a new object at the tile it is
            // enumerating.
            foreach ((Vector2 tile, GameObject? machine) in location.Objects.Pairs.ToArray())
            {
                // Only objects with this qualified item ID are handled, and only after the
                // replication check reports their held object as settled.
                if (machine.QualifiedItemId != "(BC)165" || !DalroVel.Multiplayer.InventoryReplication.IsSettled(machine.heldObject))
                    continue;

                // Only a fully settled auto-grabber can be replaced. If its
                // chest is currently open locally, leave it in place and retry later.
                if (machine.heldObject.Value is GameChest nativeChest && FarmhandChestAccess.IsBusy(nativeChest))
                    continue;

                // The new player chest goes on the same tile. Every non-null item from the old
                // held chest is copied into it before the tile is overwritten, so nothing is lost.
                GameChest replacement = new(playerChest: true, tile, "130")
                {
                    Name = "Retired Auto-Grabber Storage"
                };

                if (machine.heldObject.Value is GameChest retiredChest)
                {
                    foreach (GameItem item in retiredChest.Items.Where(item => item is not null))
                        replacement.Items.Add(item);
                }

                location.Objects[tile] = replacement;
            }
        }
    }

    /// <summary>
    /// Prints one line per active job at Info level, or a single line when no job of any role is
    /// active.
    /// </summary>
    public void LogAllStatuses()
    {
        if (this.rancherJobs.Count == 0 && this.growerJobs.Count == 0
            && this.gardenerJobs.Count == 0 && this.aquariumJobs.Count == 0 && this.crabberJobs.Count == 0)
        {
            this.monitor.Log("Support farmhand status: no active rancher, grower, gardener, or crabber jobs.", LogLevel.Info);
            return;
        }

        // Math.Min keeps the shown position within range after the last task: an Index of 3 with 3
        // tasks shows 3/3, not 4/3.
        foreach (RancherJob job in this.rancherJobs.Values)
            this.monitor.Log($"Rancher status [{FarmhandData.GetBuildingKey(job.Lodge)}]: returning={job.Returning}, task={Math.Min(job.Index + 1, job.Tasks.Count)}/{job.Tasks.Count}, collected={job.Collected}, ticks={job.TicksRemaining}.", LogLevel.Info);

        foreach (GrowerJob job in this.growerJobs.Values)
            this.monitor.Log($"Grower status [{FarmhandData.GetBuildingKey(job.Lodge)}]: stage={job.Stage}, greenhouse={job.Index + 1}/{job.Greenhouses.Count}, ticks={job.TicksRemaining}, missing={job.MissingSupplies}.", LogLevel.Info);

        // The current task is read at an index clamped to Count - 1 for the same reason.
        foreach (GardenerJob job in this.gardenerJobs.Values)
            this.monitor.Log($"Gardener status [{GetGardenerLogId(job.Farm, job.Lodge)}]: returning={job.Returning}, task={Math.Min(job.Index + 1, job.Tasks.Count)}/{job.Tasks.Count}, cleared={job.Cleared}, collected={job.Collected}, ticks={job.TicksRemaining}, current={DescribeGardenerTask(job.Farm, job.Tasks[Math.Min(job.Index, job.Tasks.Count - 1)])}.", LogLevel.Info);

        foreach (AquariumJob job in this.aquariumJobs.Values)
            this.monitor.Log($"Aquarium worker status [{FarmhandData.GetBuildingKey(job.Lodge)}]: returning={job.Returning}, stop={Math.Min(job.Index + 1, job.Stops.Count)}/{job.Stops.Count}, outputs={job.Outputs}, requests={job.Requests}, ticks={job.TicksRemaining}.", LogLevel.Info);

        foreach (CrabberJob job in this.crabberJobs.Values)
            this.monitor.Log($"Crabber status [{FarmhandData.GetBuildingKey(job.Lodge)}]: stage={job.Stage}, trip={job.TripNumber}/{job.TotalTrips}, nextPot={Math.Min(job.Cursor + 1, job.Targets.Count)}/{job.Targets.Count}, gathered={job.Gathered}, cargo={job.Cargo.Sum(entry => entry.Stack)}, ticks={job.TicksRemaining}.", LogLevel.Info);
    }

    /// <summary>
    /// Takes a work-queue slot for either greenhouse gathering or planting. If no assigned
    /// greenhouse exists, it defers that queue kind, releases the worker and returns false so that
    /// no start is recorded.
    /// </summary>
    private bool QueueGrower(GameFarm farm, GameBuilding lodge, GameChest supply, GameChest harvest)
    {
        if (!this.workQueue.TryAcquire(lodge, "Grower", new HashSet<WorkQueueKind> { WorkQueueKind.GreenhouseGather, WorkQueueKind.GreenhousePlanting },
            out WorkQueueKind queueKind, out _))
            return false;

        List<GameBuilding> greenhouses = this.GetAssignedGreenhouses(farm, lodge);
        if (greenhouses.Count == 0)
        {
            lodge.modData[FarmhandData.RoleReportKey("Grower")] = "No assigned greenhouse is available.";
            lodge.modData[FarmhandData.RoleIssueKey("Grower")] = "Assign at least one greenhouse from the grower menu.";
            this.workQueue.Defer(lodge, "Grower", queueKind, "no greenhouse building currently matches the queued greenhouse work");
            this.workforce.Release(lodge, "Grower");
            return false;
        }

        Point frontDoor = WorkerRoutePlanner.GetFrontDoorPoint(lodge);
        Point firstTarget = greenhouses[0].getPointForHumanDoor();
        var job = new GrowerJob(farm, lodge, supply, harvest, greenhouses, queueKind)
        {
            TicksRemaining = GetFarmTravelTicks(farm, frontDoor, firstTarget)
        };

        // The first leg is the walk from the lodge front door to the first greenhouse's door,
        // timed by GetFarmTravelTicks. It overwrites any grower job already stored for this lodge.
        this.growerJobs[FarmhandData.GetBuildingKey(lodge)] = job;
        lodge.modData[FarmhandData.RoleReportKey("Grower")] = $"Walking to greenhouse 1 of {greenhouses.Count}.";
        SetRoleTravel(lodge, "Grower", farm, frontDoor, firstTarget, "WalkingToGreenhouse");
        lodge.modData.Remove(FarmhandData.RoleIssueKey("Grower"));
        return true;
    }

}
