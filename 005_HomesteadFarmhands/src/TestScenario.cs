/*
 * Decides whether a validation run may be prepared, and routes the test-suite calls for two suite
 * ids to a shared scenario object. The "farmhands.automation" id goes to the scenario's relay
 * methods, and any other id, including an unknown one, goes to its plain validation methods.
 */
using System.Collections.Generic;
using System.Text.Json;
using HarmonyLib;
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewModdingAPI.Enums;
using StardewModdingAPI.Events;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.GameData.Buildings;
using StardewValley.Inventories;
using StardewValley.Locations;
using StardewValley.Menus;
using StardewValley.Objects;
using StardewValley.TerrainFeatures;
using CrabPotObject = StardewValley.Objects.CrabPot;

namespace HomesteadFarmhands;

internal sealed partial class FarmhandsTestScenario
{
}


internal static class FarmhandsValidationAdmission
{
    /// <summary>
    /// Every condition must hold, and the last one passes on either a fresh save or a
    /// coordinator-authorized progressed save. For example, a ready world on the host with an
    /// assigned homestead and no lodge is still refused when the save is neither fresh nor
    /// authorized.
    /// </summary>
    internal static bool CanPrepare(
        bool worldReady,
        bool isHost,
        bool hasAssignedHomestead,
        bool hasExistingLodge,
        bool isFreshSave,
        bool coordinatorAuthorizedProgressedSave)
    {
        return worldReady
            && isHost
            && hasAssignedHomestead
            && !hasExistingLodge
            && (isFreshSave || coordinatorAuthorizedProgressedSave);
    }
}

internal sealed class FarmhandsValidationApi
{
    private FarmhandsTestScenario scenario;

    public FarmhandsValidationApi(FarmhandsTestScenario scenario)
    {
        this.scenario = scenario;
    }

    public IReadOnlyList<string> GetTestSuiteIds()
    {
        return new[] {
            "farmhands",
            "farmhands.automation"
        };
    }

    /// <summary>
    /// Only the automation suite depends on "farmhands" itself, along with "automation" and
    /// "storage". Every other id, including ones not returned by GetTestSuiteIds, gets the base
    /// suite's list.
    /// </summary>
    public IReadOnlyList<string> GetTestDependencies(string suiteId)
    {
        return suiteId == "farmhands.automation"
            ? (IReadOnlyList<string>)new[] { "farmhands", "automation", "storage" }
            : new[] { "quantumfarm", "aquarium" };
    }

    public IDictionary<string, string> Preflight(string suiteId)
    {
        return suiteId == "farmhands.automation"
            ? scenario.RelayValidationPreflight()
            : scenario.ValidationPreflight(true);
    }

    public IDictionary<string, string> Setup(string suiteId)
    {
        return suiteId == "farmhands.automation"
            ? scenario.RelayValidationSetup()
            : scenario.ValidationSetup(true);
    }

    public IDictionary<string, string> Update(string suiteId)
    {
        return suiteId == "farmhands.automation"
            ? scenario.RelayValidationUpdate()
            : scenario.ValidationUpdate();
    }

    public IDictionary<string, string> Verify(string suiteId)
    {
        return suiteId == "farmhands.automation"
            ? scenario.RelayValidationVerify()
            : scenario.ValidationVerify();
    }

    /// <summary>
    /// The early return keeps the automation suite from also running the base suite's cleanup.
    /// </summary>
    public void Cleanup(string suiteId)
    {
        if (suiteId == "farmhands.automation")
        {
            scenario.RelayValidationCleanup();
            return;
        }

        scenario.ValidationCleanup();
    }
}
