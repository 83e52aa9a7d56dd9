/*
 * Picks the next queued job for a lodge's workers. It reads work facts from the daily workload
 * tracker, hides jobs deferred during the current game minute, and caches that list for one game
 * tick. TryAcquire succeeds only when the top ready item for the lodge belongs to the asking
 * capability, so capabilities take turns rather than race. The chosen kind is kept in memory and
 * in the building's modData until the workforce coordinator reports the assignment released, which
 * clears both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using StardewValley;
using StardewValley.Buildings;

namespace HomesteadFarmhands;

internal sealed class FarmhandWorkQueue
{
    private readonly DailyWorkloadTracker workload;
    private readonly WorkforceCoordinator workforce;
    /// <summary>
    /// Keyed by building key plus capability. Holds the kind each running assignment took, and is
    /// cleared only through OnAssignmentChanged or Reset.
    /// </summary>
    private readonly Dictionary<string, WorkQueueKind> activeKinds = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by building key, capability and kind. An entry blocks only while its recorded time
    /// equals Game1.timeOfDay, so old entries linger but no longer matter.
    /// </summary>
    private readonly Dictionary<string, DeferredSelection> deferredSelections = new(StringComparer.Ordinal);
    private IReadOnlyList<WorkDebugItem> cachedWork = [];
    /// <summary>
    /// Setting this to -1 marks the tick cache stale, so GetCurrentWork rebuilds on its next call.
    /// </summary>
    private int cachedTick = -1;

    public FarmhandWorkQueue(DailyWorkloadTracker workload, WorkforceCoordinator workforce)
    {
        this.workload = workload;
        this.workforce = workforce;
        // The remembered kind must be dropped when an assignment ends; the handler ignores new
        // assignments.
        workforce.AssignmentChanged += this.OnAssignmentChanged;
    }

    public bool TryAcquire(Building lodge, string capability, IReadOnlySet<WorkQueueKind> supportedKinds, out WorkQueueKind selectedKind, out string worker)
    {
        // These defaults are what the out values hold on every failure path, so callers must check
        // the return value.
        selectedKind = WorkQueueKind.GreenhouseGather;
        worker = "";
        // Exits before building the work list when no worker is free or this capability already
        // holds one.
        if (!this.workforce.HasAvailableWorker(lodge) || this.workforce.HasAssignment(lodge, capability))
            return false;

        var lodgeKey = FarmhandData.GetBuildingKey(lodge);
        // A worker holds one assignment at a time. Skipping work whose capability is already assigned
        // to a worker slot keeps two capabilities from acquiring the same pool worker independently.
        var busyCapabilities = FarmhandData.WorkerSlots
            .Select(slot => this.workforce.GetCapabilityForWorker(lodge, slot))
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Cast<string>().ToHashSet(StringComparer.Ordinal);
        // Only the single best ready item for the lodge is considered: lowest QueuePriority, then
        // QueuePosition. If it belongs to another capability, the call fails instead of falling
        // back. For example, an item at priority 0 for another capability blocks this one even if
        // this one has an item at priority 1.
        var item = this.GetCurrentWork()
            .Where(item => item.LodgeKey == lodgeKey && item.QueueReady && !busyCapabilities.Contains(item.QueueCapability))
            .OrderBy(item => item.QueuePriority)
            .ThenBy(item => item.QueuePosition)
            .FirstOrDefault();
        // The workforce acquisition is checked last, so a worker is taken only after every check
        // on the item has passed.
        if (item is null || !string.Equals(item.QueueCapability, capability, StringComparison.Ordinal) || !Enum.TryParse(item.QueueKind, out selectedKind)
            || !supportedKinds.Contains(selectedKind) || !this.workforce.TryAcquire(lodge, capability, out worker))
            return false;

        this.activeKinds[GetActiveKey(lodge, capability)] = selectedKind;
        // Mirrors the kind on the building under a per-capability key; GetActiveKind reads only
        // the in-memory dictionary.
        lodge.modData["garnovex.HomesteadFarmhands/Queue/Active/" + capability] = selectedKind.ToString();
        return true;
    }

    public WorkQueueKind? GetActiveKind(Building lodge, string capability)
        => this.activeKinds.TryGetValue(GetActiveKey(lodge, capability), out var kind) ? kind : null;

    public void Defer(Building lodge, string capability, WorkQueueKind kind, string reason)
    {
        var deferredKey = GetDeferredKey(lodge, capability, kind);
        // Stamps the current time of day, so ListAllWork blocks this kind only until timeOfDay
        // changes.
        this.deferredSelections[deferredKey] = new DeferredSelection(Game1.timeOfDay, reason);
        // Drops the tick cache so a TryAcquire later in the same tick already sees the deferral.
        this.cachedTick = -1;
    }

    /// <summary>Returns current queue facts without committing the acquisition that exposes them.</summary>
    public IReadOnlyList<WorkDebugItem> ListAllWork()
    {
        // Fresh facts from the tracker are edited in place; this neither acquires a worker nor
        // fills the tick cache.
        var facts = this.workload.ListAllWork();
        foreach (var fact in facts)
        {
            if (!fact.QueueReady || !Enum.TryParse<WorkQueueKind>(fact.QueueKind, out var kind))
                continue;
            // Work deferred during the current game minute stays blocked until the time changes.
            var deferredKey = GetDeferredKey(fact.LodgeKey, fact.QueueCapability, kind);
            if (!this.deferredSelections.TryGetValue(deferredKey, out var deferred) || deferred.GameTime != Game1.timeOfDay)
                continue;
            fact.QueueReady = false;
            fact.QueueBlockedReason = deferred.Reason;
        }
        return facts;
    }

    public void Reset()
    {
        this.activeKinds.Clear();
        this.deferredSelections.Clear();
        this.cachedWork = [];
        this.cachedTick = -1;
    }

    private IReadOnlyList<WorkDebugItem> GetCurrentWork()
    {
        // All TryAcquire calls within one Game1.ticks value share one list unless Defer or a
        // release clears it.
        var tick = Game1.ticks;
        if (this.cachedTick != tick)
        {
            this.cachedWork = this.ListAllWork();
            this.cachedTick = tick;
        }
        return this.cachedWork;
    }

    private void OnAssignmentChanged(Building lodge, string worker, string capability, bool assigned)
    {
        // Only releases matter here, because TryAcquire already recorded the kind when assigning.
        if (assigned)
            return;
        this.activeKinds.Remove(GetActiveKey(lodge, capability));
        lodge.modData.Remove("garnovex.HomesteadFarmhands/Queue/Active/" + capability);
        this.cachedTick = -1;
    }

    private static string GetActiveKey(Building lodge, string capability) => FarmhandData.GetBuildingKey(lodge) + "|" + capability;

    private static string GetDeferredKey(Building lodge, string capability, WorkQueueKind kind) => GetDeferredKey(FarmhandData.GetBuildingKey(lodge), capability, kind);

    private static string GetDeferredKey(string lodgeKey, string capability, WorkQueueKind kind) => lodgeKey + "|" + capability + "|" + kind;

    private readonly record struct DeferredSelection(int GameTime, string Reason);
}
