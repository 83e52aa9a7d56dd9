/*
 * Patches that give each building one construction record under a per-player key and let the
 * vanilla house upgrade draw materials from chests. A daily postfix on each location groups the
 * world's builder records by location, tile and building type. It drops groups whose building is
 * gone or finished, and keeps one canonical key per building with freshly computed days. A prefix
 * on MarkUnderConstruction writes records under a per-player key, and a transpiler reroutes
 * houseUpgradeAccept's material checks and removals to methods that add chest contents to the
 * player's inventory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.GameData.Buildings;
using StardewValley.Inventories;
using StardewValley.Menus;
using StardewValley.Network;
using Building = StardewValley.Buildings.Building;
using Object = StardewValley.Object;

namespace QuantumCarpentry.Patches;

[HarmonyPatch]
public static class GameLocationPatches
{
    [HarmonyPatch(typeof(GameLocation), nameof(GameLocation.DayUpdate))]
    [HarmonyPostfix]
    public static void DayUpdate_Postfix(GameLocation __instance, int dayOfMonth)
    {
        if (!Context.IsMainPlayer)
            return; // Only run on host in multiplayer

        try
        {
            var builders = Game1.netWorldState.Value.Builders;
            int repaired = 0;

            // Pairs are copied with ToList, and groups with ToArray, before any removal, so
            // deleting entries inside the loop does not change the collection being enumerated.
            // Two keys pointing at one building share a group.
            foreach (var group in builders.Pairs
                .ToList()
                .Where(item => item.Value.buildingLocation.Value == __instance.NameOrUniqueName)
                .GroupBy(item => (
                    item.Value.buildingLocation.Value,
                    item.Value.buildingTile.Value.X,
                    item.Value.buildingTile.Value.Y,
                    item.Value.buildingType.Value))
                .ToArray())
            {
                Building? building = __instance.getBuildingAt(new Vector2(group.Key.X, group.Key.Y));
                // A group is stale when no building stands at its tile or that building has
                // neither construction nor upgrade days left; every key in it is removed and
                // counted.
                if (building is null
                    || (building.daysUntilUpgrade.Value == 0 && building.daysOfConstructionLeft.Value == 0))
                {
                    foreach (var stale in group)
                    {
                        builders.Remove(stale.Key);
                        repaired++;
                    }

                    continue;
                }

                // BuilderKeyPolicy picks which key survives; a blank result leaves the whole group
                // unchanged.
                string keeper = BuilderKeyPolicy.ChooseCanonical(group.Select(item => item.Key));
                if (string.IsNullOrWhiteSpace(keeper))
                    continue;

                // The kept record is rebuilt from the building, taking the larger counter, and is
                // flagged as an upgrade only when upgrade days remain and construction days do
                // not. Example: construction 2, upgrade 0 gives 2 days, flag false; construction
                // 0, upgrade 3 gives 3 days, flag true.
                int daysLeft = Math.Max(building.daysOfConstructionLeft.Value, building.daysUntilUpgrade.Value);
                builders[keeper] = new BuilderData(
                    building.buildingType.Value,
                    daysLeft,
                    __instance.NameOrUniqueName,
                    new Point(building.tileX.Value, building.tileY.Value),
                    building.daysUntilUpgrade.Value > 0 && !(building.daysOfConstructionLeft.Value > 0));

                // Every other key is removed, leaving one record per building; keys that differ
                // only in case count as different.
                foreach (var extra in group)
                {
                    if (string.Equals(extra.Key, keeper, StringComparison.Ordinal))
                        continue;

                    builders.Remove(extra.Key);
                    repaired++;
                }
            }

            if (repaired > 0)
            {
                ModEntry.Log(
                    $"Repaired {repaired} stale or duplicate construction record(s) for {__instance.NameOrUniqueName}.",
                    LogLevel.Info);
            }
        }
        catch (Exception ex)
        {
            // The exception is logged and swallowed, so vanilla DayUpdate's result stands, and
            // records removed before the failure stay removed.
            ModEntry.Log($"Error in DayUpdate postfix: {ex}", LogLevel.Error);
        }
    }
}

[HarmonyPatch(typeof(GameLocation), nameof(GameLocation.houseUpgradeAccept))]
public static class HouseUpgradePatches
{
    [HarmonyTranspiler]
    public static IEnumerable<CodeInstruction> HouseUpgradeAccept_Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var codes = instructions.ToList();
        var containsMethod = AccessTools.Method(
            typeof(Inventory),
            nameof(Inventory.ContainsId),
            new[] { typeof(string), typeof(int) });
        var reduceMethod = AccessTools.Method(
            typeof(Inventory),
            nameof(Inventory.ReduceId),
            new[] { typeof(string), typeof(int) });
        var containsReplacement = AccessTools.Method(
            typeof(HouseUpgradePatches),
            nameof(ContainsMaterialIncludingChests));
        var reduceReplacement = AccessTools.Method(
            typeof(HouseUpgradePatches),
            nameof(ReduceMaterialIncludingChests));

        // Exactly two checks and two removals are expected; with any other count the body is
        // returned untouched, so a chest-aware check is never paired with an inventory-only
        // removal.
        int containsInstructions = codes.Count(instruction => instruction.Calls(containsMethod));
        int reduceInstructions = codes.Count(instruction => instruction.Calls(reduceMethod));
        if (containsInstructions != 2 || reduceInstructions != 2)
        {
            ModEntry.Log(
                $"House upgrade chest-material patch expected two material checks and removals, but found {containsInstructions} checks and {reduceInstructions} removals. Vanilla house upgrades will remain inventory-only.",
                LogLevel.Error);
            return codes;
        }

        foreach (var instruction in codes)
        {
            if (instruction.Calls(containsMethod))
            {
                // The instance call becomes a static call with the same stack layout: the
                // Inventory already on the stack becomes the first argument, then the item id and
                // amount, and the bool or int result comes back the same way.
                instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                instruction.operand = containsReplacement;
            }
            else if (instruction.Calls(reduceMethod))
            {
                instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                instruction.operand = reduceReplacement;
            }
        }

        return codes;
    }

    public static bool ContainsMaterialIncludingChests(
        Inventory inventory,
        string qualifiedItemId,
        int requiredAmount)
    {
        var config = ModEntry.GetConfig();
        if (config is null || !config.UseChestMaterials)
            return inventory.ContainsId(qualifiedItemId, requiredAmount);

        // Index 0 holds the player's own count and index i+1 the i-th accessible chest's count,
        // with 0 for a chest whose Items is null. Only the yes-or-no answer is used; the planned
        // amounts are discarded.
        var counts = new List<int> { inventory.CountId(qualifiedItemId) };
        counts.AddRange(CarpenterMenuPatches.GetAccessibleChestsCached()
            .Select(chest => chest.Items?.CountId(qualifiedItemId) ?? 0));
        return HouseUpgradeMaterialPlan.TryCreate(requiredAmount, counts, out _);
    }

    public static int ReduceMaterialIncludingChests(
        Inventory inventory,
        string qualifiedItemId,
        int requiredAmount)
    {
        var config = ModEntry.GetConfig();
        if (config is null || !config.UseChestMaterials)
            return inventory.ReduceId(qualifiedItemId, requiredAmount);

        // The chest list is fetched once and used for both counting and removal, so removals[index
        // + 1] refers to the chest whose count was taken.
        var chests = CarpenterMenuPatches.GetAccessibleChestsCached();
        var counts = new List<int> { inventory.CountId(qualifiedItemId) };
        counts.AddRange(chests.Select(chest => chest.Items?.CountId(qualifiedItemId) ?? 0));
        // If the counts no longer cover the amount, nothing is removed anywhere and 0 is returned
        // rather than a partial removal.
        if (!HouseUpgradeMaterialPlan.TryCreate(requiredAmount, counts, out int[] removals))
        {
            ModEntry.Log(
                $"House upgrade material availability changed before removal; no {qualifiedItemId} was removed from storage.",
                LogLevel.Error);
            return 0;
        }

        // The inventory share is taken first, then each chest with a positive share; the result
        // sums what each ReduceId reports, not the planned amounts.
        int removed = inventory.ReduceId(qualifiedItemId, removals[0]);
        for (int index = 0; index < chests.Count; index++)
        {
            int quantity = removals[index + 1];
            if (quantity <= 0 || chests[index].Items is null)
                continue;

            removed += chests[index].Items.ReduceId(qualifiedItemId, quantity);
        }

        return removed;
    }
}

[HarmonyPatch(typeof(NetWorldState))]
public static class NetWorldStatePatches
{
    /// <summary>
    /// Player scoping applies in multiplayer, in testing mode, or when the name already passes
    /// IsPlayerScoped; the id used is the local player's, not the building owner's.
    /// </summary>
    private static string GetBuilderKey(string baseBuilder)
    {
        var config = ModEntry.GetConfig();
        bool usePlayerScope = Context.IsMultiplayer
            || config?.EnableTestingMode == true
            || BuilderKeyPolicy.IsPlayerScoped(baseBuilder);
        return BuilderKeyPolicy.GetBuilderKey(
            baseBuilder,
            Game1.player.UniqueMultiplayerID,
            usePlayerScope);
    }

    [HarmonyPatch(nameof(NetWorldState.MarkUnderConstruction))]
    [HarmonyPrefix]
    public static bool MarkUnderConstruction_Prefix(NetWorldState __instance, string builderName, Building building)
    {
        // Only intercept in multiplayer or testing mode
        if (!Context.IsMultiplayer && !BuilderKeyPolicy.IsPlayerScoped(builderName))
        {
            var config = ModEntry.GetConfig();
            if (config is null || !config.EnableTestingMode)
                return true; // Let vanilla handle single-player
        }

        try
        {
            // Generate the unique key
            string newKey = GetBuilderKey(builderName);

            // Get construction state values
            int daysConstructionLeft = building.daysOfConstructionLeft.Value;
            int daysUpgradeLeft = building.daysUntilUpgrade.Value;
            int daysLeft = Math.Max(daysConstructionLeft, daysUpgradeLeft);

            // Mark construction with our new unique key
            if (daysLeft > 0)
            {
                // Only a building with days left gets a record; with 0 days nothing is written,
                // yet the prefix still returns false, so vanilla writes none either.
                __instance.builders[newKey] = new BuilderData(
                    building.buildingType.Value,
                    daysLeft,
                    building.parentLocationName.Value,
                    new Point(building.tileX.Value, building.tileY.Value),
                    daysUpgradeLeft > 0 && !(daysConstructionLeft > 0)
                );

                // Show a chat notification for the construction
                var cfg = ModEntry.GetConfig();
                if (cfg != null && cfg.ShowConstructionNotifications)
                {
                    // The owner is looked up among all farmers by multiplayer id; with no match
                    // the message names Someone.
                    string builderNameForNotification = "Someone";
                    foreach (var farmer in Game1.getAllFarmers())
                    {
                        if (farmer.UniqueMultiplayerID == building.owner.Value)
                        {
                            builderNameForNotification = farmer.Name;
                            break;
                        }
                    }
                    string message = $"{builderNameForNotification} started building {building.buildingType.Value}";
                    Game1.chatBox?.addMessage(message, Color.Yellow);
                }
            }

            return false; // Skip original method completely
        }
        catch (Exception ex)
        {
            ModEntry.Log($"Error in MarkUnderConstruction prefix: {ex}", LogLevel.Error);
            return true; // Fall back to original method on error
        }
    }
}
