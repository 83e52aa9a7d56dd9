/*
 * Harmony prefixes on both GameLocation.buildStructure overloads, one that places an existing
 * Building and one that builds from an ID and BuildingData, so animals standing where a building
 * will go are moved before the game's method runs. Each prefix reads the footprint size, extra
 * placement tiles and human door from its own inputs and hands them to
 * ConstructionAnimalDisplacer.
 */
using System.Reflection;
using HarmonyLib;
using Microsoft.Xna.Framework;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.GameData.Buildings;
using Object = System.Object;

namespace QuantumCarpentry.Patches;

[HarmonyPatch]
internal static class ExistingBuildingAnimalDisplacementPatch
{
    /// <summary>
    /// Harmony calls this to pick the method to patch, and the parameter types select the overload.
    /// </summary>
    private static MethodBase TargetMethod()
    {
        return AccessTools.Method(typeof(GameLocation), nameof(GameLocation.buildStructure), new[]
        {
            typeof(Building),
            typeof(Vector2),
            typeof(Farmer),
            typeof(bool)
        });
    }

    private static void Prefix(GameLocation __instance, Building building, Vector2 tileLocation, bool skipSafetyChecks)
    {
        // Callers that skip safety checks get no displacement.
        if (!skipSafetyChecks)
            ConstructionAnimalDisplacer.MoveAnimalsOutOfFootprint(
                __instance,
                tileLocation,
                building.tilesWide.Value,
                building.tilesHigh.Value,
                building.GetAdditionalPlacementTiles(),
                building.GetData()?.HumanDoor);
    }
}

[HarmonyPatch]
internal static class NewBuildingAnimalDisplacementPatch
{
    private static MethodBase TargetMethod()
    {
        return AccessTools.Method(typeof(GameLocation), nameof(GameLocation.buildStructure), new[]
        {
            typeof(string),
            typeof(BuildingData),
            typeof(Vector2),
            typeof(Farmer),
            typeof(Building).MakeByRefType(),
            typeof(bool),
            typeof(bool)
        });
    }

    private static void Prefix(
        GameLocation __instance,
        BuildingData data,
        Vector2 tileLocation,
        bool skipSafetyChecks)
    {
        if (!skipSafetyChecks)
            ConstructionAnimalDisplacer.MoveAnimalsOutOfFootprint(
                __instance,
                tileLocation,
                data.Size.X,
                data.Size.Y,
                data.AdditionalPlacementTiles,
                data.HumanDoor);
    }
}
