/*
 * Declares combinable grower supply needs and the exterior station kinds.
 */
namespace HomesteadFarmhands;

/// <summary>
/// Bit flags combine, so Hoe | WateringCan has the value 5 and None means nothing is needed.
/// </summary>
[Flags]
internal enum GrowerSupplyNeed
{
    None = 0,
    Hoe = 1 << 0,
    CropSeeds = 1 << 1,
    WateringCan = 1 << 2,
    FruitTreeSaplings = 1 << 3
}

internal enum ExteriorStation { None, Supplies, Ledger, Harvest }
