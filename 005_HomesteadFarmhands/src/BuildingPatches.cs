/*
 * Hooks vanilla game methods through Harmony so building, chest, drawing, sapling placement and
 * animal feeding follow the farmhand rules. Apply stores the renderer and building manager in
 * static fields before registering each patch, because the static patch methods can only reach
 * those objects through the fields. Prefixes return false to skip the vanilla method, while
 * postfixes adjust its result afterwards. Chest behaviour is keyed off modData strings on the
 * chest, and planted wild saplings are tagged the same way on the resulting tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using HarmonyLib;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.Locations;
using StardewValley.Objects;
using StardewValley.TerrainFeatures;
using StardewValley.Menus;
using StardewValley.GameData;
using StardewValley.Tools;
using xTile.Dimensions;
using Object = StardewValley.Object;

namespace HomesteadFarmhands
{
    internal static class BuildingPatches
    {
        private static WorkerRenderer renderer;
        private static BuildingManager buildings;

        public static void Apply( Harmony harmony, WorkerRenderer workerRenderer, BuildingManager buildingManager )
        {
            // Assigned before patching so no patch can run with a null renderer or manager.
            renderer = workerRenderer;
            buildings = buildingManager;
            // Type.EmptyTypes selects the parameterless CanBuildCurrentBlueprint overload.
            harmony.Patch(original: AccessTools.Method(typeof(CarpenterMenu), "CanBuildCurrentBlueprint", Type.EmptyTypes), postfix: new HarmonyMethod(typeof(BuildingPatches), nameof(CanBuildCurrentBlueprintPostfix)));
            harmony.Patch(original: AccessTools.Method(typeof(Chest), nameof(Chest.performToolAction)), prefix: new HarmonyMethod(typeof(BuildingPatches), nameof(ChestPerformToolActionPrefix)));
            harmony.Patch(original: AccessTools.Method(typeof(Chest), nameof(Chest.grabItemFromInventory), new[] { typeof(Item), typeof(Farmer) }), prefix: new HarmonyMethod(typeof(BuildingPatches), nameof(ChestGrabItemFromInventoryPrefix)));
            harmony.Patch(original: AccessTools.Method(typeof(Farm), nameof(Farm.draw), new[] { typeof(SpriteBatch) }), postfix: new HarmonyMethod(typeof(BuildingPatches), nameof(FarmDrawPostfix)));
            harmony.Patch(original: AccessTools.Method(typeof(Object), nameof(Object.placementAction), new[] { typeof(GameLocation), typeof(int), typeof(int), typeof(Farmer) }), postfix: new HarmonyMethod(typeof(BuildingPatches), nameof(ObjectPlacementActionPostfix)));
            // The feed prefix returns the policy flag, so vanilla auto-feeding runs only while
            // AllowVanillaAutoFeeder is true.
            harmony.Patch(original: AccessTools.Method(typeof(AnimalHouse), nameof(AnimalHouse.feedAllAnimals)), prefix: new HarmonyMethod(typeof(BuildingPatches), nameof(AnimalHouseFeedAllAnimalsPrefix)));
        }

        private static void CanBuildCurrentBlueprintPostfix( CarpenterMenu __instance, ref bool __result )
        {
            // Leaves the answer alone when vanilla already refused or the blueprint is not the
            // lodge; the id match is exact and case-sensitive.
            if ( !__result || !String.Equals(__instance.Blueprint?.Id, "garnovex.HomesteadFarmhands_WorkerLodge", StringComparison.Ordinal) ) return;
            // Blocks the lodge outside homestead locations and where a worker house already
            // stands, so a location holds at most one.
            if ( !FarmhandData.IsHomestead(__instance.TargetLocation) || __instance.TargetLocation.buildings.Any(FarmhandData.IsWorkerHouse) ) __result = false;
        }

        // ReSharper disable Harmony
        // ReSharper disable once RedundantAssignment
        private static bool ChestPerformToolActionPrefix( Chest __instance, ref bool __result )
        {
            // Chests with no role or an unmanaged role get vanilla tool handling; managed ones
            // skip it and report false.
            if ( !__instance.modData.TryGetValue("garnovex.HomesteadFarmhands/ChestRole", out string role) || !FarmhandData.IsManagedRole(role) ) return true;
            __result = false;
            return false;
        }

        // ReSharper restore Harmony

        // ReSharper disable Harmony

        private static bool ChestGrabItemFromInventoryPrefix( Chest __instance, Item item )
        {
            // A missing key yields null, which never equals Disable, so only an explicit
            // case-insensitive Disable blocks player deposits.
            if ( String.Equals(__instance.modData.GetValueOrDefault("garnovex.HomesteadFarmhands/HarvestPlayerStore"), "Disable", StringComparison.OrdinalIgnoreCase) )
            {
                Game1.showRedMessage("HARVEST is output-only; only farmhands may add items.", true);
                return false;
            }
            // Checked after the harvest rule, so an output-only chest shows the harvest message
            // first.
            if ( BuildingManager.IsRole(__instance, "Supply") && !buildings.CanStoreInSupply(__instance, item) )
            {
                Game1.showRedMessage("SUPPLIES only accepts items farmhands can use.", true);
                return false;
            }
            return true;
        }

        // ReSharper restore Harmony

        private static void FarmDrawPostfix( Farm __instance, SpriteBatch b )
        {
            renderer.DrawFarmhands(__instance, b);
        }

        // ReSharper disable HarmonyWrongMemberType
        // ReSharper disable HarmonyBadParameter

        private static bool AnimalHouseFeedAllAnimalsPrefix()
        {
            // ReSharper restore HarmonyBadParameter
            return FarmhandAnimalCarePolicy.AllowVanillaAutoFeeder;
        }

        // ReSharper restore HarmonyWrongMemberType

        // ReSharper disable HarmonyWrongMemberType
        private static void ObjectPlacementActionPostfix( Object __instance, ref bool __result, GameLocation location, int x, int y )
        {
            // ReSharper restore HarmonyWrongMemberType
            if ( !__result || !__instance.IsWildTreeSapling() ) return;
            // Integer division turns pixel placement coordinates into tile indices, e.g. pixel
            // (130, 70) with 64-pixel tiles gives tile (2, 1).
            var tile = new Vector2(x / Game1.tileSize, y / Game1.tileSize);
            // Tagged only when a Tree actually sits on that tile after a successful wild sapling
            // placement.
            if ( location.terrainFeatures.TryGetValue(tile, out TerrainFeature terrain) && terrain is Tree tree ) tree.modData["garnovex.HomesteadFarmhands/ManualSapling"] = "player";
        }
    }
}
