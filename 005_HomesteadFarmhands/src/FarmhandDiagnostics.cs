/*
 * Keeps farmhand diagnostics for console commands: a one-time listing of all work grouped by
 * lodge, and a capped in-memory trace of worker movement and lifecycle events that is written out
 * as indented JSON. Update receives the current movement snapshots on every call and always stores
 * them by worker key; while tracing is on, it also samples every worker every 15th game tick.
 * RecordWorkEvent and RecordAssignment add event samples to the same list, and RecordWorkEvent
 * fills its movement fields from whatever the last Update stored. The trace command starts, stops,
 * exports or clears the trace, and Export writes the samples together with the work list taken at
 * start and a fresh one taken at export.
 */
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Buildings;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace HomesteadFarmhands;

/// <summary>On-demand movement and lifecycle tracing.</summary>
internal sealed class FarmhandDiagnostics
{
    /// <summary>
    /// A worker is sampled only on ticks that are exact multiples of this value, so at 60 ticks per
    /// second each worker gets four samples a second.
    /// </summary>
    private const int SampleIntervalTicks = 15;
    /// <summary>
    /// Once this many samples are held, new ones are counted as dropped instead of replacing older
    /// ones, so the trace keeps its earliest part. Example: with 5 workers, 30000 / 5 = 6000
    /// sampled ticks × 15 = 90000 ticks, about 25 minutes at 60 ticks per second, before event
    /// samples are counted.
    /// </summary>
    private const int MaximumSamples = 30000;

    private readonly IModHelper helper;
    private readonly IMonitor monitor;
    private readonly FarmhandWorkQueue workQueue;
    private readonly WorkerRuntimeSettings runtime;
    private readonly List<MovementTraceSample> samples = new List<MovementTraceSample>();
    /// <summary>
    /// Holds each worker's last route as joined "x,y" pairs, so a sample carries the full route
    /// only when it differs from the previous one. Start and clear empty it, so the first sample
    /// after either one carries the full route.
    /// </summary>
    private readonly Dictionary<string, string> lastRouteSignatures = new Dictionary<string, string>(StringComparer.Ordinal);
    /// <summary>
    /// Replaced on every Update call, whether or not tracing is on, so event samples can attach the
    /// most recent rendering state.
    /// </summary>
    private readonly Dictionary<string, WorkerMovementSnapshot> latestMovement = new Dictionary<string, WorkerMovementSnapshot>(StringComparer.Ordinal);
    /// <summary>
    /// Set only by "start". Clear and Reset leave it unchanged.
    /// </summary>
    private DateTime startedUtc;
    private bool tracing;
    private int droppedSamples;
    /// <summary>
    /// A work list captured at trace start. It is exported next to the list taken at export time so
    /// that work before and after the trace can be compared.
    /// </summary>
    private IReadOnlyList<WorkDebugItem> workAtStart = Array.Empty<WorkDebugItem>();

    /// <summary>Creates the diagnostic trace coordinator.</summary>
    public FarmhandDiagnostics(IModHelper helper, IMonitor monitor, FarmhandWorkQueue workQueue, WorkerRuntimeSettings runtime)
    {
        this.helper = helper;
        this.monitor = monitor;
        this.workQueue = workQueue;
        this.runtime = runtime;
    }

    /// <summary>Lists the complete actionable work map without masking work behind subsystem caps.</summary>
    public void OnWorkCommand(string command, string[] args)
    {
        // The listing needs a loaded save; without one the command warns and returns.
        if (!Context.IsWorldReady)
        {
            this.monitor.Log("Load a save before listing farmhand work.", LogLevel.Warn);
            return;
        }

        IReadOnlyList<WorkDebugItem> items = this.workQueue.ListAllWork();
        this.monitor.Log($"Farmhand work inventory: {items.Count} actionable task(s).", LogLevel.Info);
        // Groups are keyed by ordinal lodge key and come out in the order each key first appears.
        // Within a group, tasks are sorted by queue position.
        foreach (IGrouping<string, WorkDebugItem> lodgeWork in items.GroupBy(item => item.LodgeKey, StringComparer.Ordinal))
        {
            this.monitor.Log($"  Lodge {lodgeWork.Key}: {lodgeWork.Count()} task(s)", LogLevel.Info);
            foreach (WorkDebugItem item in lodgeWork.OrderBy(item => item.QueuePosition))
            {
                // QueueKind must hold the name of a WorkQueueKind member, because Enum.Parse
                // throws otherwise. The BLOCKED suffix and its reason appear only for tasks that
                // are not ready.
                this.monitor.Log(
                    $"    Queue {item.QueuePosition}: priority {item.QueuePriority} {WorkQueueLogic.GetLabel(Enum.Parse<WorkQueueKind>(item.QueueKind))}, {item.QueueCapability} trip {item.QueueTrip}{(item.QueueReady ? "" : ", BLOCKED: " + item.QueueBlockedReason)} — [{item.Category}] {item.Action} at {item.Location} ({item.TileX},{item.TileY}){FormatItem(item)}",
                    LogLevel.Info);
            }
        }
    }

    /// <summary>Starts, stops, exports, clears, or reports the bounded movement trace.</summary>
    public void OnTraceCommand(string command, string[] args)
    {
        // With no argument the command reports status. Lowercasing makes the action names
        // case-insensitive.
        string action = args.FirstOrDefault()?.ToLowerInvariant() ?? "status";
        switch (action)
        {
            case "start":
                if (!Context.IsWorldReady)
                {
                    this.monitor.Log("Load a save before starting a farmhand movement trace.", LogLevel.Warn);
                    return;
                }

                // Starting discards any earlier trace but keeps latestMovement, which Update keeps
                // current either way.
                this.samples.Clear();
                this.lastRouteSignatures.Clear();
                this.droppedSamples = 0;
                this.startedUtc = DateTime.UtcNow;
                this.workAtStart = this.workQueue.ListAllWork();
                this.tracing = true;
                this.monitor.Log("Farmhand movement trace started on this screen. Use 'farmhands_trace stop' to export it.", LogLevel.Info);
                break;

            case "stop":
                if (!this.tracing)
                {
                    this.monitor.Log("No farmhand movement trace is running.", LogLevel.Info);
                    return;
                }

                // Stopping keeps the samples in memory, so "export" can write them again until
                // "clear", "start" or Reset.
                this.tracing = false;
                this.Export();
                break;

            case "export":
                // Export works while the trace is running or stopped, as long as it has samples,
                // and it does not stop tracing.
                if (this.samples.Count == 0)
                {
                    this.monitor.Log("There are no farmhand movement samples to export.", LogLevel.Info);
                    return;
                }

                this.Export();
                break;

            case "clear":
                // Unlike Reset, this keeps latestMovement, workAtStart and the start time.
                this.tracing = false;
                this.samples.Clear();
                this.lastRouteSignatures.Clear();
                this.droppedSamples = 0;
                this.monitor.Log("Farmhand movement trace cleared.", LogLevel.Info);
                break;

            case "status":
                this.monitor.Log($"Farmhand movement trace: {(this.tracing ? "running" : "stopped")}, {this.samples.Count:N0} sample(s), {this.droppedSamples:N0} dropped.", LogLevel.Info);
                break;

            default:
                this.monitor.Log("Usage: farmhands_trace [start|stop|status|export|clear]", LogLevel.Warn);
                break;
        }
    }

    /// <summary>Records movement frames at a deterministic low rate while tracing is enabled.</summary>
    public void Update(IReadOnlyList<WorkerMovementSnapshot> movement)
    {
        // Workers missing from this call are dropped from the lookup, so RecordWorkEvent finds
        // only workers that were present in the most recent update.
        this.latestMovement.Clear();
        foreach (WorkerMovementSnapshot worker in movement)
            this.latestMovement[worker.WorkerKey] = worker;

        // Sampling happens on ticks 0, 15, 30 and so on, and only while tracing is on with a world
        // loaded.
        if (!this.tracing || !Context.IsWorldReady || Game1.ticks % SampleIntervalTicks != 0)
            return;

        foreach (WorkerMovementSnapshot worker in movement)
        {
            // Example: a route of (3,4) then (3,5) becomes "3,4;3,5", and an empty route becomes
            // "".
            string signature = string.Join(
                ';',
                worker.PlannedRoute.Select(point => $"{point.X},{point.Y}"));
            // A worker with no stored signature counts as changed, so its first sample includes
            // the full route.
            bool routeChanged = !this.lastRouteSignatures.TryGetValue(worker.WorkerKey, out string? lastSignature)
                || lastSignature != signature;
            this.lastRouteSignatures[worker.WorkerKey] = signature;

            // PlannedRoute is null when the route is unchanged, and because nulls are skipped when
            // exporting it is left out of the JSON. Actual pixel positions are divided by the tile
            // size into fractional tiles, for example 200 / 64 = 3.125.
            this.AddSample(new MovementTraceSample
            {
                Tick = Game1.ticks,
                GameTime = Game1.timeOfDay,
                WorkerKey = worker.WorkerKey,
                WorkerName = worker.WorkerName,
                Capability = worker.Capability,
                Phase = worker.Phase,
                AssignedLocation = worker.AssignedLocation,
                CurrentScreenLocation = Game1.currentLocation?.NameOrUniqueName,
                PlannedStart = ToTracePoint(worker.PlannedStart),
                PlannedTarget = ToTracePoint(worker.PlannedTarget),
                PlannedRoute = routeChanged
                    ? worker.PlannedRoute.Select(ToTracePoint).ToArray()
                    : null,
                RouteChanged = routeChanged,
                HasAvatar = worker.HasAvatar,
                VisibleOnThisScreen = worker.VisibleOnThisScreen,
                DrawnRecently = worker.DrawnRecently,
                InViewport = worker.InViewport,
                ScreenX = worker.ScreenPosition?.X,
                ScreenY = worker.ScreenPosition?.Y,
                AnimationPhase = worker.AnimationPhase,
                AnimationFrame = worker.AnimationFrame,
                AnimationOffsetY = worker.AnimationOffsetY,
                Facing = worker.Facing,
                ActualX = worker.ActualPosition.HasValue ? worker.ActualPosition.Value.X / Game1.tileSize : null,
                ActualY = worker.ActualPosition.HasValue ? worker.ActualPosition.Value.Y / Game1.tileSize : null,
                RouteIndex = worker.RouteIndex,
                RouteCount = worker.RouteCount,
                Moving = worker.Moving,
                Status = GetStatus(worker)
            });
        }
    }

    /// <summary>Records important work lifecycle events locally on the performing screen.</summary>
    public void RecordWorkEvent(
        Building lodge,
        string capability,
        string eventName,
        GameLocation location,
        Point taskTile,
        Point expectedWorkerTile,
        string? itemId = null,
        int itemStack = 0,
        string? detail = null)
    {
        if (!this.tracing || !Context.IsWorldReady)
            return;

        // Finds the worker slot whose assigned capability in the lodge's modData equals the given
        // capability. When no slot matches, the capability string itself is used as the slot.
        string slot = FarmhandData.WorkerSlots.FirstOrDefault(candidate =>
            string.Equals(
                lodge.modData.GetValueOrDefault(FarmhandData.AssignedCapabilityKey(candidate)),
                capability,
                StringComparison.Ordinal)) ?? capability;

        string key = FarmhandData.GetBuildingKey(lodge) + "|" + slot;
        // The lookup succeeds only if Update received a WorkerKey in this same "buildingKey|slot"
        // form. Otherwise movement stays null and the movement fields below fall back to defaults.
        this.latestMovement.TryGetValue(key, out WorkerMovementSnapshot? movement);
        // With no snapshot, the status is "assigned-no-avatar" and facing defaults to Game1.down.
        // An item stack of zero or less is stored as null, so it is left out of the JSON.
        this.AddSample(new MovementTraceSample
        {
            Tick = Game1.ticks,
            GameTime = Game1.timeOfDay,
            WorkerKey = key,
            WorkerName = FarmhandData.GetWorkerName(lodge, slot),
            Capability = capability,
            Phase = lodge.modData.GetValueOrDefault(FarmhandData.RolePhaseKey(capability)),
            AssignedLocation = lodge.modData.GetValueOrDefault(FarmhandData.RoleLocationKey(capability)),
            CurrentScreenLocation = Game1.currentLocation?.NameOrUniqueName,
            PlannedStart = movement is null ? null : ToTracePoint(movement.PlannedStart),
            PlannedTarget = movement is null ? null : ToTracePoint(movement.PlannedTarget),
            HasAvatar = movement?.HasAvatar ?? false,
            VisibleOnThisScreen = movement?.VisibleOnThisScreen ?? false,
            DrawnRecently = movement?.DrawnRecently ?? false,
            InViewport = movement?.InViewport ?? false,
            ScreenX = movement?.ScreenPosition?.X,
            ScreenY = movement?.ScreenPosition?.Y,
            AnimationPhase = movement?.AnimationPhase ?? 0,
            AnimationFrame = movement?.AnimationFrame ?? 0,
            AnimationOffsetY = movement?.AnimationOffsetY ?? 0,
            Facing = movement?.Facing ?? Game1.down,
            ActualX = movement?.ActualPosition?.X / Game1.tileSize,
            ActualY = movement?.ActualPosition?.Y / Game1.tileSize,
            RouteIndex = movement?.RouteIndex ?? 0,
            RouteCount = movement?.RouteCount ?? 0,
            Moving = movement?.Moving ?? false,
            Status = movement is null ? "assigned-no-avatar" : GetStatus(movement),
            Event = eventName,
            EventLocation = location.NameOrUniqueName,
            TaskTile = ToTracePoint(taskTile),
            ExpectedWorkerTile = ToTracePoint(expectedWorkerTile),
            ItemId = itemId,
            ItemStack = itemStack > 0 ? itemStack : null,
            Detail = detail
        });
    }

    /// <summary>Records assignment changes made by the host.</summary>
    public void RecordAssignment(Building lodge, string worker, string capability, bool assigned)
    {
        if (!this.tracing || !Context.IsWorldReady)
            return;

        // Planned start and target come from the lodge's modData. A value that is missing or fails
        // TryParsePoint becomes null. Avatar and animation fields stay at their defaults, because
        // this sample reflects only the assignment change.
        string name = FarmhandData.GetWorkerName(lodge, worker);
        this.AddSample(new MovementTraceSample
        {
            Tick = Game1.ticks,
            GameTime = Game1.timeOfDay,
            WorkerKey = FarmhandData.GetBuildingKey(lodge) + "|" + worker,
            WorkerName = name,
            Capability = capability,
            Phase = lodge.modData.GetValueOrDefault(FarmhandData.RolePhaseKey(capability)),
            AssignedLocation = lodge.modData.GetValueOrDefault(FarmhandData.RoleLocationKey(capability)),
            CurrentScreenLocation = Game1.currentLocation?.NameOrUniqueName,
            PlannedStart = FarmhandData.TryParsePoint(lodge.modData.GetValueOrDefault(FarmhandData.RoleStartKey(capability)), out Point start) ? ToTracePoint(start) : null,
            PlannedTarget = FarmhandData.TryParsePoint(lodge.modData.GetValueOrDefault(FarmhandData.RoleTargetKey(capability)), out Point target) ? ToTracePoint(target) : null,
            Event = assigned ? "assignment-acquired" : "assignment-released",
            Status = assigned ? "assigned-awaiting-renderer" : "released"
        });
    }

    /// <summary>Resets all local tracing state.</summary>
    public void Reset()
    {
        // Unlike "clear", Reset also drops latestMovement and the work list captured at start.
        this.tracing = false;
        this.samples.Clear();
        this.lastRouteSignatures.Clear();
        this.latestMovement.Clear();
        this.workAtStart = Array.Empty<WorkDebugItem>();
        this.droppedSamples = 0;
    }

    private void AddSample(MovementTraceSample sample)
    {
        // Overflow increments droppedSamples, which both status and the export report.
        if (this.samples.Count >= MaximumSamples)
        {
            this.droppedSamples++;
            return;
        }

        this.samples.Add(sample);
    }

    private void Export()
    {
        try
        {
            // The output goes under the current save folder, or under the mod folder when no save
            // path is available. The file name has one-second resolution, so two exports within
            // the same UTC second write to the same path, and File.WriteAllText replaces the first
            // file.
            string diagnosticsFolder = Path.Combine(Constants.CurrentSavePath ?? this.helper.DirectoryPath, "diagnostics", "farmhands");
            Directory.CreateDirectory(diagnosticsFolder);
            string path = Path.Combine(diagnosticsFolder, $"movement-{DateTime.UtcNow:yyyyMMdd-HHmmss}.json");
            // WorkAtExport calls ListAllWork again at export time. Samples are copied to an array,
            // so the exported object does not share the live list.
            MovementTraceExport export = new MovementTraceExport
            {
                SchemaVersion = 6,
                StartedUtc = this.startedUtc,
                ExportedUtc = DateTime.UtcNow,
                SaveId = Constants.SaveFolderName,
                Date = FarmhandData.GetDateKey(),
                LocalPlayerId = Game1.player.UniqueMultiplayerID,
                IsHost = Context.IsMainPlayer,
                ScreenId = Context.ScreenId,
                SpeedMultiplier = this.runtime.SpeedMultiplier,
                SampleIntervalTicks = SampleIntervalTicks,
                DroppedSamples = this.droppedSamples,
                WorkAtStart = this.workAtStart,
                WorkAtExport = this.workQueue.ListAllWork(),
                Samples = this.samples.ToArray()
            };

            // Null properties are skipped, which keeps unchanged routes and absent event fields
            // out of the file. A trailing newline is appended.
            File.WriteAllText(path, JsonSerializer.Serialize(export, new JsonSerializerOptions
            {
                WriteIndented = true,
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
            }) + Environment.NewLine);
            this.monitor.Log($"Farmhand movement trace exported to {path}", LogLevel.Info);
        }
        catch (Exception exception)
        {
            // Any failure while building the folder, serializing or writing is logged and not
            // rethrown, and the samples stay in memory for another try.
            this.monitor.Log($"Couldn't export the farmhand movement trace: {exception}", LogLevel.Error);
        }
    }

    /// <summary>
    /// Adds an item suffix only when ItemId has visible text.
    /// </summary>
    private static string FormatItem(WorkDebugItem item)
    {
        return string.IsNullOrWhiteSpace(item.ItemId) ? "" : $" — {item.ItemId}";
    }

    /// <summary>
    /// The nullable overload passes null through. The Select over a route of plain Points binds to
    /// the non-nullable overload below.
    /// </summary>
    private static TracePoint? ToTracePoint(Point? point)
    {
        return point is Point value ? new TracePoint { X = value.X, Y = value.Y } : null;
    }

    private static TracePoint ToTracePoint(Point point)
    {
        return new TracePoint { X = point.X, Y = point.Y };
    }

    /// <summary>
    /// The checks run in order and the first one that fails sets the status. Example: an avatar
    /// that is visible and drawn recently but outside the viewport gives "avatar-off-screen".
    /// </summary>
    private static string GetStatus(WorkerMovementSnapshot worker)
    {
        if (!worker.HasAvatar)
            return "assigned-no-avatar";
        if (!worker.VisibleOnThisScreen)
            return "avatar-other-location";
        if (!worker.DrawnRecently)
            return "avatar-not-submitted-for-draw";
        return worker.InViewport ? "avatar-drawn" : "avatar-off-screen";
    }
}

/// <summary>A complete, non-truncated host work inventory row.</summary>
internal sealed class WorkDebugItem
{
    /// <summary>
    /// The task fields are init-only, while the Queue fields have setters, so queue placement can
    /// be filled in after the row is created.
    /// </summary>
    public string LodgeKey { get; init; } = "";
    public string Category { get; init; } = "";
    public string Action { get; init; } = "";
    public string Location { get; init; } = "";
    public int TileX { get; init; }
    public int TileY { get; init; }
    public string? ItemId { get; init; }
    public string QueueKind { get; set; } = "";
    public string QueueCapability { get; set; } = "";
    public int QueuePosition { get; set; }
    public int QueuePriority { get; set; }
    public int QueueTrip { get; set; }
    /// <summary>
    /// A row counts as ready unless it is marked otherwise. QueueBlockedReason is printed only when
    /// this is false.
    /// </summary>
    public bool QueueReady { get; set; } = true;
    public string? QueueBlockedReason { get; set; }
}

/// <summary>One assigned worker's planned and rendered movement state.</summary>
internal sealed class WorkerMovementSnapshot
{
    public string WorkerKey { get; init; } = "";
    public string WorkerName { get; init; } = "";
    public string Capability { get; init; } = "";
    public string? Phase { get; init; }
    public string? AssignedLocation { get; init; }
    public Point? PlannedStart { get; init; }
    public Point? PlannedTarget { get; init; }
    /// <summary>
    /// Defaults to an empty array, so a snapshot with no route produces the signature "" and never
    /// a null reference.
    /// </summary>
    public IReadOnlyList<Point> PlannedRoute { get; init; } = Array.Empty<Point>();
    public bool HasAvatar { get; init; }
    public bool VisibleOnThisScreen { get; init; }
    public bool DrawnRecently { get; init; }
    public bool InViewport { get; init; }
    /// <summary>
    /// Null means no screen position is known, and the sample's ScreenX and ScreenY are then null
    /// as well.
    /// </summary>
    public Vector2? ScreenPosition { get; init; }
    public int AnimationPhase { get; init; }
    public int AnimationFrame { get; init; }
    public int AnimationOffsetY { get; init; }
    public int Facing { get; init; }
    public Vector2? ActualPosition { get; init; }
    public int RouteIndex { get; init; }
    public int RouteCount { get; init; }
    public bool Moving { get; init; }
}

/// <summary>Persisted movement and lifecycle diagnostics.</summary>
internal sealed class MovementTraceExport
{
    public int SchemaVersion { get; init; }
    public DateTime StartedUtc { get; init; }
    public DateTime ExportedUtc { get; init; }
    public string? SaveId { get; init; }
    /// <summary>
    /// Filled from FarmhandData.GetDateKey when the trace is exported.
    /// </summary>
    public string Date { get; init; } = "";
    public long LocalPlayerId { get; init; }
    public bool IsHost { get; init; }
    public int ScreenId { get; init; }
    public int SpeedMultiplier { get; init; }
    public int SampleIntervalTicks { get; init; }
    public int DroppedSamples { get; init; }
    /// <summary>
    /// Compared with WorkAtExport, this shows how the work list changed while the trace was
    /// running.
    /// </summary>
    public IReadOnlyList<WorkDebugItem> WorkAtStart { get; init; } = Array.Empty<WorkDebugItem>();
    public IReadOnlyList<WorkDebugItem> WorkAtExport { get; init; } = Array.Empty<WorkDebugItem>();
    public IReadOnlyList<MovementTraceSample> Samples { get; init; } = Array.Empty<MovementTraceSample>();
}

/// <summary>A deterministic local movement or lifecycle observation.</summary>
internal sealed class MovementTraceSample
{
    /// <summary>
    /// Tick is the game's update counter, while GameTime is Game1.timeOfDay at the moment of
    /// sampling.
    /// </summary>
    public int Tick { get; init; }
    public int GameTime { get; init; }
    public string WorkerKey { get; init; } = "";
    public string WorkerName { get; init; } = "";
    public string Capability { get; init; } = "";
    public string Status { get; init; } = "";
    public string? Phase { get; init; }
    public string? AssignedLocation { get; init; }
    public string? CurrentScreenLocation { get; init; }
    public TracePoint? PlannedStart { get; init; }
    public TracePoint? PlannedTarget { get; init; }
    /// <summary>
    /// Null on samples whose route matches the worker's previous one, and always null on assignment
    /// samples.
    /// </summary>
    public IReadOnlyList<TracePoint>? PlannedRoute { get; init; }
    public bool RouteChanged { get; init; }
    public bool HasAvatar { get; init; }
    public bool VisibleOnThisScreen { get; init; }
    public bool DrawnRecently { get; init; }
    public bool InViewport { get; init; }
    public float? ScreenX { get; init; }
    public float? ScreenY { get; init; }
    public int AnimationPhase { get; init; }
    public int AnimationFrame { get; init; }
    public int AnimationOffsetY { get; init; }
    public int Facing { get; init; }
    /// <summary>
    /// Fractional tile coordinates, derived from the pixel position divided by the tile size.
    /// </summary>
    public float? ActualX { get; init; }
    public float? ActualY { get; init; }
    public int RouteIndex { get; init; }
    public int RouteCount { get; init; }
    public bool Moving { get; init; }
    /// <summary>
    /// Set only by work events and assignment changes. Periodic movement samples leave it null.
    /// </summary>
    public string? Event { get; init; }
    public string? EventLocation { get; init; }
    public TracePoint? TaskTile { get; init; }
    public TracePoint? ExpectedWorkerTile { get; init; }
    public string? ItemId { get; init; }
    /// <summary>
    /// Null unless a positive stack was passed to RecordWorkEvent.
    /// </summary>
    public int? ItemStack { get; init; }
    public string? Detail { get; init; }
}

/// <summary>A compact tile coordinate.</summary>
internal sealed class TracePoint
{
    /// <summary>
    /// Holds tile coordinates copied from a Point, as used for routes, targets and task tiles.
    /// </summary>
    public int X { get; init; }
    public int Y { get; init; }
}
