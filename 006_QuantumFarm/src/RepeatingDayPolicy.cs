/*
 * Pure functions for repeating days: picking the real previous date a loop imports from, mapping a
 * tile row to a plot number, testing frozen plots, and deciding whether an owned location
 * progresses.
 */
using System;
using System.Collections.Generic;

namespace QuantumFarm;

/// <summary>Pure policy for real calendar motion and isolated starter-farm mutation.</summary>
internal static class RepeatingDayPolicy
{
    /// <summary>Selects the only real previous day a repeating loop may import from.</summary>
    internal static (int TotalDays, uint DaysPlayed) SelectLoopAnchor(
        int currentTotalDays,
        uint currentDaysPlayed,
        bool hasPreviousAnchor,
        int previousTotalDays,
        uint previousDaysPlayed)
    {
        // Day 0 or earlier has no previous date, so this throws.
        if (currentTotalDays <= 0)
            throw new ArgumentOutOfRangeException(nameof(currentTotalDays), "The first playable day has no previous Stardew date.");
        // When the current day equals the stored anchor's day, the anchor is reused. Otherwise the
        // previous day is used: for example 57/60 gives (56, 59), and a days-played value of 0
        // stays 0.
        if (hasPreviousAnchor && currentTotalDays == previousTotalDays)
            return (previousTotalDays, previousDaysPlayed);
        return (currentTotalDays - 1, currentDaysPlayed > 0 ? currentDaysPlayed - 1 : 0);
    }

    internal static int GetPlot(int absoluteTileY, int plotHeight, int plotCount)
    {
        // Plots are 1-based bands of plotHeight rows, and the last plot absorbs any overflow. With
        // height 20 and 3 plots, row 45 gives 3 and row 90 gives min(5, 3) = 3. Invalid input
        // gives 0.
        return absoluteTileY >= 0 && plotHeight > 0 && plotCount > 0
            ? Math.Min(absoluteTileY / plotHeight + 1, plotCount)
            : 0;
    }

    internal static bool IsFrozenPlotTile(
        int absoluteTileY,
        int plotHeight,
        int plotCount,
        ISet<int> frozenPlots)
    {
        // A null set is never frozen. Invalid input maps to plot 0, which counts as frozen only if
        // the set contains 0.
        return frozenPlots is not null && frozenPlots.Contains(GetPlot(absoluteTileY, plotHeight, plotCount));
    }

    internal static bool ShouldProgressOwnedLocation(string ownerId, ISet<string> onlinePlayerIds)
    {
        // A location with no owner (blank id) always progresses; otherwise its owner must be
        // online.
        return string.IsNullOrWhiteSpace(ownerId) || onlinePlayerIds is not null && onlinePlayerIds.Contains(ownerId);
    }
}
