/*
 * Generates stable sites beside a house with the stable's bottom edge just above the porch row,
 * and picks the first site that a caller-supplied check accepts. Each site pairs the stable
 * footprint with a one-row approach strip on the porch row that joins the stable to the porch.
 */
using Microsoft.Xna.Framework;

namespace QuantumFarm;

internal static class StableFixturePlacement
{
    internal readonly record struct Site(Rectangle Footprint, Rectangle Approach)
    {
        /// <summary>
        /// Lists footprint tiles and then approach tiles, row by row, dropping repeats.
        /// </summary>
        internal IEnumerable<Point> Tiles => Enumerate(Footprint).Concat(Enumerate(Approach)).Distinct();
    }

    internal static IEnumerable<Site> Candidates(Rectangle house, Point porch, Point stableSize)
    {
        // A non-positive size yields no candidates.
        if (house.Width <= 0 || house.Height <= 0 || stableSize.X <= 0 || stableSize.Y <= 0)
            yield break;
        // Gaps from 0 to 6 are tried nearest first, left side before right, giving 14 candidates.
        // For a house spanning x 10 to 14, porch (12, 8) and a 4×3 stable at gap 0, the footprint
        // covers x 6..9, y 5..7 and the approach covers x 6..12 on row 8.
        for (var gap = 0; gap <= 6; gap++)
        foreach (var left in new[] { house.Left - stableSize.X - gap, house.Right + gap })
        {
            var footprint = new Rectangle(left, porch.Y - stableSize.Y, stableSize.X, stableSize.Y);
            var approachLeft = Math.Min(left, porch.X);
            var approachRight = Math.Max(footprint.Right, porch.X + 1);
            yield return new Site(footprint, new Rectangle(approachLeft, porch.Y, approachRight - approachLeft, 1));
        }
    }

    internal static bool TryChoose(Rectangle house, Point porch, Point size,
        Func<Site, bool> canClear, out Site site)
    {
        foreach (var candidate in Candidates(house, porch, size))
        {
            if (canClear(candidate))
            {
                site = candidate;
                return true;
            }
        }
        site = default;
        return false;
    }

    private static IEnumerable<Point> Enumerate(Rectangle area)
    {
        for (var y = area.Top; y < area.Bottom; y++)
        for (var x = area.Left; x < area.Right; x++)
            yield return new Point(x, y);
    }
}
