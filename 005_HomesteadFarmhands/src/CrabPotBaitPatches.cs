/*
 * Installs a Harmony postfix that replaces the result of CrabPot.NeedsBait with a check of the
 * bait slot alone.
 */
using HarmonyLib;
using StardewValley.Objects;

namespace HomesteadFarmhands;

// A crab pot needs bait exactly when its bait slot is empty.
internal static class CrabPotBaitPatches
{
    public static void Apply(Harmony harmony)
    {
        harmony.Patch(
            AccessTools.Method(typeof(CrabPot), nameof(CrabPot.NeedsBait)),
            postfix: new HarmonyMethod(typeof(CrabPotBaitPatches), nameof(AfterNeedsBait)));
    }

    private static void AfterNeedsBait(CrabPot __instance, ref bool __result)
    {
        // Overwrites the original result, so any other condition it weighed is ignored.
        __result = __instance.bait.Value == null;
    }
}
