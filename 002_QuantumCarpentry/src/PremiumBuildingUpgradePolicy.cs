/*
 * Names two premium buildings and the deluxe buildings they upgrade from, plus the modData key
 * that marks a reserved footprint. It also offers lookups over that pairing and a placement test.
 * CanPlace checks a width-by-height rectangle and extra offset tiles with one callback, and the
 * tile below the human door with another.
 */
using System;
using System.Collections.Generic;

namespace QuantumCarpentry
{
    internal static class PremiumBuildingUpgradePolicy
    {
        internal const string PremiumCoopId = "FlashShifter.StardewValleyExpandedCP_PremiumCoop";
        internal const string PremiumBarnId = "FlashShifter.StardewValleyExpandedCP_PremiumBarn";
        internal const string DeluxeCoopId = "Deluxe Coop";
        internal const string DeluxeBarnId = "Deluxe Barn";
        internal const string ReservedFootprintKey = "dortatro.QuantumFarm/PremiumUpgradeFootprint";

        /// <summary>
        /// Keys compare case-insensitively, which matches the case-insensitive type check in
        /// FinishConstruction_ClearPremiumUpgradeFootprint_Postfix.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string> UpgradeSources =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                [PremiumCoopId] = DeluxeCoopId,
                [PremiumBarnId] = DeluxeBarnId
            };

        internal static bool TryGetSource(string upgradeId, out string sourceId)
            => UpgradeSources.TryGetValue(upgradeId ?? "", out sourceId);

        internal static bool IsReservedUpgrade(string upgradeId)
            => TryGetSource(upgradeId, out _);

        internal static bool CanPlace(
            int x,
            int y,
            int width,
            int height,
            Func<int, int, bool> isBuildable,
            IEnumerable<(int X, int Y)> additionalTiles,
            int humanDoorX,
            int humanDoorY,
            Func<int, int, bool> isDoorAccessible)
        {
            // An empty size or a missing callback rejects the placement outright.
            if (width <= 0 || height <= 0 || isBuildable == null || isDoorAccessible == null)
                return false;

            for (int tileY = 0; tileY < height; ++tileY)
            {
                for (int tileX = 0; tileX < width; ++tileX)
                {
                    if (!isBuildable(x + tileX, y + tileY))
                        return false;
                }
            }

            // The extra tiles are offsets from (x, y). A null sequence counts as empty.
            foreach (var tile in additionalTiles ?? Array.Empty<(int X, int Y)>())
            {
                if (!isBuildable(x + tile.X, y + tile.Y))
                    return false;
            }

            // A negative door coordinate skips the door check. Otherwise the tile one row below
            // the door is tested. For example, origin (10, 20) with door (3, 2) checks (13, 23).
            return humanDoorX < 0 || humanDoorY < 0
                || isDoorAccessible(x + humanDoorX, y + humanDoorY + 1);
        }
    }
}
