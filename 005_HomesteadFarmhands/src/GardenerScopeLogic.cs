/*
 * Limits gardener work by location: on the Homestead map everything is in scope, while on the main
 * farm a target counts only in the same Y band as the lodge.
 */
namespace HomesteadFarmhands;

internal static class GardenerScopeLogic
{
    /// <summary>Vanilla Main Farm splits by 18-tile Y bands (y=0–17, y=18–35, y=36–53, y=54–70).</summary>
    public const int MainFarmPlotHeight = 18;

    public static bool IsInScope(
        bool isHomestead,
        bool isMainFarm,
        int lodgeTileY,
        int targetTileY)
    {
        if (isHomestead)
            return true;
        // Negative tiles are rejected because truncating division would put y=-5 in band 0 with
        // y=5.
        if (!isMainFarm || lodgeTileY < 0 || targetTileY < 0)
            return false;
        // Lodge y=20 and target y=35 both give band 1, so the target is in scope; y=36 gives band
        // 2.
        return lodgeTileY / MainFarmPlotHeight == targetTileY / MainFarmPlotHeight;
    }

    public static bool ShouldCollectLooseForage(
        bool isHomestead,
        bool isMainFarm,
        int lodgeTileY,
        int targetTileY,
        bool isLooseForage) =>
        isLooseForage && IsInScope(isHomestead, isMainFarm, lodgeTileY, targetTileY);
}
