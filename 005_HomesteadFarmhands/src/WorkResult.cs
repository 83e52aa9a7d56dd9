/*
 * Outcomes a worker action can report, with None when nothing was done.
 */
namespace HomesteadFarmhands;

/// <summary>A capability performs at most one domain action per tick.</summary>
internal enum WorkResult
{
    None,
    Harvested,
    Watered,
    Fertilized,
    Planted,
    Hoed,
    ClearedDeadCrop,
    HarvestBinFull
}
