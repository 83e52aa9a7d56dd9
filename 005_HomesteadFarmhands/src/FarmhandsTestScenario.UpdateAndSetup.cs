/*
 * Drives the Farmhands integration fixture on the host's Homestead. Setup installs it only once
 * per save and, unless a coordinator authorizes otherwise, only on Spring 1 of Year 1; if
 * Bootstrap throws, it rolls back the date, the greenhouse and the pantry mail. Update runs for
 * the host on every tick and records short-lived midday route observations on each one. Every 60
 * ticks it advances the phase stored in the farm's modData toward complete or failed, with five-
 * and ten-minute timeouts. The relay verifier checks chest contents, relay device state and
 * pathway flooring, and returns a string map whose State is PASSED or FAILED.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Microsoft.Xna.Framework;
using SObject = StardewValley.Object;
using StardewModdingAPI;
using SVLocation = StardewValley.GameLocation;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.GameData.FruitTrees;
using StardewValley.GameData.Locations;
using StardewValley.GameData.Objects;
using StardewValley.TerrainFeatures;
using StardewValley.Locations;
using StardewValley.Menus;
using StardewValley.Network;
using StardewValley.Objects;
using DalroVel.Automation;

namespace HomesteadFarmhands;

/// <summary>Builds and verifies an isolated, repeatable Homestead worker run.</summary>
internal sealed partial class FarmhandsTestScenario
{
    /// <summary>Compares the exact transferred stacks and the relay devices and network membership on the 1.1 farmhouse fixture.</summary>
    public IDictionary<string, string> RelayValidationVerify()
    {
        // Any missing fixture reference ends validation at once with a FAILED result, because
        // every later check dereferences all five.
        if (relayHouse == null || relayDestination == null || relayHarvest == null || relaySender == null || relayReceiver == null)
            return ValidationResult("FAILED", "The Fjord Relay fixture was not initialized.");

        // Each check below adds a readable reason instead of returning, so one report lists every
        // mismatch; an empty list means PASSED.
        var failures = new List<string>();
        // HARVEST must be the Big Stone Chest item and must offer the same capacity as the
        // farmhouse destination chest.
        if (relayHarvest.QualifiedItemId != "(BC)BigStoneChest") failures.Add("HARVEST is not a Big Stone Chest"); if (relayHarvest.GetActualCapacity() != relayDestination.GetActualCapacity()) failures.Add($"HARVEST capacity {relayHarvest.GetActualCapacity()} differs from Big Stone Chest capacity {relayDestination.GetActualCapacity()}");
        if (relayHarvest.Items.Any(item => item != null)) failures.Add("HARVEST is not empty after the relay transfer");
        // Both the number of stacks that match the fixture and the number of non-null slots must
        // equal the expected length, so a missing stack and an extra unexpected stack each fail.
        if (CountMatchingRelayStacks(relayDestination) != RelayExpectedItems.Length || relayDestination.Items.Count(item => item != null) != RelayExpectedItems.Length) failures.Add("the farmhouse receiving chest does not contain every exact fixture stack");
        if (relaySender.QualifiedItemId != "(BC)garnovex.FjordAutomation_Relay" ||
            relayReceiver.QualifiedItemId != "(BC)garnovex.FjordAutomation_Relay")
            failures.Add("the fixture does not contain two Fjord Relay items");
        // The sender is looked up in the scenario's first location and the receiver in the
        // farmhouse; a key missing from either map leaves its variable null, which then fails the
        // string comparisons below.
        var senderDevice = RequireFjordAutomationApi().GetRelayDevice(GetScenario().Item1, relaySenderTile);
        var receiverDevice = RequireFjordAutomationApi().GetRelayDevice(relayHouse, relayReceiverTile);
        senderDevice.TryGetValue("State", out var senderState);
        receiverDevice.TryGetValue("State", out var receiverState);
        senderDevice.TryGetValue("Channel", out var senderChannel);
        receiverDevice.TryGetValue("Channel", out var receiverChannel);
        senderDevice.TryGetValue("Role", out var senderRole);
        receiverDevice.TryGetValue("Role", out var receiverRole);
        if (senderState != "READY" || receiverState != "READY")
            failures.Add($"device status differs (Sending={senderState}, Receiving={receiverState})");
        // Channels and roles are compared as the enum member names' text, so both relays must
        // report Orange, one as Sender and one as Receiver.
        if (senderChannel != RelayChannel.Orange.ToString() || receiverChannel != RelayChannel.Orange.ToString())
            failures.Add("the Sending and Receiving Relay color channels differ");
        if (senderRole != RelayDeviceRole.Sender.ToString() || receiverRole != RelayDeviceRole.Receiver.ToString())
            failures.Add($"relay modes differ (Sending={senderRole}, Receiving={receiverRole})");
        if (!NetworkRelayContract.IsOutputEnabled(relayHarvest.modData))
            failures.Add("HARVEST output is disabled");
        if (!NetworkRelayContract.IsInputControlLocked(relayHarvest.modData))
        {
            failures.Add("HARVEST exposes an input control even though farmhands alone may add items");
        }
        // The destination chest must allow both directions, while HARVEST needs output enabled and
        // input locked.
        if (!NetworkRelayContract.IsInputEnabled(relayDestination.modData) || !NetworkRelayContract.IsOutputEnabled(relayDestination.modData))
            failures.Add("the farmhouse Big Stone Chest is not configured for both input and output");
        if (!relayLocalNetworkConnected) failures.Add("the farmhouse receiving chest is not in the Fjord Pathway/Workbench automation network");
        // Exactly two pathway tiles are expected, and each must hold Flooring with the pathway
        // floor ID; a tile with no terrain feature yields null, which fails the is-not pattern.
        if (relayPathwayTiles.Length != 2 || relayPathwayTiles.Any(tile => relayHouse.terrainFeatures.GetValueOrDefault(tile, null!) is not Flooring floor || floor.whichFloor.Value != "garnovex.FjordAutomation_PathwayFloor")) failures.Add("the visible two-tile Fjord Pathway fixture is missing or uses the wrong floor ID");

        // The warp runs before the result is built, so the player is moved back however validation
        // turned out.
        WarpToRelayFixtureWhenSafe();
        // Keys compare ordinally; on failure Message repeats the joined failures, and on success
        // it gives the summary.
        return new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["State"] = failures.Count == 0 ? "PASSED" : "FAILED",
            ["HarvestCapacity"] = relayHarvest.GetActualCapacity().ToString(), ["ExpectedStacks"] = RelayExpectedItems.Length.ToString(),
            ["DeliveredStacks"] = CountMatchingRelayStacks(relayDestination).ToString(), ["LocalAutomateNetwork"] = relayLocalNetworkConnected.ToString(),
            ["FixtureLocation"] = $"{relayHouse.NameOrUniqueName}@{relayDestination.TileLocation.X},{relayDestination.TileLocation.Y}",
            ["Failures"] = string.Join("; ", failures),
            ["Message"] = failures.Count == 0 ? $"HARVEST matched Big Stone Chest capacity and the {RelayChannel.Orange} Fjord Relays moved all {RelayExpectedItems.Length} stacks into the visible Fjord Pathway/Workbench network." : string.Join("; ", failures)
        };
    }

    /// <summary>Restores the transient player position after validation or panel teardown.</summary>
    public void RelayValidationCleanup() => WarpToRelayFixtureWhenSafe();

    /// <summary>Resets speed and any sampled transient field left by validation cleanup.</summary>
    public void ValidationCleanup()
    {
        // The speed multiplier goes back to 1 so that later ticks run unscaled.
        runtime.SetSpeed(1);
        setupPendingAfterWarp = false;
        setupFailure = null;
        // Setting it to null marks the texture check as not yet sampled.
        farmMoverTextureValid = null;
    }

    /// <summary>Forces sunny weather in every location context so the fixtures behave the same on each run.</summary>
    private static void SetDeterministicSunnyWeather(Farm farm)
    {
        // The weather entry of every location context is overwritten, so each reports sun with
        // every precipitation and special-weather flag cleared.
        foreach (var locationId in Game1.locationContextData.Keys)
        {
            var contextWeather = Game1.netWorldState.Value.GetWeatherForLocation(locationId);
            contextWeather.Weather = "Sun";
            contextWeather.IsRaining = false;
            contextWeather.IsSnowing = false;
            contextWeather.IsLightning = false;
            contextWeather.IsDebrisWeather = false;
            contextWeather.IsGreenRain = false;
        }
        var farmWeather = Game1.netWorldState.Value.GetWeatherForLocation(farm.GetLocationContextId());
        farmWeather.Weather = "Sun";
        farmWeather.IsRaining = false;
        farmWeather.IsSnowing = false;
        farmWeather.IsLightning = false;
        farmWeather.IsDebrisWeather = false;
        farmWeather.IsGreenRain = false;
        // The static Game1 weather flags are separate from the per-context entries, so they are
        // cleared here too, along with any lightning flash and screen glow, before the weather
        // icon is refreshed.
        Game1.isRaining = Game1.isSnowing = Game1.isLightning = Game1.isDebrisWeather = Game1.isGreenRain = false;
        Game1.flashAlpha = 0;
        Game1.screenGlow = Game1.screenGlowHold = false;
        Game1.updateWeatherIcon();
    }

    /// <summary>Remove only the obsolete main-farm fixture and leave future tests on the host's Homestead.</summary>
    public void RepairLegacyCaveFixture()
    {
        // Only the host in a loaded world edits the farm, so other players and the title screen
        // skip this.
        if (!Context.IsWorldReady || !Context.IsMainPlayer)
            return;

        var farm = Game1.getFarm();
        // The farm marker holds a run number; a missing or non-numeric marker, or a run of 5 or
        // later, means there is nothing to remove.
        if (!farm.modData.TryGetValue(ScenarioKey, out var marker) ||
            !int.TryParse(marker, out var runNumber) ||
            runNumber >= 5)
            return;

        // Warps to HomesteadCave1 are removed only for runs before 4. For example, a marker of "3"
        // removes them, while "4" reports zero removed but still runs the cleanup below.
        var removedWarps = runNumber < 4 ? farm.warps.RemoveWhere(warp => string.Equals(warp.TargetName, "HomesteadCave1", StringComparison.Ordinal)) : 0;
        CleanupPartialBootstrap(farm);
        farm.modData.Remove("dortatro.QuantumFarm/IsHomestead");
        farm.modData.Remove("dortatro.QuantumFarm/OwnerId");
        farm.modData.Remove(LegacyHomesteadIndexKey);

        if (Game1.getLocationFromName("HomesteadCave1") is { } caveOne)
        {
            // Matching tiles are copied to an array first, because removing entries from Objects
            // while enumerating its pairs would invalidate the enumeration.
            foreach (var tile in caveOne.Objects.Pairs
                         .Where(pair => pair.Value.modData.GetValueOrDefault(FixtureKey) is "cave-forage" or "cave-mushroom-box")
                         .Select(pair => pair.Key)
                         .ToArray())
            {
                caveOne.Objects.Remove(tile);
            }
        }

        monitor.Log($"Removed the obsolete Farmhands main-farm fixture, including {removedWarps} test warp(s) to HomesteadCave1. Future Farmhands fixtures run on the host's Homestead.", LogLevel.Info);
    }

    /// <summary>
    /// Minimal two-key result used for early failures, with the same ordinal comparer as the full
    /// report.
    /// </summary>
    private static IDictionary<string, string> ValidationResult(string state, string message)
        => new Dictionary<string, string>(StringComparer.Ordinal) { ["State"] = state, ["Message"] = message };

    /// <summary>Coordinates the manual midday-to-completion suites.</summary>
    public void Update()
    {
        // Only the host in a loaded world advances the scenario.
        if (!Context.IsMainPlayer || !Context.IsWorldReady)
            return;

        // The first tick after arrival at the host Homestead clears the pending flag and skips the
        // rest of that tick.
        if (setupPendingAfterWarp && Game1.currentLocation == GetHostHomestead())
        {
            setupPendingAfterWarp = false;
            monitor.Log("Arrived at the bootstrapped Homestead farmhouse porch; any eligible farm cutscene now uses the completed fixture and progression state.", LogLevel.Info);
            return;
        }

        // The counter is incremented before the farm lookup, so ticks without a scenario farm
        // still count; onCadence is true on ticks 60, 120, 180 and so on.
        var onCadence = ++updateTicks % 60 == 0;

        // The scenario farm is whichever Farm carries the scenario marker; without that farm or a
        // worker lodge there is nothing to drive.
        var farm = Game1.locations.OfType<Farm>().FirstOrDefault(candidate => candidate.modData.ContainsKey(ScenarioKey));
        var lodge = farm?.buildings.FirstOrDefault(FarmhandData.IsWorkerHouse);
        if (farm == null || lodge == null)
            return;

        var phase = farm.modData.GetValueOrDefault(PhaseKey);
        // Terminal phases stop all further checks and timeouts.
        if (phase is "complete" or "failed")
            return;

        if (phase == "midday-running")
        {
            // Record the midday route and queue-split assertions on every
            // tick so short-lived worker phases are not missed.
            if (!farm.modData.ContainsKey(RancherRouteObservedKey) &&
                IntegrationVerificationLogic.ShouldRecordRancherRoute(
                    phase,
                    lodge.modData.GetValueOrDefault(FarmhandData.RolePhaseKey("Rancher")),
                    HasTaggedObject(farm, "midday-rancher")))
                farm.modData[RancherRouteObservedKey] = "true";
            if (!farm.modData.ContainsKey(CrabberRouteObservedKey) &&
                IntegrationVerificationLogic.ShouldRecordCrabberRoute(
                    phase,
                    lodge.modData.GetValueOrDefault(FarmhandData.RolePhaseKey("Crabber")),
                    HasTaggedReadyCrabPot()))
                farm.modData[CrabberRouteObservedKey] = "true";
            // The queue split counts when tagged crab pots have been harvested but still wait for
            // bait; each observation key is set at most once and is never cleared here.
            if (!farm.modData.ContainsKey(CrabberSplitObservedKey) &&
                IntegrationVerificationLogic.ShouldRecordCrabberQueueSplit(
                    phase,
                    TaggedCrabPotsAreHarvestedButAwaitingBait()))
                farm.modData[CrabberSplitObservedKey] = "true";
        }

        if (!onCadence)
            return;

        // phaseTicks grows by 60 per cadence step, so it tracks elapsed ticks; at 60 ticks per
        // second, 18000 is five minutes and 36000 is ten.
        phaseTicks += 60;

        // Show the most recent observable phase and its current failures. The
        // assertion states below are deliberately exact, but these summaries
        // keep a pending fixture diagnosable without opening a log.
        progressMessage = BuildProgressMessage(farm, lodge, phase ?? "unknown");

        // A Grower issue mentioning "seed" in any case counts as the expected pause and triggers a
        // restock; otherwise the phase fails once 18000 ticks pass.
        if (phase == "waiting-for-seeds")
        {
            var growerIssue = lodge.modData.GetValueOrDefault(FarmhandData.RoleIssueKey("Grower"));
            // Comparing with true treats a null issue as no match.
            if (growerIssue?.Contains("seed", StringComparison.OrdinalIgnoreCase) == true)
            {
                monitor.Log("[PASS] The greenhouse worker paused for missing seeds while outdoor empty soil remained excluded. Automatically restocking SUPPLIES to test same-day resume.", LogLevel.Info);
                Restock();
            }
            else if (phaseTicks >= 18000) // five minutes
            {
                farm.modData[PhaseKey] = "failed";
                monitor.Log("[FAIL] Timed out after five minutes waiting for the greenhouse missing-seed pause.", LogLevel.Error);
                LogStatus();
            }
            return;
        }

        // With no morning failures and every worker settled, the midday wave begins; with no
        // failures but busy workers, the wait is capped at ten minutes; with failures left, the
        // same cap applies to the whole morning.
        if (phase == "running" && EvaluateMorning(farm, lodge).Item2.Count == 0 &&
            AreValidationWorkersSettled(lodge, out var morningWorkersWaiting))
        {
            BeginMiddayWave(farm, lodge);
        }
        else if (phase == "running" && EvaluateMorning(farm, lodge).Item2.Count == 0)
        {
            if (phaseTicks >= 36000) // ten minutes
            {
                farm.modData[PhaseKey] = "failed";
                monitor.Log("[FAIL] Timed out after ten minutes waiting for the morning workers to settle.", LogLevel.Error);
                Verify();
            }
            else
            {
                // Settledness is checked again only to get the waiting list for the progress
                // message; the boolean is discarded.
                _ = AreValidationWorkersSettled(lodge, out var waitingWorkers);
                progressMessage = "All morning assertions pass; waiting for workers to settle before advancing the clock: " + waitingWorkers;
            }
            return;
        }
        else if (phase == "running" && phaseTicks >= 36000) // ten minutes
        {
            farm.modData[PhaseKey] = "failed";
            monitor.Log("[FAIL] Timed out after ten minutes waiting for the morning scenario to complete.", LogLevel.Error);
            Verify();
            return;
        }

        // Midday completes only when Evaluate reports no failures and every worker is back. While
        // assertions pass, this branch is taken, so the timeout branch below is reached only while
        // assertions still fail.
        if (phase == "midday-running" && Evaluate(farm, lodge).Item2.Count == 0)
        {
            if (AreValidationWorkersSettled(lodge, out var waitingWorkers))
            {
                farm.modData[PhaseKey] = "complete";
                monitor.Log("All morning and mid-day Farmhands fixtures reached their expected final state and every worker has returned; running the final report.", LogLevel.Info);
                Verify();
            }
            else
            {
                progressMessage = "All Farmhands assertions pass; waiting for workers to return before handing control to the next suite: " + waitingWorkers;
            }
        }
        else if (phase == "midday-running" && phaseTicks >= 36000) // ten minutes
        {
            farm.modData[PhaseKey] = "failed";
            monitor.Log("[FAIL] Timed out after ten minutes waiting for the hourly mid-day rescans to complete.", LogLevel.Error);
            Verify();
        }
    }

    /// <summary>
    /// The Grower counts as settled at the lodge or while waiting for supplies or an hourly
    /// recheck; the Rancher, Gardener and Crabber only at the lodge; any other role only with an
    /// empty phase. Each unsettled worker adds "Name (Role)=Phase" to the comma-joined text.
    /// </summary>
    private static bool AreValidationWorkersSettled(
        Building lodge,
        out string waiting)
    {
        var stillWorking = new List<string>();
        foreach (var role in FarmhandData.WorkerRoles)
        {
            var phase =
                lodge.modData.GetValueOrDefault(FarmhandData.RolePhaseKey(role));
            var settled = role switch
            {
                "Grower" =>
                    SupportWorkerVisibilityLogic.IsSettledAtLodge(phase) ||
                    phase is "WaitingForSupplies" or "WaitingForHourlyRecheck",
                "Rancher" or "Gardener" or "Crabber" =>
                    SupportWorkerVisibilityLogic.IsSettledAtLodge(phase),
                _ => string.IsNullOrEmpty(phase)
            };
            if (!settled)
                stillWorking.Add($"{FarmhandData.GetWorkerName(lodge, role)} ({role})={phase}");
        }

        waiting = string.Join(", ", stillWorking);
        return stillWorking.Count == 0;
    }

    /// <summary>
    /// Clears the previous setup failure before each new attempt.
    /// </summary>
    private void BeginSetup(bool coordinatorAuthorizedProgressedSave = false)
    {
        setupFailure = null;
        Setup(coordinatorAuthorizedProgressedSave);
    }

    private void Setup(bool coordinatorAuthorizedProgressedSave = false)
    {
        // Throws instead of logging when the host has no Homestead, so the caller sees the
        // failure.
        var farm = GetHostHomestead() ??
                   throw new InvalidOperationException("The host doesn't have an assigned Homestead for the Farmhands test.");
        // A scenario marker already present means setup ran before in this save, so it stops with
        // a warning.
        if (farm.modData.ContainsKey(ScenarioKey))
        {
            monitor.Log("The Farmhands test scenario is already installed in this save. Use restock, verify, or status.", LogLevel.Warn);
            return;
        }

        // Without coordinator authorization, any date other than Spring 1 of Year 1 is refused;
        // the season comparison ignores case.
        if (!coordinatorAuthorizedProgressedSave &&
            (Game1.year != 1 || !string.Equals(Game1.currentSeason, "spring", StringComparison.OrdinalIgnoreCase) || Game1.dayOfMonth != 1))
        {
            monitor.Log("Setup is restricted to Spring 1, Year 1 so an established save can't be changed accidentally.", LogLevel.Error);
            return;
        }
        // An existing worker house on the Homestead also stops setup.
        if (farm.buildings.Any(FarmhandData.IsWorkerHouse))
        {
            monitor.Log("This farm already has a Farmhand Lodge. Use a disposable brand-new save for the integration scenario.", LogLevel.Error);
            return;
        }

        // A failure after the direct Farm mutations restores the original
        // date/story/greenhouse values before rethrowing.
        var originalYear = Game1.year;
        var originalSeason = Game1.currentSeason;
        var originalDay = Game1.dayOfMonth;
        var originalTime = Game1.timeOfDay;
        var originalGreenhouse = farm.greenhouseUnlocked.Value;
        // Only whether the mail was present is recorded, so the rollback removes it only when it
        // was absent before.
        var hadPantryMail = Game1.player.mailReceived.Contains("ccPantry");
        try
        {
            Bootstrap(farm);
        }
        catch
        {
            // Partial fixtures are removed first; then the captured date, time and greenhouse
            // state are restored, and the original exception is rethrown unchanged.
            CleanupPartialBootstrap(farm);
            Game1.year = originalYear;
            Game1.currentSeason = originalSeason;
            Game1.dayOfMonth = originalDay;
            Game1.timeOfDay = originalTime;
            farm.greenhouseUnlocked.Value = originalGreenhouse;
            if (!hadPantryMail)
                Game1.player.mailReceived.Remove("ccPantry");
            throw;
        }
    }
}
