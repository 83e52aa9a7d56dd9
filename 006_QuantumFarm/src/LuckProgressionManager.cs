/*
 * Adds a luck skill that levels from experience, shows it as a sixth row on the skills page, and
 * turns luck levels 5 and 10 into profession tiers whose effects run each day and night.
 * Experience gains arrive through Harmony postfixes on gainExperience and artifact digging and go
 * through AddExperience, which recomputes luckLevel from the ExperienceCurve thresholds. At day
 * start the main player writes a per-day receipt to MasterPlayer.modData and applies shared luck
 * and quest effects once. Each screen then reconciles its own experience against that receipt. At
 * night, DayEnding arms a night epoch and the start-barrier postfix removes the receipt and runs
 * Spirit Child rewards, whose shards players claim later through an acknowledged mailbox.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Netcode;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewModdingAPI.Utilities;
using StardewValley;
using StardewValley.Menus;
using StardewValley.Locations;
using StardewValley.Network;
using StardewValley.Quests;
using StardewValley.Objects;
using StardewValley.Events;
using StardewValley.TerrainFeatures;
using System.Text.Json;
using StardewValley.GameData.Machines;
using StardewValley.ItemTypeDefinitions;
using StardewValley.Tools;
using Farmer = StardewValley.Farmer;
using StardewValley.Buildings;
using StardewValley.Logging;
using StardewValley.Extensions;
using SObject = StardewValley.Object;

namespace QuantumFarm;

internal sealed class LuckProgressionManager
{
    /// <summary>
    /// Vertical distance between skill rows once the transpiler rewrites the game's 68-pixel
    /// spacing. Six rows at 54 pixels put the last one 270 pixels down, which is why the luck row
    /// sits at yPosition + 270 and why validation checks offsets of index * 54.
    /// </summary>
    private const int SkillRowSpacing = 54;
    /// <summary>
    /// Flat luck experience added each time the local player digs up an artifact spot in a location
    /// that ShouldProgressLocation accepts.
    /// </summary>
    internal const int ArtifactSpotExperience = 25;
    /// <summary>
    /// Static handle that lets the static Harmony patch methods reach the manager. The constructor
    /// sets it, so the last-constructed manager wins, and every patch returns early while it is
    /// null.
    /// </summary>
    private static LuckProgressionManager? Instance;
    private readonly IModHelper Helper;
    private readonly IMonitor Monitor;
    /// <summary>
    /// Predicate consulted before granting experience and when choosing locations for Spirit Child
    /// effects. When none is passed, the constructor substitutes one that accepts every location.
    /// </summary>
    private readonly Func<GameLocation, bool> ShouldProgressLocation;
    /// <summary>
    /// Farmer modData keys. The two single-profession keys hold a chosen profession id. The two
    /// AllProfessions keys count as owned only when their value is exactly "1".
    /// </summary>
    internal const string ProfessionTenKey = "dortatro.QuantumFarm/LuckProfession10";
    internal const string ProfessionFiveKey = "dortatro.QuantumFarm/LuckProfession5";
    internal const string AllProfessionsTenKey = "dortatro.QuantumFarm/AllLuckProfessions10";
    internal const string AllProfessionsFiveKey = "dortatro.QuantumFarm/AllLuckProfessions5";
    /// <summary>
    /// DailyReceiptKey holds the host's JSON DailyLuckReceipt on MasterPlayer.modData.
    /// DailyXpReceiptKey on each farmer stores the receipt token whose experience reconciliation
    /// that farmer already ran, so reconciliation happens at most once per token.
    /// </summary>
    internal const string DailyReceiptKey = "dortatro.QuantumFarm/LuckDailyReceipt";
    internal const string DailyXpReceiptKey = "dortatro.QuantumFarm/LuckDailyXpReceipt";
    /// <summary>
    /// Host-only day and night flags. sharedDayApplied stops OnDayStarted from applying shared
    /// effects twice in one day. sharedNewNight forces a fresh receipt after a real night.
    /// nightEpoch counts armed nights and processedNightEpoch marks the last one whose start
    /// barrier was handled. nightArmed keeps DayEnding from bumping the epoch twice before the next
    /// day.
    /// </summary>
    private bool sharedDayApplied;
    private bool sharedNewNight;
    private long nightEpoch;
    private long processedNightEpoch;
    private bool nightArmed;
    /// <summary>
    /// Spirit shard mailboxes live on MasterPlayer.modData under this prefix plus the player's
    /// multiplayer id. The sequence a player has claimed sits on their own modData under
    /// SpiritRewardAckKey, and a mailbox keeps at most 32 unclaimed entries.
    /// </summary>
    internal const string SpiritRewardsPrefix = "dortatro.QuantumFarm/LuckSpiritRewards/";
    internal const string SpiritRewardAckKey = "dortatro.QuantumFarm/LuckSpiritRewardAck";
    internal const int MaximumPendingSpiritRewards = 32;
    /// <summary>
    /// Per-screen day state. dailyExperiencePending is true between enrollment and receipt
    /// reconciliation, localExperienceWhilePending sums luck experience gained in that window, and
    /// dailyExperienceStart snapshots experience at enrollment. loadedDay marks a day begun from a
    /// save load, localDayEnrolled limits enrollment to once per day, and previousDailyToken holds
    /// the prior day's token so a stale receipt is skipped.
    /// </summary>
    private readonly PerScreen<bool> dailyExperiencePending = new(() => false);
    private readonly PerScreen<long> localExperienceWhilePending = new(() => 0L);
    private readonly PerScreen<int> dailyExperienceStart = new(() => 0);
    private readonly PerScreen<bool> loadedDay = new(() => false);
    private readonly PerScreen<bool> localDayEnrolled = new(() => false);
    private readonly PerScreen<string?> previousDailyToken = new(() => null);

    internal LuckProgressionManager(IModHelper helper, IMonitor monitor, ModConfig config, Func<GameLocation, bool>? shouldProgressLocation = null)
    {
        Helper = helper;
        Monitor = monitor;
        ShouldProgressLocation = shouldProgressLocation ?? (_ => true);
        Instance = this;
    }

    internal void ApplyPatches(Harmony harmony)
    {
        // Postfixes on the night-start barrier, experience gain, artifact digging, farm event
        // choice and end-of-night menus. GetValidationStatus later confirms each one by owner id
        // and, for most, by patch method name.
        harmony.Patch(AccessTools.Method(typeof(NetSynchronizer), nameof(NetSynchronizer.isBarrierReady)), postfix: new HarmonyMethod(typeof(LuckProgressionManager), nameof(AfterNightStartBarrier)));
        harmony.Patch(AccessTools.Method(typeof(Farmer), nameof(Farmer.gainExperience)), postfix: new HarmonyMethod(typeof(LuckProgressionManager), nameof(AfterGainExperience)));
        harmony.Patch(AccessTools.Method(typeof(GameLocation), nameof(GameLocation.digUpArtifactSpot)), postfix: new HarmonyMethod(typeof(LuckProgressionManager), nameof(AfterDigUpArtifactSpot)));
        harmony.Patch(AccessTools.Method(typeof(Utility), nameof(Utility.pickFarmEvent)), postfix: new HarmonyMethod(typeof(LuckProgressionManager), nameof(AfterPickFarmEvent)));
        harmony.Patch(AccessTools.Method(typeof(Game1), nameof(Game1.showEndOfNightStuff)), postfix: new HarmonyMethod(typeof(LuckProgressionManager), nameof(AfterShowEndOfNightStuff)));
        // The same transpiler rewrites both the four-int SkillsPage constructor and draw, because
        // both contain the row loop bounded at 5 and the 68-pixel spacing. If either rewrite can't
        // find its pattern it throws, and the patch fails.
        ConstructorInfo skillsPageConstructor = AccessTools.Constructor(typeof(SkillsPage), new[] { typeof(int), typeof(int), typeof(int), typeof(int) });
        harmony.Patch(
            skillsPageConstructor,
            transpiler: new HarmonyMethod(typeof(LuckProgressionManager), nameof(EnableHiddenLuckLayout)),
            postfix: new HarmonyMethod(typeof(LuckProgressionManager), nameof(AfterSkillsPageConstructed)));
        harmony.Patch(
            AccessTools.Method(typeof(SkillsPage), nameof(SkillsPage.draw), new[] { typeof(SpriteBatch) }),
            transpiler: new HarmonyMethod(typeof(LuckProgressionManager), nameof(EnableHiddenLuckLayout)));
    }

    /// <summary>
    /// Save creation, save load and every clock tick re-derive luckLevel from stored luck
    /// experience, keeping the level consistent with experiencePoints.
    /// </summary>
    public void OnSaveCreated(object? sender, SaveCreatedEventArgs e)
    {
        SynchronizeLevel(Game1.player);
    }

    public void OnSaveLoaded(object? sender, SaveLoadedEventArgs e)
    {
        // Loading clears the per-screen and host day state and marks the day as loaded.
        // OnDayStarted uses that mark to decide whether a farmhand reconciles experience that day.
        ResetDailyState(loading: true);
        SynchronizeLevel(Game1.player);
    }

    public void OnTimeChanged(object? sender, TimeChangedEventArgs e)
    {
        SynchronizeLevel(Game1.player);
    }

    /// <summary>
    /// Puts the player at the top of the curve (15000 experience, level 10) and removes all four
    /// profession keys. Both tiers then count as owed, so validation exercises the
    /// pending-overnight path and both profession menus.
    /// </summary>
    internal void ConfigureForValidation(Farmer player)
    {
        player.experiencePoints[Farmer.luckSkill] = ExperienceCurve[^1];
        player.modData.Remove(ProfessionFiveKey);
        player.modData.Remove(ProfessionTenKey);
        player.modData.Remove(AllProfessionsFiveKey);
        player.modData.Remove(AllProfessionsTenKey);
        SynchronizeLevel(player);
    }

    /// <summary>
    /// Builds a diagnostic report of the luck feature from current state, a probe skills page and
    /// Harmony's patch registry. Its only writes to the player are the profession keys, which it
    /// clears and then restores in a finally block.
    /// </summary>
    internal IDictionary<string, string> GetValidationStatus(Farmer player)
    {
        int expectedLevel = GetLevelForExperience(player.experiencePoints[Farmer.luckSkill]);
        bool allFive = HasAllProfessions(player, 5);
        bool allTen = HasAllProfessions(player, 10);
        // A level owes a tier when it reaches 5 or 10 without the matching AllProfessions flag.
        // For example, level 7 with no level-5 flag is not exact but is pendingOvernight, which
        // still passes because QueuePendingProfessionChoices offers that tier at night.
        bool professionsExactForLevel = (expectedLevel < 5 || allFive) && (expectedLevel < 10 || allTen);
        bool pendingOvernight = expectedLevel >= 5 && !allFive || expectedLevel >= 10 && !allTen;
        bool branchRuleUnchanged = ProfessionIds.Length == 6
            && ProfessionIds.Take(2).SequenceEqual(new[] { "Gambler", "Assistant" })
            && ProfessionIds.Skip(2).SequenceEqual(new[] { "Lucky", "FortuneTeller", "ShootingStar", "SpiritChild" });
        bool luckRowVisible = false;
        bool milestonesVisible = false;
        bool rowsAligned = false;
        string pageError = "";
        try
        {
            // Constructs a throwaway 960x720 SkillsPage so the patched constructor and postfix
            // run. Any exception during layout is captured into pageError instead of aborting the
            // report.
            SkillsPage page = new(0, 0, 960, 720);
            luckRowVisible = page.skillAreas.Any(area => area.name == Farmer.luckSkill.ToString() && area.myID == Farmer.luckSkill);
            // Profession milestone bars use ids 100 + skill and 200 + skill, which is 105 and 205
            // for luck.
            milestonesVisible = page.skillBars.Any(bar => bar.myID == 100 + Farmer.luckSkill)
                && page.skillBars.Any(bar => bar.myID == 200 + Farmer.luckSkill);
            ClickableTextureComponent[] rows = page.skillAreas
                .Where(area => area.myID is >= 0 and <= Farmer.luckSkill)
                .OrderBy(area => area.myID)
                .ToArray();
            // Rows with ids 0 through 5, sorted by id, must sit exactly 54 pixels apart (offsets
            // 0, 54, …, 270), and the last row must end above yPositionOnScreen + 492.
            rowsAligned = rows.Length == 6
                && rows.Select((row, index) => row.bounds.Y - rows[0].bounds.Y == index * SkillRowSpacing).All(aligned => aligned)
                && rows[^1].bounds.Bottom < page.yPositionOnScreen + 492;
        }
        catch (Exception ex)
        {
            pageError = ex.GetBaseException().Message;
        }

        // Patch ownership is confirmed through Harmony's patch registry rather than by behavior.
        // The skills page needs both a transpiler and a postfix under this mod's owner id; the
        // other checks need a postfix.
        HarmonyLib.Patches skillsPagePatchOwners = Harmony.GetPatchInfo(AccessTools.Constructor(
            typeof(SkillsPage),
            new[] { typeof(int), typeof(int), typeof(int), typeof(int) }));
        bool skillPagePatched = skillsPagePatchOwners is not null
            && skillsPagePatchOwners.Transpilers.Any(patch => patch.owner == "dortatro.QuantumFarm")
            && skillsPagePatchOwners.Postfixes.Any(patch => patch.owner == "dortatro.QuantumFarm");
        HarmonyLib.Patches endOfNightPatchOwners = Harmony.GetPatchInfo(
            AccessTools.Method(typeof(Game1), nameof(Game1.showEndOfNightStuff)));
        bool endOfNightPromptPatched = endOfNightPatchOwners?.Postfixes.Any(
            patch => patch.owner == "dortatro.QuantumFarm") ?? false;
        HarmonyLib.Patches barrierPatchOwners = Harmony.GetPatchInfo(
            AccessTools.Method(typeof(NetSynchronizer), nameof(NetSynchronizer.isBarrierReady)));
        bool barrierPatched = barrierPatchOwners?.Postfixes.Any(
            patch => patch.owner == "dortatro.QuantumFarm" && patch.PatchMethod.Name == nameof(AfterNightStartBarrier)) ?? false;
        HarmonyLib.Patches farmEventPatchOwners = Harmony.GetPatchInfo(
            AccessTools.Method(typeof(Utility), nameof(Utility.pickFarmEvent)));
        bool farmEventPatched = farmEventPatchOwners?.Postfixes.Any(
            patch => patch.owner == "dortatro.QuantumFarm" && patch.PatchMethod.Name == nameof(AfterPickFarmEvent)) ?? false;
        HarmonyLib.Patches gainExperiencePatches = Harmony.GetPatchInfo(
            AccessTools.Method(typeof(Farmer), nameof(Farmer.gainExperience)));
        bool gainExperiencePatched = gainExperiencePatches?.Postfixes.Any(
            patch => patch.owner == "dortatro.QuantumFarm" && patch.PatchMethod.Name == nameof(AfterGainExperience)) ?? false;
        HarmonyLib.Patches artifactSpotPatches = Harmony.GetPatchInfo(
            AccessTools.Method(typeof(GameLocation), nameof(GameLocation.digUpArtifactSpot)));
        bool artifactSpotPatched = artifactSpotPatches?.Postfixes.Any(
            patch => patch.owner == "dortatro.QuantumFarm" && patch.PatchMethod.Name == nameof(AfterDigUpArtifactSpot)) ?? false;
        // Exercises the caller allow-list: both approved type and method pairs must match, while a
        // mine stone method and an arbitrary pair must not.
        bool usesExactLuckCallers = IsApprovedLuckExperienceCaller(
            "StardewValley.Tools.FishingRod",
            nameof(FishingRod.openTreasureMenuEndFunction))
            && IsApprovedLuckExperienceCaller(
                "BillboardTV.TreasureHuntManager",
                "ReconcileLuckExperience")
            && !IsApprovedLuckExperienceCaller(
                "StardewValley.Locations.MineShaft",
                nameof(MineShaft.checkStoneForItems))
            && !IsApprovedLuckExperienceCaller("Anything", "anything");
        bool uiUsesConfirmationLayout = false;
        string uiError = "";

        // Remembers each profession key's value, or null when the key is absent. The finally block
        // uses these to put modData back exactly, removing keys that weren't there before.
        string? originalProfessionFive = player.modData.TryGetValue(ProfessionFiveKey, out string? value5)
            ? value5
            : null;
        string? originalProfessionTen = player.modData.TryGetValue(ProfessionTenKey, out string? value10)
            ? value10
            : null;
        string? originalAllFive = player.modData.TryGetValue(AllProfessionsFiveKey, out string? allValue5)
            ? allValue5
            : null;
        string? originalAllTen = player.modData.TryGetValue(AllProfessionsTenKey, out string? allValue10)
            ? allValue10
            : null;
        try
        {
            // Clearing the keys lets CreateProfessionMenu return real menus for both tiers.
            // Passing updateEndOfNightState false hands that flag to LuckProfessionMenu for this
            // probe.
            player.modData.Remove(ProfessionFiveKey);
            player.modData.Remove(ProfessionTenKey);
            player.modData.Remove(AllProfessionsFiveKey);
            player.modData.Remove(AllProfessionsTenKey);
            var levelFive = CreateProfessionMenu(player, 5, updateEndOfNightState: false);
            var levelTen = CreateProfessionMenu(player, 10, updateEndOfNightState: false);
            // If the player's luckLevel is below 5 or 10, CreateProfessionMenu returns null. The
            // dereference then throws, and the message lands in uiError with the layout check left
            // false.
            uiUsesConfirmationLayout = levelFive!.HasConfirmationLayout
                && levelTen!.HasConfirmationLayout
                && levelFive.ProfessionIds.SequenceEqual(new[] { "Gambler", "Assistant" })
                && levelTen.ProfessionIds.SequenceEqual(new[]
                {
                    "Lucky", "FortuneTeller", "ShootingStar", "SpiritChild"
                });
        }
        catch (Exception ex)
        {
            uiError = ex.GetBaseException().Message;
        }
        finally
        {
            if (originalProfessionFive is null)
            {
                player.modData.Remove(ProfessionFiveKey);
            }
            else
            {
                player.modData[ProfessionFiveKey] = originalProfessionFive;
            }

            if (originalProfessionTen is null)
            {
                player.modData.Remove(ProfessionTenKey);
            }
            else
            {
                player.modData[ProfessionTenKey] = originalProfessionTen;
            }

            if (originalAllFive is null)
            {
                player.modData.Remove(AllProfessionsFiveKey);
            }
            else
            {
                player.modData[AllProfessionsFiveKey] = originalAllFive;
            }

            if (originalAllTen is null)
            {
                player.modData.Remove(AllProfessionsTenKey);
            }
            else
            {
                player.modData[AllProfessionsTenKey] = originalAllTen;
            }
        }

        // The report passes only when all of these hold: the curve still equals its ten fixed
        // thresholds, the farmer has at least six experience slots, and luckLevel matches the
        // curve. Professions must also be exact or owed overnight, and every patch, caller and
        // layout check above must have succeeded.
        bool passed = ExperienceCurve.SequenceEqual(new[]
        {
            100, 380, 770, 1300, 2150, 3300, 4000, 6900, 10000, 15000
        })
            && player.experiencePoints.Count >= 6
            && player.luckLevel.Value == expectedLevel
            && (professionsExactForLevel || pendingOvernight)
            && branchRuleUnchanged
            && skillPagePatched
            && endOfNightPromptPatched
            && barrierPatched
            && farmEventPatched
            && gainExperiencePatched
            && artifactSpotPatched
            && usesExactLuckCallers
            && luckRowVisible
            && milestonesVisible
            && rowsAligned
            && uiUsesConfirmationLayout;
        // Values are display strings. Profession5 and Profession10 report PENDING_OVERNIGHT
        // whenever the AllProfessions flag is missing, even below the level that would owe that
        // tier.
        return new Dictionary<string, string>
        {
            ["State"] = passed ? "PASSED" : "FAILED",
            ["Experience"] = player.experiencePoints[Farmer.luckSkill].ToString(),
            ["Level"] = player.luckLevel.Value.ToString(),
            ["ExpectedLevel"] = expectedLevel.ToString(),
            ["Profession5"] = allFive ? "ALL" : "PENDING_OVERNIGHT",
            ["Profession10"] = allTen ? "ALL" : "PENDING_OVERNIGHT",
            ["ProfessionConfirmations"] = professionsExactForLevel ? "CONFIRMED" : pendingOvernight ? "PENDING_OVERNIGHT" : "INVALID",
            ["ProfessionBranches"] = branchRuleUnchanged ? "6/6" : "FAILED",
            ["SkillPagePatchOwned"] = skillPagePatched.ToString(),
            ["OvernightProfessionPromptPatchOwned"] = endOfNightPromptPatched.ToString(),
            ["NightRewardBarrierPatchOwned"] = barrierPatched.ToString(),
            ["NightEventSelectionPatchOwned"] = farmEventPatched.ToString(),
            ["LuckExperiencePatchOwned"] = gainExperiencePatched.ToString(),
            ["ArtifactSpotPatchOwned"] = artifactSpotPatched.ToString(),
            ["LuckExperienceSources"] = usesExactLuckCallers ? "FISHING_TREASURE+TREASURE_HINT+ARTIFACT_SPOT" : "FAILED",
            ["SkillPageLuckArea"] = luckRowVisible.ToString(),
            ["SkillPageProfessionMilestones"] = milestonesVisible.ToString(),
            ["SkillPageSixRowsAligned"] = rowsAligned.ToString(),
            ["SkillPageError"] = pageError,
            ["ProfessionMenusUseConfirmationLayout"] = uiUsesConfirmationLayout.ToString(),
            ["ProfessionMenuError"] = uiError,
            ["Storage"] = "Farmer.experiencePoints[5]+Farmer.modData",
            ["CustomSlotMachines"] = "REMOVED"
        };
    }

    /// <summary>
    /// Turns the skills page's five-row layout into six rows. It finds the switch with six targets
    /// and treats the instruction just before it as the load of the row index. It then changes the
    /// first later pattern of that load, the constant 5 and a conditional branch so the constant
    /// becomes 6.
    /// </summary>
    private static IEnumerable<CodeInstruction> EnableHiddenLuckLayout(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
    {
        List<CodeInstruction> code = instructions.ToList();
        int switchIndex = code.FindIndex(candidate =>
            candidate.opcode == OpCodes.Switch
            && candidate.operand is Label[] targets
            && targets.Length == 6);
        // switchIndex must be at least 1 because code[switchIndex - 1] is read. A missing switch
        // (-1) or one at position 0 throws, failing the patch instead of drawing a broken page.
        if (switchIndex < 1)
        {
            throw new InvalidOperationException($"Couldn't find Stardew's dormant Luck switch in {__originalMethod}.");
        }
        CodeInstruction levelIndexLoad = code[switchIndex - 1];

        bool changedBound = false;
        for (int index = switchIndex + 1; index < code.Count - 2; index++)
        {
            if (LoadsSameLocal(code[index], levelIndexLoad)
                && LoadsInteger(code[index + 1], 5)
                && code[index + 2].opcode.FlowControl == FlowControl.Cond_Branch)
            {
                // The new instruction inherits the replaced one's labels and exception blocks, so
                // branches that jumped to the constant still land on it.
                CodeInstruction luckBound = new(OpCodes.Ldc_I4_6);
                luckBound.labels.AddRange(code[index + 1].labels);
                luckBound.blocks.AddRange(code[index + 1].blocks);
                code[index + 1] = luckBound;
                changedBound = true;
                break;
            }
        }
        if (!changedBound)
        {
            throw new InvalidOperationException($"Couldn't find Stardew's five-row loop bound in {__originalMethod}.");
        }

        // Every 68 constant in the method becomes 54. For example, the row at index 5 moves from
        // 340 to 270 pixels below the first. The method throws if no 68 is found.
        int changedSpacing = 0;
        for (int index = 0; index < code.Count; index++)
        {
            if (LoadsInteger(code[index], 68))
            {
                // Ldc_I4_S takes an sbyte operand; 54 fits in its -128..127 range.
                CodeInstruction spacing = new(OpCodes.Ldc_I4_S, (sbyte)SkillRowSpacing);
                spacing.labels.AddRange(code[index].labels);
                spacing.blocks.AddRange(code[index].blocks);
                code[index] = spacing;
                changedSpacing++;
            }
        }
        if (changedSpacing == 0)
        {
            throw new InvalidOperationException($"Couldn't find Stardew's skill-row spacing in {__originalMethod}.");
        }
        return code;
    }

    /// <summary>
    /// Two instructions match when both opcode and operand are equal, so the same local must be
    /// loaded in the same encoding form.
    /// </summary>
    private static bool LoadsSameLocal(CodeInstruction candidate, CodeInstruction expected)
    {
        return candidate.opcode == expected.opcode
            && Equals(candidate.operand, expected.operand);
    }

    /// <summary>
    /// Recognises an int constant in the forms this transpiler needs: the dedicated ldc.i4.5 only
    /// for 5, otherwise ldc.i4 with an int operand or ldc.i4.s with an sbyte operand. Other short
    /// forms such as ldc.i4.6 are not matched.
    /// </summary>
    private static bool LoadsInteger(CodeInstruction instruction, int value)
    {
        return instruction.opcode == OpCodes.Ldc_I4_5 && value == 5
            || instruction.opcode == OpCodes.Ldc_I4 && instruction.operand is int integer && integer == value
            || instruction.opcode == OpCodes.Ldc_I4_S && instruction.operand is sbyte small && small == value;
    }

    /// <summary>
    /// Adds the luck row after construction when the page has no area named after the luck skill
    /// index. The row takes the sixth row slot and is linked into gamepad navigation.
    /// </summary>
    private static void AfterSkillsPageConstructed(SkillsPage __instance)
    {
        if (__instance.skillAreas.Any(area => area.name == Farmer.luckSkill.ToString()))
        {
            return;
        }

        // Russian and Italian anchor x to the page's right edge; every other language anchors it
        // to the left border. The row rectangle then starts 176 pixels left of that x.
        int xPosition = LocalizedContentManager.CurrentLanguageCode switch
        {
            LocalizedContentManager.LanguageCode.ru or LocalizedContentManager.LanguageCode.it
                => __instance.xPositionOnScreen + __instance.width - 448 - 48 + 4,
            _ => __instance.xPositionOnScreen + IClickableMenu.borderWidth
                + IClickableMenu.spaceToClearTopBorder
                + 256 - 4,
        };
        int yPosition = __instance.yPositionOnScreen
            + IClickableMenu.spaceToClearTopBorder
            + IClickableMenu.borderWidth
            - 12;
        string currentProfession = GetSelectedProfessionSummary(Game1.player);
        string luckText = $"Luck level {Game1.player.LuckLevel}{Environment.NewLine}"
            + "Higher chance for good events and lower chance for bad events."
            + (currentProfession.Length > 0 ? Environment.NewLine + currentProfession : "");
        // yPosition + 270 is the sixth row at 54-pixel spacing (5 * 54). Pressing up goes to the
        // fishing row (id 4). Pressing right reaches the milestone bar 105 only from luck level 5.
        ClickableTextureComponent luckRow = new(
            Farmer.luckSkill.ToString(),
            new Rectangle(
                xPosition - 128 - 48,
                yPosition + 270,
                148,
                36),
            Farmer.luckSkill.ToString(),
            luckText,
            null,
            Rectangle.Empty,
            1f)
        {
            myID = Farmer.luckSkill,
            downNeighborID = -99998,
            upNeighborID = 4,
            rightNeighborID = Game1.player.LuckLevel >= 5 ? 100 + Farmer.luckSkill : -1,
        };
        // Points fishing's down neighbor at the luck row so navigation works in both directions.
        ClickableTextureComponent? fishingRow = __instance.skillAreas.FirstOrDefault(area => area.myID == 4);
        if (fishingRow is not null)
        {
            fishingRow.downNeighborID = Farmer.luckSkill;
        }
        __instance.skillAreas.Add(luckRow);
    }

    /// <summary>
    /// For example, the level-5 flag plus ProfessionTenKey = "Lucky" gives "Professions: Gambler /
    /// Assistant / Lucky". With nothing set, the tooltip gets no profession line.
    /// </summary>
    private static string GetSelectedProfessionSummary(Farmer player)
    {
        List<string> labels = [];
        if (HasAllProfessions(player, 5))
        {
            labels.AddRange(ProfessionIds.Take(2));
        }
        else if (player.modData.TryGetValue(ProfessionFiveKey, out string? fiveProfession))
        {
            labels.Add(fiveProfession);
        }

        if (HasAllProfessions(player, 10))
        {
            labels.AddRange(ProfessionIds.Skip(2));
        }
        else if (player.modData.TryGetValue(ProfessionTenKey, out string? tenProfession))
        {
            labels.Add(tenProfession);
        }

        return labels.Count == 0 ? "" : "Professions: " + string.Join(" / ", labels);
    }

    /// <summary>
    /// Postfix on Farmer.gainExperience that counts positive luck experience for the local player
    /// again through AddExperience. It does so only in a progressing location and only when some
    /// frame on the current call stack belongs to an approved caller.
    /// </summary>
    private static void AfterGainExperience(Farmer __instance, int which, int howMuch)
    {
        if (Instance is null || !__instance.IsLocalPlayer || which != Farmer.luckSkill || howMuch <= 0)
        {
            return;
        }

        // Walking a full StackTrace is the gate. Frames whose method can't be resolved yield null
        // names and never match.
        if (Game1.currentLocation is null
            || !Instance.ShouldProgressLocation(Game1.currentLocation)
            || !new StackTrace().GetFrames()!.Any(
                frame => IsApprovedLuckExperienceCaller(
                    frame.GetMethod()?.DeclaringType?.FullName,
                    frame.GetMethod()?.Name)))
        {
            return;
        }

        Instance.AddExperience(__instance, howMuch);
    }

    /// <summary>
    /// Every artifact spot the local player digs in a progressing location yields 25 luck
    /// experience, whatever the dig produced.
    /// </summary>
    private static void AfterDigUpArtifactSpot(GameLocation __instance, Farmer who)
    {
        if (Instance is not null && who?.IsLocalPlayer == true && Instance.ShouldProgressLocation(__instance))
        {
            Instance.AddExperience(who, ArtifactSpotExperience);
        }
    }

    /// <summary>
    /// Matches on exact declaring-type full name and method name. Because &amp;&amp; binds tighter
    /// than ||, this forms two complete type and method pairs.
    /// </summary>
    internal static bool IsApprovedLuckExperienceCaller(string? typeName, string? methodName)
    {
        return typeName == "StardewValley.Tools.FishingRod"
                && methodName == nameof(FishingRod.openTreasureMenuEndFunction)
            || typeName == "BillboardTV.TreasureHuntManager"
                && methodName == "ReconcileLuckExperience";
    }

    /// <summary>
    /// Postfix on Game1.showEndOfNightStuff that queues owed profession choices for the local
    /// player once the world is ready.
    /// </summary>
    private static void AfterShowEndOfNightStuff()
    {
        if (Instance is null || !Context.IsWorldReady || Game1.player is null || !Game1.player.IsLocalPlayer)
        {
            return;
        }

        Instance.QueuePendingProfessionChoices(Game1.player);
    }

    /// <summary>
    /// Queues one menu per owed tier, level 5 before level 10. They go ahead of the first
    /// SaveGameMenu or ShippingMenu found in the active menu and the end-of-night stack, or at the
    /// end when neither exists. If a queued luck menu is already present, the method returns, so
    /// repeated calls add no duplicates.
    /// </summary>
    private void QueuePendingProfessionChoices(Farmer player)
    {
        List<int> pendingLevels = [];
        if (player.luckLevel.Value >= 5 && !HasAllProfessions(player, 5))
        {
            pendingLevels.Add(5);
        }
        if (player.luckLevel.Value >= 10 && !HasAllProfessions(player, 10))
        {
            pendingLevels.Add(10);
        }
        if (pendingLevels.Count == 0)
        {
            return;
        }

        List<IClickableMenu> menus = [];
        if (Game1.activeClickableMenu is not null)
        {
            menus.Add(Game1.activeClickableMenu);
        }
        // The list holds the active menu first, then the stack in its enumeration order.
        menus.AddRange(Game1.endOfNightMenus);
        if (menus.Any(menu => menu is QueuedLuckProfessionMenu))
        {
            return;
        }

        int insertionIndex = menus.FindIndex(menu => menu is SaveGameMenu or ShippingMenu);
        if (insertionIndex < 0)
        {
            insertionIndex = menus.Count;
        }
        menus.InsertRange(
            insertionIndex,
            pendingLevels.Select(level => new QueuedLuckProfessionMenu(this, player, level)));
        if (menus.Count == 0)
        {
            return;
        }

        // Rebuilds the stack by pushing from the end back to index 1, so menus[1] ends up on top.
        // For example, active A and queue Shipping, Save give [A, Q5, Q10, Shipping, Save]. A
        // stays active, and the later menus come out as Q5, Q10, Shipping, Save.
        Game1.activeClickableMenu = menus[0];
        Game1.endOfNightMenus.Clear();
        for (int index = menus.Count - 1; index >= 1; index--)
        {
            Game1.endOfNightMenus.Push(menus[index]);
        }
    }

    /// <summary>
    /// Called by the queued placeholder on its first update. It sets the tier's AllProfessions flag
    /// to "1" as the menu is shown, so HasAllProfessions is true for that level from then on and no
    /// further menu is offered for it.
    /// </summary>
    private bool ShowProfessionChoice(Farmer player, int level)
    {
        LuckProfessionMenu? menu = CreateProfessionMenu(player, level);
        if (menu is null)
        {
            return false;
        }

        player.modData[level == 5 ? AllProfessionsFiveKey : AllProfessionsTenKey] = "1";
        Game1.activeClickableMenu = menu;
        return true;
    }

    /// <summary>
    /// Returns null unless level is 5 or 10, the player's luckLevel has reached it and the tier
    /// flag is absent. The tier decides the choice list: two or four entries of id, display name
    /// and description.
    /// </summary>
    private static LuckProfessionMenu? CreateProfessionMenu(
        Farmer player,
        int level,
        bool updateEndOfNightState = true)
    {
        LuckProfessionChoice[]? professions = null;
        if (level == 5 && player.luckLevel.Value >= 5 && !HasAllProfessions(player, 5))
        {
            professions =
            [
                new("Gambler", "Gambler", "Better daily luck."),
                new("Assistant", "Assistant", "More daily quests.")
            ];
        }
        else if (level == 10 && player.luckLevel.Value >= 10 && !HasAllProfessions(player, 10))
        {
            professions =
            [
                new("Lucky", "Lucky", "Chance for maximum daily luck."),
                new("FortuneTeller", "Fortune Teller", "Never have bad luck."),
                new("ShootingStar", "Shooting Star", "More nightly events."),
                new("SpiritChild", "Spirit Child", "Gifts may advance the farm.")
            ];
        }
        return professions is null ? null : new LuckProfessionMenu(player, level, professions, updateEndOfNightState);
    }

    /// <summary>
    /// Rolls a quest from a day-save random seeded by DaysPlayed * 777 and seedEnhancer * 999.
    /// Bands: below 0.08 resource; below 0.20 monster slaying once a mine level is reached and
    /// after day 5; below 0.60 delivery; below 0.66 on Mondays socialize, unless a farmer already
    /// holds one; otherwise delivery. A roll of 0.15 with no mine level falls through to delivery.
    /// </summary>
    private static Quest? GetQuestOfTheDay(uint seedEnhancer)
    {
        // No quest on the first day played. ApplySharedDailyEffects then tries the second seed,
        // which gets null here as well.
        if (Game1.stats.DaysPlayed <= 1)
        {
            return null;
        }

        double choice = Utility.CreateDaySaveRandom(
            100,
            Game1.stats.DaysPlayed * 777,
            seedEnhancer * 999).NextDouble();
        if (choice < 0.08)
        {
            return new ResourceCollectionQuest();
        }
        if (choice < 0.20 && MineShaft.lowestLevelReached > 0 && Game1.stats.DaysPlayed > 5)
        {
            return new SlayMonsterQuest();
        }
        if (choice < 0.60)
        {
            return new ItemDeliveryQuest();
        }
        if (choice < 0.66 && Game1.shortDayNameFromDayOfSeason(Game1.dayOfMonth) == "Mon")
        {
            return Game1.getAllFarmers().SelectMany(farmer => farmer.questLog).Any(quest => quest is SocializeQuest)
                ? new ItemDeliveryQuest()
                : new SocializeQuest();
        }
        return new ItemDeliveryQuest();
    }

    /// <summary>
    /// Chooses a replacement night event. It returns null on any wedding day, then takes the first
    /// matching fixed condition: day 31, one of the listed mail ids in mailForTomorrow, or the rain
    /// condition on the master player's events and mail. After those come five 1% random rolls.
    /// </summary>
    private static FarmEvent? PickBonusFarmEvent(int seedEnhancer)
    {
        // The seed mixes DaysPlayed, half the game's unique id and seedEnhancer, so the same save
        // and day always give the same rolls. The casts truncate to int.
        Random random = new((int)Game1.stats.DaysPlayed + (int)Game1.uniqueIDForThisGame / 2 + seedEnhancer);
        if (Game1.weddingToday || Game1.getOnlineFarmers().Any(farmer => farmer.GetSpouseFriendship() is Friendship friendship && friendship.IsMarried() && friendship.WeddingDate == Game1.Date))
        {
            return null;
        }
        if (Game1.stats.DaysPlayed == 31)
        {
            return new SoundInTheNightEvent(4);
        }
        if (Game1.player.mailForTomorrow.Contains("jojaPantry"))
        {
            return new WorldChangeEvent(0);
        }
        if (Game1.player.mailForTomorrow.Contains("ccPantry"))
        {
            return new WorldChangeEvent(1);
        }
        if (Game1.player.mailForTomorrow.Contains("jojaVault"))
        {
            return new WorldChangeEvent(6);
        }
        if (Game1.player.mailForTomorrow.Contains("ccVault"))
        {
            return new WorldChangeEvent(7);
        }
        if (Game1.player.mailForTomorrow.Contains("jojaBoilerRoom"))
        {
            return new WorldChangeEvent(2);
        }
        if (Game1.player.mailForTomorrow.Contains("ccBoilerRoom"))
        {
            return new WorldChangeEvent(3);
        }
        if (Game1.player.mailForTomorrow.Contains("jojaCraftsRoom"))
        {
            return new WorldChangeEvent(4);
        }
        if (Game1.player.mailForTomorrow.Contains("ccCraftsRoom"))
        {
            return new WorldChangeEvent(5);
        }
        if (Game1.player.mailForTomorrow.Contains("jojaFishTank"))
        {
            return new WorldChangeEvent(8);
        }
        if (Game1.player.mailForTomorrow.Contains("ccFishTank"))
        {
            return new WorldChangeEvent(9);
        }
        if (Game1.player.mailForTomorrow.Contains("ccMovieTheaterJoja"))
        {
            return new WorldChangeEvent(10);
        }
        if (Game1.player.mailForTomorrow.Contains("ccMovieTheater"))
        {
            return new WorldChangeEvent(11);
        }
        if (Game1.MasterPlayer.eventsSeen.Contains("191393")
            && (Game1.isRaining || Game1.isLightning)
            && !Game1.MasterPlayer.mailReceived.Contains("abandonedJojaMartAccessible")
            && !Game1.MasterPlayer.mailReceived.Contains("ccMovieTheater"))
        {
            return new WorldChangeEvent(12);
        }
        // NextDouble is called before each extra condition is checked. Every roll therefore
        // consumes one draw in a fixed order, and the season or year checks don't shift later
        // rolls.
        if (random.NextDouble() < 0.01 && Game1.currentSeason != "winter")
        {
            return new FairyEvent();
        }
        if (random.NextDouble() < 0.01)
        {
            return new WitchEvent();
        }
        if (random.NextDouble() < 0.01)
        {
            return new SoundInTheNightEvent(1);
        }
        if (random.NextDouble() < 0.01 && Game1.year > 1)
        {
            return new SoundInTheNightEvent(0);
        }
        if (random.NextDouble() < 0.01)
        {
            return new SoundInTheNightEvent(3);
        }
        return null;
    }

    private static void NotifyLuckLevelChanged()
    {
        Game1.showGlobalMessage(Game1.content.LoadString(@"Strings\1_6_Strings:NewIdeas"));
    }

    /// <summary>
    /// Returns false when the shard can't be added to the inventory; UpdateSpiritRewards treats
    /// that as a reason to stop and retry on a later call.
    /// </summary>
    private static bool TryGrantSpiritShard(Farmer player)
    {
        return player.addItemToInventoryBool(ItemRegistry.Create<SObject>("(O)74"));
    }

    private static void NotifySpiritEffect(string message)
    {
        Game1.showGlobalMessage(message);
    }

    /// <summary>
    /// Called only from the start-barrier postfix's catch block, which keeps reward exceptions from
    /// escaping the patched isBarrierReady.
    /// </summary>
    private void ReportNightFailure(Exception error)
    {
        Monitor.Log($"Couldn't apply this night's Luck profession rewards; the normal overnight save will continue: {error}", LogLevel.Error);
    }

    /// <summary>
    /// Counts the thresholds reached. Experience 800 passes 100, 380 and 770 but not 1300, giving
    /// level 3. 99 gives 0, and anything at or above 15000 gives 10.
    /// </summary>
    internal static int GetLevelForExperience(int experience)
    {
        int level = 0;
        while (level < ExperienceCurve.Length && experience >= ExperienceCurve[level])
        {
            level++;
        }
        return level;
    }

    /// <summary>
    /// Adds luck experience, saturating at int.MaxValue. With current int.MaxValue - 10 and amount
    /// 25, Math.Min picks int.MaxValue - 25, and adding 25 lands exactly on int.MaxValue.
    /// Non-positive amounts and farmers without a luck slot are skipped.
    /// </summary>
    private void AddExperience(Farmer player, int amount, bool isSynchronization = false)
    {
        if (amount <= 0 || player.experiencePoints.Count < Farmer.luckSkill + 1)
        {
            return;
        }
        int originalExperience = player.experiencePoints[Farmer.luckSkill];
        int originalLevel = GetLevelForExperience(originalExperience);
        player.experiencePoints[Farmer.luckSkill] = Math.Min(int.MaxValue - amount, player.experiencePoints[Farmer.luckSkill]) + amount;
        // While the daily window is pending, each local gain is recorded as the actual delta after
        // saturation, so UpdateDailyReceipts can restore it. Synchronization gains are left out so
        // they aren't counted twice.
        if (dailyExperiencePending.Value && player.IsLocalPlayer && !isSynchronization)
        {
            localExperienceWhilePending.Value += player.experiencePoints[Farmer.luckSkill] - originalExperience;
        }
        int level = GetLevelForExperience(player.experiencePoints[Farmer.luckSkill]);
        SynchronizeLevel(player);
        // Only a real level increase triggers the message, and crossing several thresholds at once
        // still shows a single message.
        if (level > originalLevel)
        {
            NotifyLuckLevelChanged();
        }
    }

    /// <summary>
    /// Only the local player's luckLevel is written, and only when a luck experience slot exists.
    /// </summary>
    private void SynchronizeLevel(Farmer player)
    {
        if (player is null || !player.IsLocalPlayer || player.experiencePoints.Count < Farmer.luckSkill + 1)
        {
            return;
        }

        player.luckLevel.Value = GetLevelForExperience(player.experiencePoints[Farmer.luckSkill]);
    }

    /// <summary>
    /// Raises experience to target and never lowers it. Target 500 with 380 stored adds 120; target
    /// 300 clamps to 0, which AddExperience ignores. The long subtraction avoids int overflow
    /// before clamping.
    /// </summary>
    internal void ApplySynchronizedExperience(Farmer player, int target)
    {
        if (!Context.IsWorldReady
            || player?.IsLocalPlayer != true
            || player.experiencePoints.Count < Farmer.luckSkill + 1)
        {
            return;
        }

        AddExperience(player, (int)Math.Clamp((long)target - player.experiencePoints[Farmer.luckSkill], 0L, int.MaxValue), isSynchronization: true);
    }

    private static bool HasProfession(Farmer player, string profession)
    {
        bool allFive = (profession == "Gambler" || profession == "Assistant") && HasAllProfessions(player, 5);
        bool allTen = (profession == "Lucky" || profession == "FortuneTeller" || profession == "ShootingStar" || profession == "SpiritChild") && HasAllProfessions(player, 10);
        return allFive || allTen
            || player.modData.TryGetValue(ProfessionFiveKey, out string? selected5) && selected5 == profession
            || player.modData.TryGetValue(ProfessionTenKey, out string? selected10) && selected10 == profession;
    }

    private static bool HasAllProfessions(Farmer player, int level)
    {
        return player.modData.TryGetValue(level == 5 ? AllProfessionsFiveKey : AllProfessionsTenKey, out string? value) && value == "1";
    }

    /// <summary>
    /// Runs on each screen at day start. The first call of the day enrolls the screen. Once per
    /// day, the host keeps a valid existing receipt when no new night happened, such as after
    /// loading a save. Otherwise it writes a new receipt and applies shared profession effects.
    /// Each screen then reconciles experience and level.
    /// </summary>
    public void OnDayStarted(object? sender, DayStartedEventArgs e)
    {
        Farmer player = Game1.player;
        if (!Context.IsWorldReady || player?.IsLocalPlayer != true)
        {
            return;
        }

        if (!localDayEnrolled.Value)
        {
            localDayEnrolled.Value = true;
            localExperienceWhilePending.Value = 0;
            // Reconciliation is pending on every fresh day and always on the host, but not on a
            // farmhand's first day after a load, where loadedDay is true and the player isn't
            // main.
            dailyExperiencePending.Value = !loadedDay.Value || Context.IsMainPlayer;
            dailyExperienceStart.Value = player.experiencePoints.Count > Farmer.luckSkill ? player.experiencePoints[Farmer.luckSkill] : 0;
        }

        if (Context.IsMainPlayer && !sharedDayApplied)
        {
            nightArmed = false;
            sharedDayApplied = true;
            if (!sharedNewNight && ReadCurrentDailyReceipt() is not null)
            {
                UpdateDailyReceipts();
                SynchronizeLevel(player);
                return;
            }

            // BaseLuck records sharedDailyLuck before ApplySharedDailyEffects changes it. The
            // random token identifies this day's receipt for every player's reconciliation.
            DailyLuckReceipt receipt = new()
            {
                SaveId = Game1.uniqueIDForThisGame,
                DaysPlayed = Game1.stats.DaysPlayed,
                TotalDays = Game1.Date.TotalDays,
                Token = Guid.NewGuid().ToString("N"),
                BaseLuck = Game1.MasterPlayer.team.sharedDailyLuck.Value
            };
            Game1.MasterPlayer.modData[DailyReceiptKey] = JsonSerializer.Serialize(receipt);
            ApplySharedDailyEffects();
            sharedNewNight = false;
        }
        UpdateDailyReceipts();
        SynchronizeLevel(player);
    }

    /// <summary>
    /// First claims spirit shards, then, once per receipt token, restores experience for a pending
    /// screen. The target is the start snapshot plus gains recorded while pending, and only a
    /// shortfall is added. For example, start 380 with 25 gained and 390 stored adds 15; with 410
    /// stored it adds nothing.
    /// </summary>
    internal void UpdateDailyReceipts()
    {
        Farmer player = Game1.player;
        UpdateSpiritRewards();
        if (!dailyExperiencePending.Value || !Context.IsWorldReady || player?.IsLocalPlayer != true)
        {
            return;
        }

        DailyLuckReceipt? receipt = ReadCurrentDailyReceipt();
        // With no valid receipt yet, for example a farmhand before the host writes one, the screen
        // stays pending so a later call can finish. Yesterday's token is ignored.
        if (receipt is null || receipt.Token == previousDailyToken.Value)
        {
            return;
        }
        // The token is already acknowledged: there is nothing to add, so the pending window just
        // ends.
        if (player.modData.TryGetValue(DailyXpReceiptKey, out string? acknowledged) && acknowledged == receipt.Token)
        {
            dailyExperiencePending.Value = false;
            return;
        }

        // The token is written and pending cleared before AddExperience runs. The restored amount
        // is therefore not added to localExperienceWhilePending, and a repeat call stops at the
        // acknowledgment check.
        player.modData[DailyXpReceiptKey] = receipt.Token;
        dailyExperiencePending.Value = false;

        int target = (int)Math.Min(int.MaxValue, dailyExperienceStart.Value + localExperienceWhilePending.Value);
        int current = player.experiencePoints.Count > Farmer.luckSkill ? player.experiencePoints[Farmer.luckSkill] : 0;
        AddExperience(player, Math.Max(0, target - current));
    }

    /// <summary>
    /// Returns the host's receipt only when it parses, has schema 1 and matches this save,
    /// DaysPlayed and TotalDays. Its token must also be a 32-hex-digit "N" GUID and its BaseLuck
    /// finite. Anything else counts as no receipt.
    /// </summary>
    private static DailyLuckReceipt? ReadCurrentDailyReceipt()
    {
        if (!Game1.MasterPlayer.modData.TryGetValue(DailyReceiptKey, out string? text))
        {
            return null;
        }
        try
        {
            DailyLuckReceipt? receipt = JsonSerializer.Deserialize<DailyLuckReceipt>(text);
            return receipt is not null && receipt.Schema == 1
                && receipt.SaveId == Game1.uniqueIDForThisGame
                && receipt.DaysPlayed == Game1.stats.DaysPlayed
                && receipt.TotalDays == Game1.Date.TotalDays
                && Guid.TryParseExact(receipt.Token, "N", out _)
                && double.IsFinite(receipt.BaseLuck)
                    ? receipt
                    : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Clears per-screen day state. Host fields and the night epoch reset only on the main player,
    /// so a farmhand screen can't reset host tracking.
    /// </summary>
    internal void ResetDailyState(bool loading = false)
    {
        dailyExperiencePending.Value = false;
        loadedDay.Value = loading;
        localExperienceWhilePending.Value = 0;
        localDayEnrolled.Value = false;
        previousDailyToken.Value = null;
        if (Context.IsMainPlayer)
        {
            sharedDayApplied = false;
            sharedNewNight = false;
        }
        ResetNightlyState();
    }

    /// <summary>
    /// Online farmers excluding nulls, dedicated-host players and unclaimed farmhands, one per
    /// multiplayer id. Ordering by id keeps the order of applied effects stable.
    /// </summary>
    private static Farmer[] OnlineProfessionPlayers()
    {
        return Game1.getOnlineFarmers()
            .Where(farmer => farmer is not null && !farmer.IsDedicatedPlayer && !farmer.isUnclaimedFarmhand)
            .GroupBy(farmer => farmer.UniqueMultiplayerID)
            .Select(group => group.First())
            .OrderBy(farmer => farmer.UniqueMultiplayerID)
            .ToArray();
    }

    /// <summary>
    /// Host only. Each Gambler adds 0.01 to shared luck. Lucky and FortuneTeller are checked inside
    /// that loop, so they act only for players who also count as Gambler. Two Gamblers starting
    /// from -0.02 end at 0.00; if the first also has FortuneTeller, it clamps -0.01 to 0 and the
    /// second lifts luck to 0.01.
    /// </summary>
    private static void ApplySharedDailyEffects()
    {
        if (!Context.IsMainPlayer)
        {
            return;
        }
        Farmer[] players = OnlineProfessionPlayers();
        foreach (Farmer player in players.Where(player => HasProfession(player, "Gambler")))
        {
            Game1.MasterPlayer.team.sharedDailyLuck.Value += 0.01;
            // The Lucky roll's seed depends only on save id and day, so every Lucky player that
            // night gets the same 20% outcome. Success raises luck to at least 0.12.
            if (HasProfession(player, "Lucky")
                && new Random((int)(Game1.uniqueIDForThisGame + Game1.stats.DaysPlayed * 3u)).NextDouble() <= 0.2)
            {
                Game1.MasterPlayer.team.sharedDailyLuck.Value = Math.Max(
                    Game1.MasterPlayer.team.sharedDailyLuck.Value,
                    0.12);
            }
            if (HasProfession(player, "FortuneTeller") && Game1.MasterPlayer.team.sharedDailyLuck.Value < 0.0)
            {
                Game1.MasterPlayer.team.sharedDailyLuck.Value = 0.0;
            }
        }

        // Assistant adds a quest of the day only when none exists and neither today nor tomorrow
        // is a festival. Seed 2 is tried when seed 1 yields null.
        if (players.Any(player => HasProfession(player, "Assistant"))
            && Game1.questOfTheDay is null
            && !Utility.isFestivalDay(Game1.dayOfMonth, Game1.season)
            && !Utility.isFestivalDay(Game1.dayOfMonth + 1, Game1.season))
        {
            Quest? quest = GetQuestOfTheDay(1) ?? GetQuestOfTheDay(2);
            if (quest is not null)
            {
                Game1.netWorldState.Value.SetQuestOfTheDay(quest);
            }
        }
    }

    /// <summary>
    /// Runs on each screen at day end: it closes this screen's day window and keeps the current
    /// receipt token as the previous one. The host then arms the night once, bumping nightEpoch and
    /// marking a new night so the next OnDayStarted writes a fresh receipt.
    /// </summary>
    public void OnDayEnding(object? sender, DayEndingEventArgs e)
    {
        if (!Context.IsWorldReady || Game1.player?.IsLocalPlayer != true)
        {
            return;
        }

        loadedDay.Value = false;
        dailyExperiencePending.Value = false;
        localDayEnrolled.Value = false;
        previousDailyToken.Value = ReadCurrentDailyReceipt()?.Token;
        if (!Context.IsMainPlayer || nightArmed)
        {
            return;
        }

        nightArmed = true;
        nightEpoch++;
        sharedDayApplied = false;
        sharedNewNight = true;
    }

    /// <summary>
    /// Postfix on NetSynchronizer.isBarrierReady, which can be polled many times. It acts only when
    /// the host's newDaySync "start" barrier reports ready for a nightEpoch not yet handled, so
    /// rewards run once per armed night. Removing the receipt stops it from validating until a new
    /// one is written.
    /// </summary>
    private static void AfterNightStartBarrier(NetSynchronizer __instance, string name, bool __result)
    {
        if (!__result || name != "start" || Instance is null || !Context.IsWorldReady || !Context.IsMainPlayer || __instance != Game1.newDaySync || Instance.nightEpoch == Instance.processedNightEpoch)
        {
            return;
        }

        // The epoch is recorded before the reward work, so an exception doesn't cause a retry on
        // the next barrier check.
        Instance.processedNightEpoch = Instance.nightEpoch;
        Game1.MasterPlayer.modData.Remove(DailyReceiptKey);
        try
        {
            Instance.ApplySpiritChildRewards();
        }
        catch (Exception ex)
        {
            Instance.ReportNightFailure(ex);
        }
    }

    private void ResetNightlyState()
    {
        if (!Context.IsMainPlayer)
        {
            return;
        }

        nightEpoch = 0;
        processedNightEpoch = 0;
        nightArmed = false;
    }

    /// <summary>
    /// Host-only postfix on Utility.pickFarmEvent. When any online player has ShootingStar and it
    /// isn't a wedding day, an empty result or the behavior-3 SoundInTheNightEvent is replaced by a
    /// bonus event if one is picked. Any other event is kept.
    /// </summary>
    private static void AfterPickFarmEvent(ref FarmEvent? __result)
    {
        if (Instance is null || !Context.IsWorldReady || !Context.IsMainPlayer || !OnlineProfessionPlayers().Any(player => HasProfession(player, "ShootingStar")) || Game1.weddingToday)
        {
            return;
        }
        if (__result is not null && !IsOwlEvent(__result))
        {
            return;
        }

        // The fixed enhancer 99999 gives rolls distinct from other seeds built from the same day
        // and save.
        FarmEvent? bonus = PickBonusFarmEvent(99999);
        if (bonus is not null)
        {
            __result = bonus;
        }
    }

    /// <summary>
    /// Reads the non-public "behavior" field by reflection. If the field isn't found or isn't a
    /// NetInt, the check is false.
    /// </summary>
    private static bool IsOwlEvent(FarmEvent farmEvent)
    {
        return farmEvent is SoundInTheNightEvent
            && AccessTools.Field(typeof(SoundInTheNightEvent), "behavior")?.GetValue(farmEvent) is NetInt behavior
            && behavior.Value == 3;
    }

    /// <summary>
    /// Host only. Each SpiritChild player gets one chance per friend gifted today: 15% to trigger,
    /// then 5% to queue a shard and keep rolling. Otherwise one random farm effect fires and the
    /// loop stops. With one qualifying animal house there are five entries, so crops come up 3/5,
    /// friendship 1/5 and grass 1/5.
    /// </summary>
    private void ApplySpiritChildRewards()
    {
        if (!Context.IsMainPlayer)
        {
            return;
        }
        foreach (Farmer player in OnlineProfessionPlayers().Where(player => HasProfession(player, "SpiritChild")))
        {
            int gifts = player.friendshipData.Values.Count(friendship => friendship.GiftsToday > 0);
            // The seed uses only save id and day, so SpiritChild players with the same gift count
            // get the same roll sequence.
            Random random = new((int)(Game1.uniqueIDForThisGame + Game1.stats.DaysPlayed));
            while (gifts-- > 0)
            {
                if (random.NextDouble() > 0.15)
                {
                    continue;
                }
                if (random.NextDouble() <= 0.05 && QueueSpiritShard(player))
                {
                    continue;
                }
                List<Action> effects =
                [
                    AdvanceCrops,
                    AdvanceCrops,
                    AdvanceCrops,
                ];
                effects.AddRange(GetFarmLocations().OfType<AnimalHouse>()
                    .Where(candidate => candidate.Animals.Values.Any(animal => animal.friendshipTowardFarmer.Value < 1000))
                    .Select(house => (Action)(() => AdvanceAnimalFriendship(house))));
                effects.Add(GrowGrassAndRepairFences);
                effects[random.Next(effects.Count)]();
                break;
            }
        }
    }

    /// <summary>
    /// Adds the next sequence number to the player's host-side mailbox. It refuses when a stored
    /// key exists but fails validation, so a damaged entry isn't overwritten. It also refuses when
    /// 32 unclaimed entries remain or the sequence is exhausted.
    /// </summary>
    private static bool QueueSpiritShard(Farmer player)
    {
        if (!Context.IsMainPlayer)
        {
            return false;
        }
        string key = SpiritRewardsPrefix + player.UniqueMultiplayerID.ToString(CultureInfo.InvariantCulture);
        SpiritRewardMailbox? mailbox = ReadSpiritMailbox(player);
        if (mailbox is null && Game1.MasterPlayer.modData.ContainsKey(key))
        {
            return false;
        }
        mailbox ??= new SpiritRewardMailbox
        {
            SaveId = Game1.uniqueIDForThisGame,
            PlayerId = player.UniqueMultiplayerID
        };
        long acknowledged = GetSpiritAcknowledgment(player);
        // Entries the player already claimed are pruned before the cap check, so claimed shards
        // free up space.
        mailbox.Pending.RemoveAll(sequence => sequence <= acknowledged);
        if (mailbox.Pending.Count >= MaximumPendingSpiritRewards
            || mailbox.LastSequence == long.MaxValue)
        {
            return false;
        }

        mailbox.Pending.Add(++mailbox.LastSequence);
        Game1.MasterPlayer.modData[key] = JsonSerializer.Serialize(mailbox);
        return true;
    }

    /// <summary>
    /// Local side: grants unclaimed sequences in ascending order and records each one as claimed
    /// right after granting it. A full inventory stops the loop, leaving the rest for a later call.
    /// Pending 4 and 5 with acknowledgment 3 grants two shards and leaves the acknowledgment at 5.
    /// </summary>
    private static void UpdateSpiritRewards()
    {
        Farmer player = Game1.player;
        if (!Context.IsWorldReady || player?.IsLocalPlayer != true)
        {
            return;
        }
        SpiritRewardMailbox? mailbox = ReadSpiritMailbox(player);
        if (mailbox is null)
        {
            return;
        }

        long acknowledged = GetSpiritAcknowledgment(player);
        foreach (long sequence in mailbox.Pending.Where(sequence => sequence > acknowledged).OrderBy(sequence => sequence))
        {
            if (!TryGrantSpiritShard(player))
            {
                return;
            }
            acknowledged = sequence;
            player.modData[SpiritRewardAckKey] =
                Game1.uniqueIDForThisGame.ToString(CultureInfo.InvariantCulture) + ":" + acknowledged.ToString(CultureInfo.InvariantCulture);
            NotifySpiritEffect("The junimos gave you a prismatic shard!");
        }
    }

    /// <summary>
    /// The acknowledgment is stored as "saveId:sequence". A different save id gives 0, so every
    /// pending entry counts as unclaimed. A missing key, a non-positive or malformed number, or
    /// signs and spaces rejected by NumberStyles.None also give 0.
    /// </summary>
    private static long GetSpiritAcknowledgment(Farmer player)
    {
        if (!player.modData.TryGetValue(SpiritRewardAckKey, out string? value))
        {
            return 0L;
        }
        string[] parts = value.Split(':');
        return parts.Length == 2
            && ulong.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out ulong save)
            && save == Game1.uniqueIDForThisGame
            && long.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out long sequence)
            && sequence > 0
                ? sequence
                : 0L;
    }

    /// <summary>
    /// Rejects entries longer than 4096 characters before parsing. It then accepts only schema 1
    /// for this save and player, with a non-negative LastSequence and at most 32 distinct pending
    /// values, each within 1..LastSequence.
    /// </summary>
    private static SpiritRewardMailbox? ReadSpiritMailbox(Farmer player)
    {
        if (!Game1.MasterPlayer.modData.TryGetValue(
            SpiritRewardsPrefix + player.UniqueMultiplayerID.ToString(CultureInfo.InvariantCulture),
            out string? json) || json.Length > 4096)
        {
            return null;
        }
        try
        {
            SpiritRewardMailbox? mailbox = JsonSerializer.Deserialize<SpiritRewardMailbox>(json);
            return mailbox is not null
                && mailbox.Schema == 1
                && mailbox.SaveId == Game1.uniqueIDForThisGame
                && mailbox.PlayerId == player.UniqueMultiplayerID
                && mailbox.LastSequence >= 0
                && mailbox.Pending is not null
                && mailbox.Pending.Count <= MaximumPendingSpiritRewards
                && mailbox.Pending.All(sequence => sequence > 0 && sequence <= mailbox.LastSequence)
                && mailbox.Pending.Distinct().Count() == mailbox.Pending.Count
                    ? mailbox
                    : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Lazily yields each location and the interiors of buildings in buildable locations, each
    /// instance once by reference. ShouldProgressLocation filters what is yielded, but a
    /// filtered-out location's buildings are still visited, and everything passes when Instance is
    /// null. ToArray snapshots keep changes to those collections from breaking enumeration.
    /// </summary>
    private static IEnumerable<GameLocation> GetFarmLocations()
    {
        HashSet<GameLocation> visited = new(ReferenceEqualityComparer.Instance);
        foreach (GameLocation location in Game1.locations.ToArray())
        {
            if (visited.Add(location) && (Instance?.ShouldProgressLocation(location) ?? true))
            {
                yield return location;
            }
            if (location.IsBuildableLocation())
            {
                foreach (Building building in location.buildings.ToArray())
                {
                    GameLocation? interior = building.indoors.Value;
                    if (interior is not null && visited.Add(interior)
                        && (Instance?.ShouldProgressLocation(interior) ?? true))
                    {
                        yield return interior;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Adds 100 friendship to every animal in the house, capped at 1000, so 950 becomes 1000.
    /// </summary>
    private static void AdvanceAnimalFriendship(AnimalHouse house)
    {
        foreach (FarmAnimal animal in house.Animals.Values.ToArray())
        {
            animal.friendshipTowardFarmer.Value = Math.Min(1000, animal.friendshipTowardFarmer.Value + 100);
        }
        NotifySpiritEffect("The junimos made some of your animals more fond of you!");
    }

    /// <summary>
    /// In each progressing location, advances unfinished crops in garden pots and hoe dirt by one
    /// day and runs a day update on fruit trees and trees.
    /// </summary>
    private static void AdvanceCrops()
    {
        foreach (GameLocation location in GetFarmLocations())
        {
            foreach (SObject item in location.objects.Values.ToArray())
            {
                if (item is IndoorPot pot && pot.hoeDirt.Value.crop is Crop crop && !crop.fullyGrown.Value)
                {
                    crop.newDay(1);
                }
            }
            foreach (TerrainFeature feature in location.terrainFeatures.Values.ToArray())
            {
                if (feature is HoeDirt { crop: { fullyGrown.Value: false } crop })
                {
                    crop.newDay(1);
                }
                else if (feature is FruitTree tree)
                {
                    tree.dayUpdate();
                }
                else if (feature is Tree woodlandTree)
                {
                    woodlandTree.dayUpdate();
                }
            }
        }
        NotifySpiritEffect("The junimos advanced your crops!");
    }

    /// <summary>
    /// Only buildable progressing locations are touched: every grass tuft's weed count is set to 4
    /// and every fence is repaired.
    /// </summary>
    private static void GrowGrassAndRepairFences()
    {
        foreach (GameLocation location in GetFarmLocations().Where(location => location.IsBuildableLocation()))
        {
            foreach (TerrainFeature feature in location.terrainFeatures.Values.ToArray())
            {
                if (feature is Grass grass)
                {
                    grass.numberOfWeeds.Value = 4;
                }
            }
            foreach (SObject item in location.Objects.Values.ToArray())
            {
                if (item is Fence fence)
                {
                    fence.repair();
                }
            }
        }
        NotifySpiritEffect("The junimos grew your grass and repaired your fences!");
    }

    /// <summary>
    /// Serialized with System.Text.Json through its public properties. ReadCurrentDailyReceipt
    /// compares every field except BaseLuck against the live game and checks BaseLuck only for
    /// finiteness.
    /// </summary>
    internal sealed class DailyLuckReceipt
    {
        public int Schema { get; set; } = 1;
        public string Token { get; set; } = "";
        public ulong SaveId { get; set; }
        public uint DaysPlayed { get; set; }
        public int TotalDays { get; set; }
        public double BaseLuck { get; set; }
    }

    /// <summary>
    /// LastSequence only grows. Pending lists issued sequences not yet confirmed as claimed, pruned
    /// against the player's acknowledgment each time a shard is queued.
    /// </summary>
    internal sealed class SpiritRewardMailbox
    {
        public int Schema { get; set; } = 1;
        public ulong SaveId { get; set; }
        public long PlayerId { get; set; }
        public long LastSequence { get; set; }
        public List<long> Pending { get; set; } = [];
    }

    /// <summary>
    /// Placeholder in the end-of-night queue. On its first update it replaces itself with the real
    /// profession menu, or clears the active menu when no tier applies. Opened prevents a second
    /// replacement.
    /// </summary>
    private sealed class QueuedLuckProfessionMenu : IClickableMenu
    {
        private readonly LuckProgressionManager Manager;
        private readonly Farmer Player;
        private readonly int Level;
        private bool Opened;

        internal QueuedLuckProfessionMenu(LuckProgressionManager manager, Farmer player, int level)
        {
            Manager = manager;
            Player = player;
            Level = level;
        }

        public override void update(GameTime time)
        {
            if (Opened)
            {
                return;
            }
            Opened = true;
            if (!Manager.ShowProfessionChoice(Player, Level))
            {
                Game1.activeClickableMenu = null;
            }
        }
    }

    /// <summary>
    /// The first two ids form the level-5 tier and the last four the level-10 tier; validation
    /// checks this split.
    /// </summary>
    internal static readonly string[] ProfessionIds = ["Gambler", "Assistant", "Lucky", "FortuneTeller", "ShootingStar", "SpiritChild"];
    /// <summary>
    /// Cumulative luck experience needed for levels 1 through 10; index i is the threshold for
    /// level i + 1.
    /// </summary>
    internal static readonly int[] ExperienceCurve = [100, 380, 770, 1300, 2150, 3300, 4000, 6900, 10000, 15000];
}
