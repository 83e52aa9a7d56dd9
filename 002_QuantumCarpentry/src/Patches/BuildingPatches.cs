/*
 * Harmony patches on Building. On the host, a postfix on LoadFromBuildingData gives a building
 * marked for a premium upgrade the premium template's size while the upgrade runs. A
 * FinishConstruction postfix removes that mark once the building has become the premium type. A
 * dayUpdate prefix and postfix share one static flag to detect the day construction ends, and then
 * show a HUD message. The shared flag relies on the prefix and postfix running back to back for
 * the same building.
 */
using System;
using System.Linq;
using HarmonyLib;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.GameData.Buildings;

namespace QuantumCarpentry.Patches
{
    [HarmonyPatch(typeof(Building))]
    public static class BuildingPatches
    {

        // Reserve the upgraded building's template footprint only while the upgrade is in progress.
        [HarmonyPatch(nameof(Building.LoadFromBuildingData))]
        [HarmonyPostfix]
        public static void LoadFromBuildingData_ReservePremiumUpgradeFootprint_Postfix(Building __instance)
        {
            // The size is changed only when all of these hold: the player is the host, the upgrade
            // has days left, the modData mark exists, the mark names a known premium upgrade, and
            // the game has data for it.
            if (!Context.IsMainPlayer
                || __instance.daysUntilUpgrade.Value <= 0
                || !__instance.modData.TryGetValue(PremiumBuildingUpgradePolicy.ReservedFootprintKey, out string upgradeId)
                || !PremiumBuildingUpgradePolicy.IsReservedUpgrade(upgradeId)
                || !Game1.buildingData.TryGetValue(upgradeId, out BuildingData premiumData))
                return;

            // The width and height come from the premium template, so the larger footprint stays
            // occupied until the upgrade finishes.
            __instance.tilesWide.Value = premiumData.Size.X;
            __instance.tilesHigh.Value = premiumData.Size.Y;
        }

        [HarmonyPatch(nameof(Building.FinishConstruction))]
        [HarmonyPostfix]
        public static void FinishConstruction_ClearPremiumUpgradeFootprint_Postfix(Building __instance)
        {
            // The mark is removed only after the upgrade has finished and the type matches,
            // compared case-insensitively. Otherwise the mark stays, and the footprint is reserved
            // again the next time the data loads.
            if (__instance.daysUntilUpgrade.Value == 0
                && __instance.modData.TryGetValue(PremiumBuildingUpgradePolicy.ReservedFootprintKey, out string upgradeId)
                && string.Equals(__instance.buildingType.Value, upgradeId, StringComparison.OrdinalIgnoreCase))
            {
                __instance.modData.Remove(PremiumBuildingUpgradePolicy.ReservedFootprintKey);
            }
        }


        /// <summary>
        /// This postfix has an empty body, so the game's result passes through unchanged.
        /// </summary>
        [HarmonyPatch(nameof(Building.isUnderConstruction))]
        [HarmonyPostfix]
        public static void IsUnderConstruction_Postfix(Building __instance, ref bool __result)
        {
        }
        
        /// <summary>
        /// One flag serves every building. The prefix writes it and the postfix of the same
        /// dayUpdate call reads it.
        /// </summary>
        private static bool wasUnderConstructionBeforeDayUpdate;

        [HarmonyPatch(nameof(Building.dayUpdate))]
        [HarmonyPrefix]
        private static void DayUpdate_Prefix(Building __instance)
        {
            // Only daysOfConstructionLeft is tracked. daysUntilUpgrade is not consulted here.
            wasUnderConstructionBeforeDayUpdate = __instance.daysOfConstructionLeft.Value > 0;
        }

        [HarmonyPatch(nameof(Building.dayUpdate))]
        [HarmonyPostfix]
        public static void DayUpdate_Postfix(Building __instance, int dayOfMonth)
        {
            // In single-player, the message appears only when testing mode is on and the config is
            // loaded.
            if (!Context.IsMultiplayer)
            {
                var config = ModEntry.GetConfig();
                if (config == null || !config.EnableTestingMode)
                    return;
            }

            try
            {
                // The message fires on the transition only. For example, a value of 1 before the
                // update and 0 after triggers it, but a building already at 0 had the flag false.
                if (wasUnderConstructionBeforeDayUpdate && __instance.daysOfConstructionLeft.Value == 0)
                {
                    var notifConfig = ModEntry.GetConfig();
                    if (notifConfig != null && notifConfig.ShowConstructionNotifications)
                    {
                        // The owner is matched by multiplayer id. If no farmer matches, the
                        // message names "Someone".
                        var owner = Game1.getAllFarmers().FirstOrDefault(p => p.UniqueMultiplayerID == __instance.owner.Value);
                        string ownerName = owner?.Name ?? "Someone";
                        
                        Game1.addHUDMessage(new HUDMessage(
                            $"{ownerName}'s {__instance.buildingType.Value} construction completed!", 
                            HUDMessage.newQuest_type));
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged instead of being rethrown out of the postfix.
                ModEntry.Log($"Error in Building dayUpdate postfix: {ex}", LogLevel.Error);
            }
        }
    }
}
