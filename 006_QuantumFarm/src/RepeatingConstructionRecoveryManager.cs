/*
 * Records pending construction and upgrade counters on the host before the overnight, then just
 * before saving compares them with the live buildings. Where an ordinary day left them unchanged,
 * it advances one day and updates the matching builder entries. CaptureBeforeOvernight must run
 * before RepairBeforeSave. RepairBeforeSave clears the snapshots on every path, including early
 * return and exceptions, so each capture is used at most once. Reset discards a capture without
 * repairing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.Network;

namespace QuantumFarm;

/// <summary>Repairs a local ordinary day that SDV finished before an overnight synchronization.</summary>
internal sealed class RepeatingConstructionRecoveryManager
{
    /// <summary>
    /// Holds references to the live location and building, plus both counters as they were at
    /// capture time.
    /// </summary>
    private sealed record ConstructionSnapshot(
        GameLocation Location,
        Building Building,
        int ConstructionDays,
        int UpgradeDays);

    private readonly IHostSoloModeApiSource manager;
    private readonly IMonitor monitor;
    private readonly List<ConstructionSnapshot> snapshots = [];

    public RepeatingConstructionRecoveryManager(IHostSoloModeApiSource manager, IMonitor monitor)
    {
        this.manager = manager;
        this.monitor = monitor;
    }

    public void CaptureBeforeOvernight()
    {
        // Clears first so that snapshots from an earlier night do not survive when the guard below
        // returns early.
        snapshots.Clear();
        if (!Context.IsWorldReady || !Context.IsMainPlayer || !manager.IsActive)
            return;

        foreach (var location in Game1.locations)
        {
            if (location is null || !manager.ShouldProgressLocation(location))
                continue;
            foreach (var building in location.buildings)
            {
                // Only buildings with pending work on tile rows the manager lets progress are
                // watched.
                if ((building.daysOfConstructionLeft.Value > 0 || building.daysUntilUpgrade.Value > 0)
                    && manager.ShouldProgressMainFarmTile(location, building.tileY.Value))
                {
                    snapshots.Add(new(location, building, building.daysOfConstructionLeft.Value, building.daysUntilUpgrade.Value));
                }
            }
        }

        if (snapshots.Count > 0)
            monitor.Log($"Watching {snapshots.Count} repeating-day construction project(s) through the overnight save.", LogLevel.Trace);
    }

    public void RepairBeforeSave()
    {
        if (snapshots.Count == 0)
            return;
        try
        {
            // Returning here still runs the finally block, so the snapshots are discarded.
            if (!Context.IsWorldReady || !Context.IsMainPlayer || !manager.IsActive)
                return;

            var isFestival = Utility.isFestivalDay(Game1.dayOfMonth, Game1.season);
            // Green rain in year 1 or earlier counts as blocked and prevents repair.
            var isBlockedGreenRain = Game1.isGreenRain && Game1.year <= 1;
            foreach (var snapshot in snapshots)
            {
                var building = snapshot.Building;
                // Skips a building that has been removed since capture, a location or tile row
                // that no longer progresses, or a case the policy rejects, such as changed
                // counters or a festival.
                if (!snapshot.Location.buildings.Contains(building)
                    || !manager.ShouldProgressLocation(snapshot.Location)
                    || !manager.ShouldProgressMainFarmTile(snapshot.Location, building.tileY.Value)
                    || !RepeatingConstructionPolicy.ShouldRepairStalledOrdinaryDay(
                        manager.IsActive,
                        locationShouldProgress: true,
                        isFestivalDay: isFestival,
                        isBlockedGreenRain: isBlockedGreenRain,
                        constructionDaysBefore: snapshot.ConstructionDays,
                        upgradeDaysBefore: snapshot.UpgradeDays,
                        constructionDaysAfter: building.daysOfConstructionLeft.Value,
                        upgradeDaysAfter: building.daysUntilUpgrade.Value))
                {
                    continue;
                }

                // Advances first so that RefreshBuilderCounters reads the new remaining days.
                AdvanceOneConstructionDay(building);
                RefreshBuilderCounters(snapshot.Location, building);
                monitor.Log(
                    $"Recovered stalled repeating-day construction for {building.buildingType.Value} at {snapshot.Location.NameOrUniqueName} ({building.tileX.Value}, {building.tileY.Value}) before saving.",
                    LogLevel.Info);
            }
        }
        finally
        {
            // Clears even when a repair step throws.
            snapshots.Clear();
        }
    }

    public void Reset()
    {
        snapshots.Clear();
    }

    /// <summary>
    /// Construction days take priority over upgrade days. A counter of 1 calls FinishConstruction
    /// instead of being decremented. For example, 3 becomes 2, and 1 finishes the work.
    /// </summary>
    internal static void AdvanceOneConstructionDay(Building building)
    {
        if (building.daysOfConstructionLeft.Value > 0)
        {
            if (building.daysOfConstructionLeft.Value == 1)
            {
                building.FinishConstruction();
                return;
            }
            building.daysOfConstructionLeft.Value--;
            return;
        }
        if (building.daysUntilUpgrade.Value > 0)
        {
            if (building.daysUntilUpgrade.Value == 1)
            {
                building.FinishConstruction();
                return;
            }
            building.daysUntilUpgrade.Value--;
        }
    }

    internal static void RefreshBuilderCounters(GameLocation location, Building building)
    {
        // Does nothing if world state or the builder collection is unavailable.
        if (Game1.netWorldState?.Value?.Builders is not { } builders)
            return;
        // Uses the larger of the two counters as the days still remaining.
        var remainingDays = Math.Max(building.daysOfConstructionLeft.Value, building.daysUntilUpgrade.Value);
        // Matches builder entries by location name and exact tile. ToArray copies the matches so
        // entries can be removed while looping.
        foreach (var pair in builders.Pairs.Where(pair =>
            pair.Value.buildingLocation.Value == location.NameOrUniqueName
            && pair.Value.buildingTile.Value.X == building.tileX.Value
            && pair.Value.buildingTile.Value.Y == building.tileY.Value).ToArray())
        {
            // If both counters are zero or below, the entry is removed; otherwise daysUntilBuilt
            // is set to the remaining days, for example 2.
            if (remainingDays <= 0)
                builders.Remove(pair.Key);
            else
                pair.Value.daysUntilBuilt.Value = remainingDays;
        }
    }
}
