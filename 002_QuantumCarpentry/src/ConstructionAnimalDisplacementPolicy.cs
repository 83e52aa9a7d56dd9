/*
 * Lazily lists free tiles in square rings around an origin, from radius 1 up to maxRadius. Each
 * ring is walked clockwise from its top-left corner: top row, right column, bottom row, then left
 * column. Tiles in reservedTiles are skipped, and the origin itself is never produced.
 */
using System;
using System.Collections.Generic;

namespace QuantumCarpentry
{
    internal static class ConstructionAnimalDisplacementPolicy
    {
        internal static IEnumerable<(int X, int Y)> GetCandidateTiles(int originX, int originY, IReadOnlySet<(int X, int Y)> reservedTiles, int maxRadius)
        {
            // This is an iterator method, so the null check throws on the first MoveNext, not when
            // GetCandidateTiles is called.
            if (reservedTiles == null)
                throw new ArgumentNullException(nameof(reservedTiles));

            // A maxRadius of zero or less yields nothing. Ring r covers 8r tiles, and each corner
            // appears once. For origin (5,5) at radius 1: (4,4), (5,4), (6,4), (6,5), (6,6),
            // (5,6), (4,6), (4,5).
            for (int radius = 1; radius <= Math.Max(0, maxRadius); ++radius)
            {
                int left = originX - radius;
                int right = originX + radius;
                int top = originY - radius;
                int bottom = originY + radius;

                for (int x = left; x <= right; ++x)
                    if (!reservedTiles.Contains((x, top)))
                        yield return (x, top);
                for (int y = top + 1; y <= bottom; ++y)
                    if (!reservedTiles.Contains((right, y)))
                        yield return (right, y);
                for (int x = right - 1; x >= left; --x)
                    if (!reservedTiles.Contains((x, bottom)))
                        yield return (x, bottom);
                for (int y = bottom - 1; y > top; --y)
                    if (!reservedTiles.Contains((left, y)))
                        yield return (left, y);
            }
        }
    }
}
