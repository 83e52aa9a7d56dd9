/*
 * Keeps each worker slot's reserved capability and its used work ticks as strings in the lodge
 * building's modData, so every piece of state travels with that building. TryAcquire reserves the
 * first slot that is paid for today, has capacity left and holds no assignment. Release clears
 * every slot that holds a capability, and TickActive charges time only to slots that hold one.
 * StartDay wipes reservations and ticks and resets the reports. AssignmentChanged passes the
 * lodge, the slot, the capability and true when a reservation is made or false when one is
 * cleared.
 */
using StardewValley;
using StardewValley.Buildings;

namespace HomesteadFarmhands;

/// <summary>Performs thin state changes around the runtime-neutral Workforce model.</summary>
internal sealed class WorkforceCoordinator
{
    private readonly ModConfig config;
    public event Action<Building, string, string, bool>? AssignmentChanged;

    public WorkforceCoordinator(ModConfig config) => this.config = config;

    /// <summary>Reserves one paid worker for a profession.</summary>
    public bool TryAcquire(Building lodge, string capability, out string worker)
    {
        // Slots are tried in WorkerSlots order, so the earliest eligible slot always wins; when
        // none qualifies, the empty result means failure.
        worker = FarmhandData.WorkerSlots.FirstOrDefault(slot =>
            FarmhandData.IsPaidToday(lodge, slot)
            && WorkforceLogic.HasCapacity(GetWorkTicks(lodge, slot), MaximumWorkTicks)
            && string.IsNullOrEmpty(lodge.modData.GetValueOrDefault(FarmhandData.AssignedCapabilityKey(slot))))
            ?? "";
        if (worker.Length == 0)
            return false;
        // Nothing here stops two slots from holding the same capability, which is why Release
        // checks every slot.
        lodge.modData[FarmhandData.AssignedCapabilityKey(worker)] = capability;
        AssignmentChanged?.Invoke(lodge, worker, capability, true);
        return true;
    }

    public bool HasAssignment(Building lodge, string capability) =>
        FarmhandData.WorkerSlots.Any(slot => string.Equals(lodge.modData.GetValueOrDefault(FarmhandData.AssignedCapabilityKey(slot)), capability, StringComparison.Ordinal));

    /// <summary>Gets the reserved worker whose Weekly Focus belongs to a profession.</summary>
    /// <param name="lodge">The Farmhouse or Cabin.</param>
    /// <param name="capability">A FarmhandData capability value.</param>
    /// <returns>The slot value, or null when the profession is not assigned.</returns>
    public string? GetWorkerForCapability(Building lodge, string capability)
    {
        // Returns the first matching slot in WorkerSlots order, compared ordinally, or null when
        // no slot holds the capability.
        return FarmhandData.WorkerSlots.FirstOrDefault(slot =>
            string.Equals(lodge.modData.GetValueOrDefault(FarmhandData.AssignedCapabilityKey(slot)), capability, StringComparison.Ordinal));
    }

    /// <summary>Gets the profession reserved for a worker slot.</summary>
    public string? GetCapabilityForWorker(Building lodge, string worker) =>
        lodge.modData.GetValueOrDefault(FarmhandData.AssignedCapabilityKey(worker));

    /// <summary>Clears every reservation owned by a profession.</summary>
    public void Release(Building lodge, string capability)
    {
        foreach (var slot in FarmhandData.WorkerSlots)
        {
            if (string.Equals(lodge.modData.GetValueOrDefault(FarmhandData.AssignedCapabilityKey(slot)), capability, StringComparison.Ordinal))
            {
                // The event fires before the key is removed, so handlers still find the
                // reservation in modData while they run.
                AssignmentChanged?.Invoke(lodge, slot, capability, false);
                lodge.modData.Remove(FarmhandData.AssignedCapabilityKey(slot));
            }
        }
    }

    /// <summary>Advances the stored work ticks of every worker with an assignment.</summary>
    public void TickActive(IEnumerable<(Farm farm, Building lodge)> lodges, int multiplier)
    {
        foreach (var (_, lodge) in lodges)
        {
            foreach (var slot in FarmhandData.WorkerSlots)
            {
                if (string.IsNullOrEmpty(GetCapabilityForWorker(lodge, slot)))
                    continue;
                // Each call adds at least one tick, scaled by the multiplier, and stops at the
                // daily maximum. For example, with a maximum of 25200, a count of 25195 and a
                // multiplier of 10 it lands on 25200, after which HasCapacity rejects the slot for
                // new reservations.
                var ticks = Math.Min(MaximumWorkTicks, GetWorkTicks(lodge, slot) + Math.Max(1, multiplier));
                lodge.modData[FarmhandData.WorkTicksKey(slot)] = ticks.ToString();
            }
        }
    }

    /// <summary>
    /// Uses the same three conditions as TryAcquire but does not reserve anything.
    /// </summary>
    public bool HasAvailableWorker(Building lodge) =>
        FarmhandData.WorkerSlots.Any(slot =>
            FarmhandData.IsPaidToday(lodge, slot)
            && WorkforceLogic.HasCapacity(GetWorkTicks(lodge, slot), MaximumWorkTicks)
            && string.IsNullOrEmpty(GetCapabilityForWorker(lodge, slot)));

    /// <summary>Gets the work ticks a worker has consumed today.</summary>
    public int GetWorkTicks(Building lodge, string worker)
    {
        // A missing or unparsable value counts as 0 ticks, and a negative value is raised to 0.
        return int.TryParse(lodge.modData.GetValueOrDefault(FarmhandData.WorkTicksKey(worker)), out var ticks)
            ? Math.Max(0, ticks) : 0;
    }

    public int GetWorkMinutes(Building lodge, string worker)
    {
        // Integer division drops partial ten-minute blocks, e.g. 900 ticks gives 2 blocks, which
        // is 20 minutes.
        return GetWorkTicks(lodge, worker) / WorkforceLogic.TicksPerTenGameMinutes * 10;
    }

    /// <summary>
    /// Recomputed from config on every read, so a changed WorkMinutesPerWorker takes effect at
    /// once.
    /// </summary>
    public int MaximumWorkTicks => WorkforceLogic.GetMaximumWorkTicks(config.WorkMinutesPerWorker);

    /// <summary>Clears old worker data when the day begins.</summary>
    public void StartDay(Building lodge)
    {
        // Removes each slot's reservation and tick count and resets its report text, then removes
        // the active-queue keys of the legacy roles.
        foreach (var slot in FarmhandData.WorkerSlots)
        {
            lodge.modData.Remove(FarmhandData.AssignedCapabilityKey(slot));
            lodge.modData.Remove(FarmhandData.WorkTicksKey(slot));
            lodge.modData[FarmhandData.WorkerReportKey(slot)] = "0 tasks completed";
        }
        foreach (var role in FarmhandData.LegacyRoles)
            lodge.modData.Remove("garnovex.HomesteadFarmhands/Queue/Active/" + role);
    }
}
