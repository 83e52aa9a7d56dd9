/*
 * Collects a machine's output only when it is ready and non-empty, is not a crab pot, and is not
 * waiting on player or recorded input.
 */
namespace HomesteadFarmhands;

internal static class GardenerOutputLogic
{
    public const string LightningRodId = "(BC)9";

    public static bool ShouldCollect(bool isCrabPot, bool acceptsPlayerInput, bool hasRecordedInput, bool readyForHarvest, bool hasOutput) =>
        !isCrabPot && !acceptsPlayerInput && !hasRecordedInput && readyForHarvest && hasOutput;
}
