/*
 * Reads a tree's protection marker by exact ordinal match. Only "player" protects, and "legacy" is
 * flagged to clear. An unprotected tree below its mature stage is removed.
 */
using System;

namespace HomesteadFarmhands;

internal static class GardenerTreeLogic
{
    public static bool IsPlayerProtected(string? protectionMarker) =>
        string.Equals(protectionMarker, "player", StringComparison.Ordinal);

    public static bool ShouldClearLegacyProtection(string? protectionMarker) =>
        string.Equals(protectionMarker, "legacy", StringComparison.Ordinal);

    public static bool ShouldRemove(int growthStage, int matureStage, bool hasPlayerProtection) =>
        growthStage < matureStage && !hasPlayerProtection;
}
