/*
 * Fixes the animal feeding rules: silo capacity is 999, and the vanilla auto-feeder is always
 * refused.
 */
namespace HomesteadFarmhands;

/// <summary>Standalone ownership boundary for animal feeding paths.</summary>
internal static class FarmhandAnimalCarePolicy
{
    public const int SiloCapacity = 999;

    /// <summary>The vanilla auto-feeder is never allowed.</summary>
    public static bool AllowVanillaAutoFeeder => false;
}
