/*
 * Pure arithmetic for whole-plot moves on a map split into horizontal bands of plotHeight tile
 * rows, numbered from 1 starting at row 0, where plot 1 is never a valid source or target. GetPlot
 * maps a row to its band, and SwapY uses it to exchange rows between two bands. The column helpers
 * test a point or a horizontal span against an owned column range.
 */
using System;

namespace QuantumFarm;

/// <summary>Validates whole-plot movement on the rectangular map.</summary>
internal static class PlotMovePolicy
{
    internal const int FirstMovablePlot = 2;

    internal static bool IsValidMove(int source, int target, int plotCount)
    {
        return source >= FirstMovablePlot
            && source <= plotCount
            && target >= FirstMovablePlot
            && target <= plotCount
            && source != target;
    }

    /// <summary>
    /// The division is done in float, so negative rows give 0, outside every plot; with plotHeight
    /// 20, row 45 gives floor(2.25) + 1 = 3.
    /// </summary>
    internal static int GetPlot(float tileY, int plotHeight) =>
        tileY < 0 ? 0 : (int)Math.Floor((double)(tileY / plotHeight)) + 1;

    /// <summary>
    /// With plotHeight 20, moving plot 2 to plot 4 turns row 25 into 65 and row 65 into 25, while
    /// rows in any other plot are returned unchanged.
    /// </summary>
    internal static float SwapY(float tileY, int source, int target, int plotHeight)
    {
        var sourcePlot = GetPlot(tileY, plotHeight);
        if (sourcePlot == source)
            return tileY + ((target - source) * plotHeight);
        if (sourcePlot == target)
            return tileY + ((source - target) * plotHeight);
        return tileY;
    }

    /// <summary>
    /// Plot 3 at plotHeight 20 spans rows 40 up to 60 exclusive.
    /// </summary>
    internal static bool IsWhollyInsidePlot(float top, float bottomExclusive, int plot, int plotHeight)
    {
        var minimum = (plot - 1) * plotHeight;
        var maximum = plot * plotHeight;
        return top >= minimum && bottomExclusive <= maximum;
    }

    internal static bool IsInsideOwnedColumns(float tileX, int left, int rightExclusive) =>
        tileX >= left && tileX < rightExclusive;

    /// <summary>Accepts a continuous rectangle edge exactly on the inclusive boundary.</summary>
    internal static bool IsWhollyInsideOwnedColumns(
        float leftEdge,
        float rightEdgeExclusive,
        int left,
        int rightExclusive) =>
        leftEdge >= left && rightEdgeExclusive <= rightExclusive;

    /// <summary>Treats left and right boundaries as half-open and detects any overlapping area.</summary>
    internal static bool TouchesOwnedColumns(
        float leftEdge,
        float rightEdgeExclusive,
        int left,
        int rightExclusive) => leftEdge < rightExclusive && rightEdgeExclusive > left;
}
