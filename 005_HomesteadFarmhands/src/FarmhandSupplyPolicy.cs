using System;

namespace HomesteadFarmhands;

/// <summary>
/// Farmhand storage policy constraints.
/// </summary>
internal static class FarmhandSupplyPolicy
{
    /// <summary>Hay never enters farmhand storage.</summary>
    public const string HayId = "(O)178";

    /// <summary>
    /// Central allow-list: storage accepts only tools and recognized farmhand
    /// supply categories.
    /// </summary>
    internal static bool CanStore(
        string qualifiedItemId,
        bool isTool,
        bool isFence,
        bool isBait,
        bool isCropSeed,
        bool isFertilizer,
        bool isFruitTreeSapling,
        bool isAquariumRequest)
    {
        if (string.Equals(qualifiedItemId, HayId, StringComparison.Ordinal))
            return false;

        return isTool
            || isFence
            || isFruitTreeSapling
            || isAquariumRequest
            || isCropSeed
            || isFertilizer
            || isBait;
    }
}
