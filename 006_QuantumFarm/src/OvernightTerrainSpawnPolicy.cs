/*
 * Lets an overnight spawn place a terrain feature only on a tile that has none.
 */
namespace QuantumFarm;

internal static class OvernightTerrainSpawnPolicy
{
    public static bool ShouldAdd(bool tileAlreadyHasTerrainFeature) =>
        !tileAlreadyHasTerrainFeature;
}
