/*
 * Rewrites GameLocation.spawnWeeds with a Harmony transpiler so that its call adding a terrain
 * feature at a Vector2 tile goes through AddTerrainFeatureIfVacant, which skips the add when that
 * tile is already occupied. ApplyPatches finds the game method and registers the transpiler. The
 * transpiler matches the add by signature and requires exactly one match, failing the patch
 * otherwise. The replacement is static and takes the dictionary as its first parameter, so the
 * values already on the evaluation stack line up with it unchanged.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace QuantumFarm;

internal static class OvernightWeedSpawnPatcher
{
    /// <summary>
    /// Resolved once during type initialization, so a missing helper throws here rather than
    /// emitting a null call target.
    /// </summary>
    private static readonly MethodInfo SafeAddMethod =
        AccessTools.Method(
            typeof(OvernightWeedSpawnPatcher),
            nameof(AddTerrainFeatureIfVacant)
        ) ?? throw new MissingMethodException(
            typeof(OvernightWeedSpawnPatcher).FullName,
            nameof(AddTerrainFeatureIfVacant)
        );

    public static void ApplyPatches(Harmony harmony)
    {
        MethodInfo original = AccessTools.Method(
            typeof(StardewValley.GameLocation),
            "spawnWeeds",
            new[] { typeof(bool) }
        ) ?? throw new MissingMethodException(
            typeof(StardewValley.GameLocation).FullName,
            "spawnWeeds"
        );
        harmony.Patch(
            original,
            transpiler: new HarmonyMethod(
                typeof(OvernightWeedSpawnPatcher),
                nameof(ReplaceUnsafeTerrainAdd)
            )
        );
    }

    internal static IEnumerable<CodeInstruction> ReplaceUnsafeTerrainAdd(
        IEnumerable<CodeInstruction> instructions)
    {
        var output = new List<CodeInstruction>(instructions);
        int calls = 0;

        foreach (CodeInstruction instruction in output)
        {
            if (
                instruction.opcode == OpCodes.Callvirt
                && instruction.operand is MethodInfo method
                && IsTerrainFeatureAdd(method)
            )
            {
                // A static method is invoked with call, not callvirt. The receiver already pushed
                // becomes the features argument, and the tile and feature follow in the same
                // order.
                instruction.opcode = OpCodes.Call;
                instruction.operand = SafeAddMethod;
                calls++;
            }
        }

        // Zero matches means the game method no longer has this shape, and more than one means the
        // signature filter is ambiguous. Throwing makes the patch fail instead of applying an
        // unintended rewrite.
        if (calls != 1)
            throw new InvalidOperationException(
                $"Expected exactly one terrain-feature add in {nameof(StardewValley.GameLocation.spawnWeeds)}, found {calls}."
            );

        return output;
    }

    /// <summary>
    /// Matches by name and parameter types, not by declaring type, so any void Add(Vector2,
    /// TerrainFeature) qualifies; the count check above rejects more than one.
    /// </summary>
    private static bool IsTerrainFeatureAdd(MethodInfo method)
    {
        ParameterInfo[] parameters = method.GetParameters();
        return method.Name == "Add"
            && method.ReturnType == typeof(void)
            && parameters.Length == 2
            && parameters[0].ParameterType == typeof(Microsoft.Xna.Framework.Vector2)
            && parameters[1].ParameterType == typeof(
                StardewValley.TerrainFeatures.TerrainFeature
            );
    }

    /// <summary>
    /// The parameter order mirrors the instance call it replaces: receiver, tile, feature.
    /// </summary>
    internal static void AddTerrainFeatureIfVacant(
        StardewValley.Network.NetVector2Dictionary<
            StardewValley.TerrainFeatures.TerrainFeature,
            Netcode.NetRef<StardewValley.TerrainFeatures.TerrainFeature>
        > features,
        Microsoft.Xna.Framework.Vector2 tile,
        StardewValley.TerrainFeatures.TerrainFeature feature)
    {
        if (OvernightTerrainSpawnPolicy.ShouldAdd(features.ContainsKey(tile)))
            features.Add(tile, feature);
    }
}
