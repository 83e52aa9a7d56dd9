/*
 * Runs a destructive live test of the Farmhands feature on the host's Homestead farm and reports
 * progress to a test coordinator. The host can drive it from the farmhands_test console command,
 * and a coordinator drives it through the Validation and RelayValidation methods, each of which
 * returns a string dictionary holding a State and a Message. The fixture's progress lives in farm
 * and lodge modData, so ValidationUpdate rebuilds its answer from the save each time, apart from a
 * few fields for setup failure and the post-warp wait. The relay check is a separate step:
 * RelayValidationSetup must run first to fill the relay fields, and RelayValidationUpdate then
 * polls them on each call until the stacks arrive or time runs out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewModdingAPI.Utilities;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.Extensions;
using StardewValley.GameData;
using StardewValley.GameData.Buildings;
using StardewValley.GameData.BigCraftables;
using StardewValley.Locations;
using StardewValley.Menus;
using StardewValley.Objects;
using StardewValley.TerrainFeatures;
using DalroVel.Automation;
using SObject = StardewValley.Object;

namespace HomesteadFarmhands;

/// <summary>Creates and verifies an isolated Homestead fixture for live Farmhands testing.</summary>
internal sealed partial class FarmhandsTestScenario
{
    /// <summary>
    /// ValidationUpdate finds the fixture farm by looking for this modData key on any Farm in
    /// Game1.locations.
    /// </summary>
    private const string ScenarioKey = "garnovex.HomesteadFarmhands/TestScenario";
    /// <summary>
    /// Tags every object and floor tile the relay fixture places, so a rerun of
    /// RelayValidationSetup can find and remove the earlier copies.
    /// </summary>
    private const string FixtureKey = "garnovex.HomesteadFarmhands/TestFixture";
    private const string ExpectedKey = "garnovex.HomesteadFarmhands/TestExpected";
    /// <summary>
    /// Holds the phase string on the fixture farm; ValidationUpdate treats "complete" and "failed"
    /// as final and a missing value as "setup".
    /// </summary>
    private const string PhaseKey = "garnovex.HomesteadFarmhands/TestPhase";
    /// <summary>
    /// These progress flags share the ExpectedKey prefix, so every expected-state entry sits under
    /// one namespace in modData.
    /// </summary>
    private const string MiddayTriggeredKey = $"{ExpectedKey}/midday-triggered";
    private const string RancherRouteObservedKey = $"{ExpectedKey}/rancher-route-observed";
    private const string CrabberRouteObservedKey = $"{ExpectedKey}/crabber-route-observed";
    private const string CrabberSplitObservedKey = $"{ExpectedKey}/crabber-harvest-before-bait-observed";
    private const string ScenarioVersion = "16";
    private const string LegacyHomesteadIndexKey = "dortatro.QuantumFarm/HomesteadIndex";
    private const RelayChannel RelayTestChannel = RelayChannel.Orange;
    /// <summary>
    /// Only modData entries under FixtureKey that equal this exact value are removed on a rerun,
    /// which leaves other tagged objects alone.
    /// </summary>
    private const string RelayFixtureValue = "farmhands-harvest-devices";

    private readonly IModHelper helper;
    private readonly IMonitor monitor;
    private readonly ModConfig config;
    private readonly BuildingManager buildings;
    private readonly FarmhandRoster roster;
    private readonly CropWorkEngine work;
    private readonly SupportWorkEngine supportWork;
    private readonly AquariumManager aquariums;
    private readonly WorkerRuntimeSettings runtime;
    /// <summary>
    /// ValidationUpdate returns this text for any phase that is not "complete", including "failed".
    /// </summary>
    private string progressMessage = "Farmhands fixture setup has not started.";
    private int updateTicks;
    /// <summary>
    /// Divided by 60 with integer division to report elapsed seconds in progress messages.
    /// </summary>
    private int phaseTicks;
    /// <summary>
    /// While this is true, ValidationUpdate reports RUNNING and does not read the farm's phase.
    /// </summary>
    private bool setupPendingAfterWarp;
    /// <summary>
    /// A non-blank value outranks every other state in ValidationUpdate.
    /// </summary>
    private string setupFailure;
    private bool? farmMoverTextureValid;
    /// <summary>
    /// Counts RelayValidationUpdate calls; RelayValidationSetup resets it and 1200 is the timeout.
    /// </summary>
    private int relayUpdateTicks;
    private FarmHouse relayHouse;
    private Chest relayDestination;
    private Chest relayHarvest;
    private SObject relaySender;
    private SObject relayReceiver;
    private Vector2 relaySenderTile;
    private Vector2 relayReceiverTile;
    private Vector2 relayWorkbenchTile;
    private Vector2[] relayPathwayTiles = Array.Empty<Vector2>();
    /// <summary>
    /// Cached result of the network query; while false, RelayValidationUpdate repeats the query on
    /// every call.
    /// </summary>
    private bool relayLocalNetworkConnected;

    public FarmhandsTestScenario(IModHelper helper, IMonitor monitor, ModConfig config, BuildingManager buildings,
        FarmhandRoster roster, CropWorkEngine work, SupportWorkEngine supportWork, AquariumManager aquariums,
        WorkerRuntimeSettings runtime)
    {
        this.helper = helper;
        this.monitor = monitor;
        this.config = config;
        this.buildings = buildings;
        this.roster = roster;
        this.work = work;
        this.supportWork = supportWork;
        this.aquariums = aquariums;
        this.runtime = runtime;
    }

    /// <summary>Handles the farmhands_test console command.</summary>
    public void OnCommand(string command, string[] args)
    {
        // Every action reads or changes the loaded world, so nothing runs before a save is ready.
        if (!Context.IsWorldReady)
        {
            monitor.Log("Load a save before running farmhands_test.", LogLevel.Error);
            return;
        }
        if (!Context.IsMainPlayer)
        {
            monitor.Log("Only the host can run the Farmhands integration test.", LogLevel.Error);
            return;
        }
        // With no arguments the action is "status", and lowercasing makes "SETUP" and "setup" the
        // same action.
        string action = args.FirstOrDefault()?.ToLowerInvariant() ?? "status";
        try
        {
            switch (action)
            {
                case "setup":
                    // Needs exactly two arguments and a second one of "confirm" in any case, so
                    // "setup" alone or "setup confirm now" only prints the warning.
                    if (args.Length != 2 || !string.Equals(args[1], "confirm", StringComparison.OrdinalIgnoreCase))
                    {
                        monitor.Log("This command changes the date and farm. Use only on a disposable new save: farmhands_test setup confirm", LogLevel.Warn);
                        return;
                    }
                    // The console path always passes false, so only a coordinator call can
                    // authorize a progressed save.
                    BeginSetup(false);
                    break;
                case "restock":
                    Restock();
                    break;
                case "verify":
                    Verify();
                    break;
                case "status":
                    LogStatus();
                    break;
                case "aquarium":
                    WarpToAquarium();
                    break;
                default:
                    monitor.Log("Usage: farmhands_test setup confirm | restock | verify | status | aquarium", LogLevel.Warn);
                    break;
            }
        }
        catch (Exception ex)
        {
            // Errors from any action are logged with their stack trace and not rethrown, so a
            // failed action leaves the console usable.
            monitor.Log($"Farmhands test command failed.\n{ex}", LogLevel.Error);
        }
    }

    /// <summary>Reports whether the destructive Farmhands fixture may be created on this save.</summary>
    public IDictionary<string, string> ValidationPreflight(bool coordinatorAuthorizedProgressedSave = false)
    {
        // A clean start means exactly Spring 1 of Year 1; any later date counts as progressed.
        bool cleanStart = Game1.year == 1
            && string.Equals(Game1.currentSeason, "spring", StringComparison.OrdinalIgnoreCase)
            && Game1.dayOfMonth == 1;
        Farm homestead = GetHostHomestead();
        // The decision is left to the admission rules, which get the world and host state, whether
        // a Homestead exists, whether it already has a worker house, the clean-start flag and the
        // coordinator authorization.
        bool canPrepare = FarmhandsValidationAdmission.CanPrepare(
            Context.IsWorldReady,
            Context.IsMainPlayer,
            homestead is not null,
            homestead is not null && homestead.buildings.Any(FarmhandData.IsWorkerHouse),
            cleanStart,
            coordinatorAuthorizedProgressedSave);
        // The READY text depends on the path taken: a progressed save admitted by the coordinator
        // gets its own wording, and any other READY is the clean-start case.
        return ValidationResult(canPrepare ? "READY" : "FAILED",
            canPrepare
                ? (coordinatorAuthorizedProgressedSave && !cleanStart
                    ? "Farmhands destructive fixture can be created on this coordinator-authorized progressed disposable save."
                    : "Farmhands destructive fixture can be created on the host's Homestead on this clean Spring 1, Year 1 save.")
                : "Farmhands requires a host save with an assigned Homestead and no existing Farmhand Lodge; progressed saves require tf_test all confirm-destructive.");
    }

    /// <summary>Starts creating the Farmhands Homestead fixture.</summary>
    public IDictionary<string, string> ValidationSetup(bool coordinatorAuthorizedProgressedSave = false)
    {
        // Returns RUNNING once BeginSetup returns; later setup problems appear through
        // setupFailure in ValidationUpdate.
        BeginSetup(coordinatorAuthorizedProgressedSave);
        return ValidationResult("RUNNING", "Farmhands Homestead fixture setup started.");
    }

    /// <summary>Reports the current phase of the Farmhands fixture.</summary>
    public IDictionary<string, string> ValidationUpdate()
    {
        // Checks run in a fixed order: a recorded failure first, then the post-warp wait, then the
        // phase stored on the farm.
        if (!string.IsNullOrWhiteSpace(setupFailure))
            return ValidationResult("FAILED", setupFailure);
        if (setupPendingAfterWarp)
            return ValidationResult("RUNNING", "Waiting for the post-bootstrap Homestead entry and its queued cutscenes to finish before the next suite.");
        // Uses the first Farm carrying ScenarioKey; if none has it, or it lacks a phase, the phase
        // is taken as "setup".
        string phase = Game1.locations.OfType<Farm>()
            .FirstOrDefault(candidate => candidate.modData.ContainsKey(ScenarioKey))
            ?.modData.GetValueOrDefault(PhaseKey) ?? "setup";
        return phase switch
        {
            "complete" => ValidationResult("READY", "Farmhands routes reached their expected final state."),
            "failed" => ValidationResult("FAILED", progressMessage),
            _ => ValidationResult("RUNNING", progressMessage)
        };
    }

    /// <summary>
    /// Builds the status text that explains why a phase is still running, from assertions chosen by
    /// phase and from role reports stored on the lodge.
    /// </summary>
    private string BuildProgressMessage(Farm farm, Building lodge, string phase)
    {
        // For example, phaseTicks of 750 reports elapsed=12s.
        int elapsedSeconds = phaseTicks / 60;
        // No crop assertions are checked while seeds are still awaited; only the Grower's reported
        // issue is shown.
        if (phase == "waiting-for-seeds")
        {
            string growerIssue = lodge.modData.GetValueOrDefault(FarmhandData.RoleIssueKey("Grower"))
                ?? "grower has not reported yet";
            return $"Farmhands phase: {phase}, elapsed={elapsedSeconds}s; grower={growerIssue}";
        }
        (int passed, List<string> failures) = phase == "midday-running"
            ? Evaluate(farm, lodge)
            : EvaluateMorning(farm, lodge);
        // For example, 7 passes and 2 failures gives assertions=7/9.
        int total = passed + failures.Count;
        // At most the first three failures are listed, which keeps the message short when many
        // assertions are still waiting.
        string status = failures.Count == 0
            ? "all current assertions pass; waiting for the next phase transition"
            : "waiting on: " + string.Join("; ", failures.Take(3));
        // Gardener state is always added, with fallback text when the lodge has no phase or report
        // entry yet.
        string gardenerPhase = lodge.modData.GetValueOrDefault(FarmhandData.RolePhaseKey("Gardener")) ?? "not-started";
        string gardenerReport = lodge.modData.GetValueOrDefault(FarmhandData.RoleReportKey("Gardener")) ?? "no report";
        return $"Farmhands phase: {phase}, elapsed={elapsedSeconds}s, assertions={passed}/{total}; {status}; gardener={gardenerPhase} ({gardenerReport})";
    }

    /// <summary>Evaluates every Farmhands assertion against the fixture.</summary>
    public IDictionary<string, string> ValidationVerify()
    {
        (Farm farm, Building lodge) = GetScenario();
        (int passed, List<string> failures) = Evaluate(farm, lodge);
        // Always runs the full midday Evaluate whatever phase is stored, so an early verify can
        // fail assertions that later phases would satisfy.
        return new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["State"] = failures.Count == 0 ? "PASSED" : "FAILED",
            ["AssertionsPassed"] = passed.ToString(),
            ["Failures"] = string.Join("; ", failures),
            ["Message"] = failures.Count == 0
                ? $"All {passed} Farmhands assertions passed."
                : string.Join("; ", failures)
        };
    }

    /// <summary>Reports whether the Fjord Relay harvest transfer can be validated.</summary>
    public IDictionary<string, string> RelayValidationPreflight()
    {
        // The coordinator API must be registered under this mod ID; without it none of the relay
        // calls below can run.
        bool available = Context.IsWorldReady
            && Context.IsMainPlayer
            && helper.ModRegistry.GetApi<IFjordAutomationValidationApi>("garnovex.FjordAutomation") is not null;
        return ValidationResult(available ? "READY" : "FAILED",
            available
                ? "Farmhands Fjord Relay harvest transfer can be validated after the gameplay suites finish."
                : "The harvest device test requires a host-loaded save and the Fjord Automation API.");
    }

    /// <summary>Prepares host-owned Fjord Relay devices, HARVEST stock, and a visible route across open FarmHouse flooring.</summary>
    public IDictionary<string, string> RelayValidationSetup()
    {
        (Farm farm, Building lodge) = GetScenario();
        // Relay validation runs after the ordinary default-path suite has loaded and supplied HARVEST.
        relayHarvest = buildings.GetRoleChest(lodge, "Harvest")
            ?? throw new InvalidOperationException("The Farmhands HARVEST chest is missing.");
        // The check compares the exact qualified ID, so any other chest type stops setup before it
        // changes anything.
        if (relayHarvest.QualifiedItemId != "(BC)BigStoneChest")
            throw new InvalidOperationException($"HARVEST is {relayHarvest.QualifiedItemId}, not a Big Stone Chest.");
        // The farmhouse is found by building type without regard to case, and its interior is
        // where the destination chest goes.
        var farmHouse = farm.buildings.FirstOrDefault(building =>
            string.Equals(building.buildingType.Value, "Farmhouse", StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException($"{farm.NameOrUniqueName} has no player farmhouse.");
        relayHouse = farmHouse.GetIndoors() as FarmHouse
            ?? throw new InvalidOperationException("The Homestead farmhouse has no FarmHouse interior.");
        // Keys are copied with ToArray before removal so the collection is not changed while it is
        // being enumerated; the same pattern follows for floors and farm objects.
        foreach (var tile in relayHouse.Objects.Pairs
            .Where(pair => pair.Value.modData.GetValueOrDefault(FixtureKey) == RelayFixtureValue)
            .Select(pair => pair.Key).ToArray())
            relayHouse.Objects.Remove(tile);
        foreach (var feature in relayHouse.terrainFeatures.Pairs
            .Where(pair => pair.Value.modData.GetValueOrDefault(FixtureKey) == RelayFixtureValue)
            .Select(pair => pair.Key).ToArray())
            relayHouse.terrainFeatures.Remove(feature);
        foreach (var tile in farm.Objects.Pairs
            .Where(pair => pair.Value.modData.GetValueOrDefault(FixtureKey) == RelayFixtureValue)
            .Select(pair => pair.Key).ToArray())
            farm.Objects.Remove(tile);
        (relaySenderTile, RelayDirection collectPort) = FindDeviceTileForTarget(farm, relayHarvest.TileLocation);
        (relayReceiverTile, Vector2 destinationTile, relayPathwayTiles, relayWorkbenchTile, RelayDirection injectPort) =
            FindOpenRelayFixtureTiles(relayHouse);
        // The destination is built with playerChest set to true and named after the test channel;
        // the relay's delivery is measured from its contents.
        relayDestination = new Chest(playerChest: true, destinationTile, "BigStoneChest")
        {
            Name = $"{RelayTestChannel} Relay Destination"
        };
        relayDestination.modData[FixtureKey] = RelayFixtureValue;
        // Input and output are both switched on for this chest through the relay contract's
        // modData flags.
        NetworkRelayContract.SetChestInputEnabled(relayDestination.modData, true);
        NetworkRelayContract.SetChestOutputEnabled(relayDestination.modData, true);
        relaySender = ItemRegistry.Create<SObject>("(BC)garnovex.FjordAutomation_Relay");
        relayReceiver = ItemRegistry.Create<SObject>("(BC)garnovex.FjordAutomation_Relay");
        // Tile locations are set on the relays before they are added to their locations, matching
        // the keys used below.
        relaySender.TileLocation = relaySenderTile;
        relayReceiver.TileLocation = relayReceiverTile;
        relaySender.modData[FixtureKey] = RelayFixtureValue;
        relayReceiver.modData[FixtureKey] = RelayFixtureValue;
        var fixtureWorkbench = new Workbench(relayWorkbenchTile);
        fixtureWorkbench.modData[FixtureKey] = RelayFixtureValue;
        // The Sending Relay goes on the farm next to HARVEST, while the receiver, destination
        // chest and Workbench go inside the farmhouse.
        farm.Objects.Add(relaySenderTile, relaySender);
        relayHouse.Objects.Add(relayReceiverTile, relayReceiver);
        relayHouse.Objects.Add(destinationTile, relayDestination);
        relayHouse.Objects.Add(relayWorkbenchTile, fixtureWorkbench);
        foreach (Vector2 pathwayTile in relayPathwayTiles)
        {
            Flooring pathway = new("garnovex.FjordAutomation_PathwayFloor");
            pathway.modData[FixtureKey] = RelayFixtureValue;
            relayHouse.terrainFeatures.Add(pathwayTile, pathway);
        }
        // HARVEST is emptied first so it holds exactly the expected stacks, which lets remaining
        // and delivered be counted exactly.
        relayHarvest.Items.Clear();
        foreach ((string itemId, int quantity) in RelayExpectedItems)
            AddItem(relayHarvest, itemId, quantity);
        IFjordAutomationValidationApi automation = RequireFjordAutomationApi();
        // Each relay is given the port chosen by the tile search and the host as owner; if either
        // configuration is rejected, setup throws with the fixture already placed.
        if (!automation.ConfigureRelayDevice(farm, relaySenderTile, 0, 1, (int)collectPort,
                Game1.player.UniqueMultiplayerID)
            || !automation.ConfigureRelayDevice(relayHouse, relayReceiverTile, 1, 1, (int)injectPort,
                Game1.player.UniqueMultiplayerID))
            throw new InvalidOperationException("Fjord Automation rejected the Sending/Receiving Relay fixture configuration.");
        // Both locations are reloaded because the sender and receiver sit in different locations.
        automation.QueueReload(farm);
        automation.QueueReload(relayHouse);
        // Resetting these gives a rerun a fresh 1200-call window and forces a network query on the
        // first update.
        relayUpdateTicks = 0;
        relayLocalNetworkConnected = false;
        return ValidationResult("RUNNING",
            $"Loaded HARVEST with {RelayExpectedItems.Length} distinct stacks; waiting for the {RelayTestChannel} Fjord Relays to fill the farmhouse Big Stone Chest connected to its Workbench by visible Fjord Pathway tiles.");
    }

    /// <summary>Observes the Sending Relay collecting HARVEST and the Receiving Relay injecting into the Workbench-connected Big Stone Chest.</summary>
    public IDictionary<string, string> RelayValidationUpdate()
    {
        // These fields are only filled by RelayValidationSetup, so calling update first fails at
        // once.
        if (relayHouse is null || relayDestination is null || relayHarvest is null)
            return ValidationResult("FAILED", "The Fjord Relay fixture was not initialized.");
        relayUpdateTicks++;
        IFjordAutomationValidationApi automation = RequireFjordAutomationApi();
        // The network is queried on every call until the chest is found, then only on every 60th
        // call; a later recheck can set the flag back to false.
        if (relayUpdateTicks % 60 == 0 || !relayLocalNetworkConnected)
            relayLocalNetworkConnected = automation.GetChestsInNetwork(relayHouse, relayWorkbenchTile)
                .Contains(relayDestination);
        // Counts of expected stacks found in the destination and still in HARVEST; success needs
        // all in the first and none in the second.
        int delivered = CountMatchingRelayStacks(relayDestination);
        int remaining = CountMatchingRelayStacks(relayHarvest);
        // Delivery alone is not enough: the destination must also be in the Workbench's chest
        // network.
        if (delivered == RelayExpectedItems.Length && remaining == 0 && relayLocalNetworkConnected)
        {
            // Leave the player in the farmhouse next to the destination chest, not
            // wherever they happened to be standing.
            WarpToRelayFixtureWhenSafe();
            return ValidationResult("READY", $"Relay devices delivered {delivered}/{RelayExpectedItems.Length} exact stacks; the Big Stone Chest is connected to the farmhouse Workbench network.");
        }
        // 1200 calls is reported as 20 seconds, since the message divides by 60.
        if (relayUpdateTicks >= 1200)
            return ValidationResult("FAILED", $"Relay devices timed out after {relayUpdateTicks / 60}s: delivered={delivered}/{RelayExpectedItems.Length}, remaining={remaining}, localNetworkConnected={relayLocalNetworkConnected}.");
        return ValidationResult("RUNNING", $"Relay devices: delivered={delivered}/{RelayExpectedItems.Length}, remaining={remaining}, localNetworkConnected={relayLocalNetworkConnected}, elapsed={relayUpdateTicks / 60}s.");
    }
}
