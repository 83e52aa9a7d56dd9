/*
 * Computes forage quality and collected stack size from profession flags and an injected random
 * source, so fixed rolls give repeatable results. Quality draws at most two rolls in order.
 */
using System;

namespace HomesteadFarmhands;

internal static class ForageHarvestLogic
{
    public static int GetQuality(bool hasBotanistProfession, int effectiveForagingLevel, Func<double> nextRoll)
    {
        if (hasBotanistProfession)
            return 4;

        var level = Math.Max(0, effectiveForagingLevel);
        // At level 10, a first roll under 10/30 returns 2. Otherwise a second roll under 10/15
        // returns 1, else 0. From level 30 up, the chance reaches 1 and no roll is drawn.
        if (Roll(nextRoll, level / 30f))
            return 2;
        return Roll(nextRoll, level / 15f) ? 1 : 0;
    }

    private static bool Roll(Func<double> nextRoll, float chance)
    {
        return chance >= 1f || nextRoll() < chance;
    }

    public static int GetCollectedStack(int sourceStack, bool hasGathererProfession, bool isFarmBuildingInterior, bool isQuestItem, double gathererRoll)
    {
        // Doubling needs the gatherer profession, a non-interior location, a non-quest item and a
        // roll under 0.2. A source stack of 0 or less still yields 1.
        var multiplier = hasGathererProfession && !isFarmBuildingInterior && !isQuestItem && gathererRoll < 0.2 ? 2 : 1;
        return Math.Max(1, sourceStack) * multiplier;
    }
}
