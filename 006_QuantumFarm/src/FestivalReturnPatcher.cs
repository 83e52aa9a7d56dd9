/*
 * Hooks event exit with Harmony. The prefix records whether the exiting event was a festival,
 * before exitEvent runs. The postfix uses that saved flag and the manager stored by ApplyPatches
 * to redirect a festival exit to the player's home arrival tile on the Farm.
 */
using HarmonyLib;
using Microsoft.Xna.Framework;
using StardewValley;

namespace QuantumFarm
{
    internal static class FestivalReturnPatcher
    {
        private static MainFarmManager mainFarm;

        internal static void ApplyPatches(Harmony harmony, MainFarmManager manager)
        {
            mainFarm = manager;

            harmony.Patch(
                original: AccessTools.Method(typeof(Event), nameof(Event.exitEvent)),
                prefix: new HarmonyMethod(typeof(FestivalReturnPatcher), nameof(BeforeExitEvent)),
                postfix: new HarmonyMethod(typeof(FestivalReturnPatcher), nameof(AfterExitEvent)));
        }


        private static void BeforeExitEvent(Event __instance, out bool __state)
            => __state = __instance != null && __instance.isFestival;

        internal static void AfterExitEvent(Event __instance, bool __state)
        {
            Farmer player = Game1.player;
            // The redirect is skipped when a forced event left a return location, when the manager
            // is unset or inactive, or when there is no player.
            if (!FestivalReturnPolicy.ShouldRouteToOwnedPorch(
                    __state,
                    mainFarm?.IsActive(null) == true,
                    player is not null,
                    !string.IsNullOrEmpty(player?.locationBeforeForcedEvent.Value)))
                return;

            Point arrival = mainFarm.GetHomeArrival(player);
            __instance.setExitLocation("Farm", arrival.X, arrival.Y);
        }
    }
}
