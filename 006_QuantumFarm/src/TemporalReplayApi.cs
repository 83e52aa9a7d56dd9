/*
 * Provides a validation and homestead-transfer surface for a Stardew Valley farm extension. Suite
 * lifecycle calls are routed by suite ID to sibling modules through the module host, to an
 * injected validation scenario, or to the local "progression" handling. Progression setup raises
 * the local player's stats and world flags and records sub-results in a shared state object, which
 * the later status check reads back and combines into one verdict. A homestead is exported as one
 * JSON object holding three serialized locations (farm, cave, house) plus a SHA-256 digest. A
 * replacement payload is fully checked before the live locations are swapped in a fixed order,
 * with a reverse-order rollback if any step throws.
 */
using Netcode;
using Microsoft.Xna.Framework;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.Locations;
using StardewValley.Menus;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml;

namespace QuantumFarm;

public sealed class TemporalReplayApi
{
    /// <summary>
    /// Written into every export and required to match exactly in ValidatePayload, so a payload
    /// carrying any other schema number is rejected.
    /// </summary>
    private const int PayloadSchema = 1;
    private readonly IHomesteadReplayManager homesteads;
    private readonly IHostSoloModeApiSource? hostSoloMode;
    /// <summary>
    /// Receives labels from Check during replacement and rollback; when null, Check does nothing.
    /// </summary>
    private readonly System.Action<string?>? checkpoint;
    /// <summary>
    /// These collaborators start null and are filled by the setters below; the wrappers that need
    /// one throw InvalidOperationException until it is set.
    /// </summary>
    private IQuantumFarmValidationScenario? validationScenario;
    private QuantumModuleHost? moduleHost;
    private LuckProgressionManager? luckProgression;
    private PairedStableManager? pairedStables;
    private MultiplayerOverlay? multiplayerOverlay;
    /// <summary>
    /// Setup writes this mail ID into the player's mail lists, and ProgressionStatus later checks
    /// for it there.
    /// </summary>
    private const string ProgressionMail = "FarmMoverMail";
    /// <summary>
    /// Compared against the text before the first slash of event data keys, and also added to the
    /// player's seen events.
    /// </summary>
    private const string ProgressionEvent = "900553";
    /// <summary>
    /// The owner keys hold the player ID as a decimal string and are compared with
    /// playerId.ToString(); IndexKey holds the integer used to build the cave name.
    /// </summary>
    private const string OwnerKey = "dortatro.QuantumFarm/OwnerId";
    private const string IndexKey = "dortatro.QuantumFarm/HomesteadIndex";
    private const string CaveOwnerKey = "dortatro.QuantumFarm/CaveOwnerId";
    private const string HomeProxyOwnerKey = "dortatro.QuantumFarm/HomeProxyOwnerId";

    /// <summary>
    /// JSON transfer object; every property except Digest feeds ComputeDigest, so any edit to a
    /// name or XML field changes the expected digest.
    /// </summary>
    private sealed class HomesteadExport
    {
        public int SchemaVersion { get; set; }
        public long OwnerPlayerId { get; set; }
        public string HomesteadName { get; set; } = string.Empty;
        public string CaveName { get; set; } = string.Empty;
        public string HomeName { get; set; } = string.Empty;
        public string HomesteadXml { get; set; } = string.Empty;
        public string CaveXml { get; set; } = string.Empty;
        public string HomeXml { get; set; } = string.Empty;
        public string Digest { get; set; } = string.Empty;
    }

    /// <summary>
    /// Locations deserialized from a payload that passed every check; they are not in
    /// Game1.locations until ReplaceOwnedHomestead swaps them in.
    /// </summary>
    private sealed record ValidatedExport(
        Farm Homestead,
        GameLocation Cave,
        FarmHouse Home,
        string Digest);

    /// <summary>
    /// Resets the shared progression state that ProgressionSetup fills and ProgressionStatus reads
    /// back.
    /// </summary>
    internal void ResetValidationState() => progression.Reset();

    /// <summary>
    /// One instance per API object, shared across the progression Preflight, Setup and Verify
    /// calls.
    /// </summary>
    private readonly ProgressionValidationState progression = new();

    /// <summary>
    /// Without a checkpoint callback, the Check calls during replacement have no effect.
    /// </summary>
    internal TemporalReplayApi(IHomesteadReplayManager homesteads, System.Action<string?>? checkpoint = null)
    {
        this.homesteads = homesteads;
        this.checkpoint = checkpoint;
    }

    /// <summary>
    /// Chains to the first constructor without a checkpoint, so instances built this way never call
    /// back during replacement.
    /// </summary>
    internal TemporalReplayApi(IHomesteadReplayManager homesteads, IHostSoloModeApiSource hostSoloMode)
        : this(homesteads)
    {
        this.hostSoloMode = hostSoloMode;
    }

    /// <summary>
    /// With no solo-mode source, solo mode reports inactive.
    /// </summary>
    public bool IsHostSoloModeActive()
        => hostSoloMode?.IsActive ?? false;

    /// <summary>
    /// With no solo-mode source, every location key is automated.
    /// </summary>
    public bool ShouldAutomateLocation(string locationKey)
        => hostSoloMode?.ShouldProgressLocationKey(locationKey) ?? true;

    internal void SetValidationScenario(IQuantumFarmValidationScenario scenario)
        => validationScenario = scenario;

    /// <summary>
    /// The setters may run in any order after construction. SetModuleHost also accepts null, which
    /// makes every later module-host call throw again.
    /// </summary>
    internal void SetModuleHost(QuantumModuleHost? host) => moduleHost = host;
    internal void SetLuckProgression(LuckProgressionManager manager) => luckProgression = manager;
    internal void SetPairedStableManager(PairedStableManager manager) => pairedStables = manager;
    internal void SetMultiplayerOverlay(MultiplayerOverlay overlay) => multiplayerOverlay = overlay;
    /// <summary>
    /// Throws until SetMultiplayerOverlay has run; otherwise it returns the overlay's description
    /// unchanged.
    /// </summary>
    public IDictionary<string, string> DescribeMorningWakePolicy()
        => (multiplayerOverlay ?? throw new InvalidOperationException("Multiplayer overlay isn't initialized."))
            .DescribeMorningWakePolicy();
    /// <summary>
    /// Each paired-stable wrapper throws until SetPairedStableManager has run, then forwards its
    /// arguments and returns the manager's result.
    /// </summary>
    public bool RoutePairedStableHorseForValidation(long playerId, string locationName)
        => (pairedStables ?? throw new InvalidOperationException("Paired stable routing isn't initialized."))
            .RouteHorse(playerId, locationName);
    public bool ConfigurePairedStablesForValidation(
        StardewValley.Buildings.Stable first,
        StardewValley.Buildings.Stable second,
        long playerId)
        => (pairedStables ?? throw new InvalidOperationException("Paired stable routing isn't initialized."))
            .ConfigurePairForValidation(first, second, playerId);
    public IList<StardewValley.Buildings.Stable> EnsurePairedStableFixturesForValidation(long playerId)
        => (pairedStables ?? throw new InvalidOperationException("Paired stable routing isn't initialized."))
            .EnsureFixturesForValidation(playerId);
    public bool ValidatePairedStableFixturePlacement(long playerId)
        => (pairedStables ?? throw new InvalidOperationException("Paired stable routing isn't initialized."))
            .ValidateFixturePlacement(playerId);

    /// <summary>
    /// Only the concrete HomesteadManager supports this; any other IHomesteadReplayManager gets
    /// false without any call being made.
    /// </summary>
    public bool PrepareOwnedCaveForMultiplayerValidation(long ownerId)
        => homesteads is HomesteadManager manager
           && manager.PrepareOwnedCaveForMultiplayerValidation(ownerId);

    public IReadOnlyList<string> GetTestSuiteIds() => ["world", "quantumfarm", "farmhands", "construction", "progression", "farmhands.automation", "travel"];

    /// <summary>
    /// Dependency lists may name suites not returned by GetTestSuiteIds, such as "automation" and
    /// "storage"; IDs with no entry, including "world", get an empty array.
    /// </summary>
    public IReadOnlyList<string> GetTestDependencies(string suiteId) => suiteId switch
    {
        "quantumfarm" => ["world"],
        "farmhands" or "progression" => ["quantumfarm"],
        "farmhands.automation" => ["farmhands", "automation", "storage"],
        "construction" => ["farmhands"],
        "travel" => ["world"],
        _ => Array.Empty<string>()
    };

    /// <summary>
    /// Preflight, Setup, Update and Verify share one routing table. The two farmhand IDs,
    /// "construction" and "travel" go to module-host calls, "progression" is handled here, and
    /// every other ID goes to the validation scenario.
    /// </summary>
    public IDictionary<string, string> Preflight(string suiteId) => suiteId switch
    {
        "farmhands" or "farmhands.automation" => InvokeFarmhands("Preflight", suiteId),
        "construction" => InvokeFarmMover("Preflight", suiteId),
        "progression" => ProgressionPreflight(),
        "travel" => InvokeTravel("Preflight", suiteId),
        _ => RequireValidation().ValidationPreflight(suiteId),
    };

    /// <summary>
    /// For "progression" this changes the local player and world state directly, not just a test
    /// record.
    /// </summary>
    public IDictionary<string, string> Setup(string suiteId) => suiteId switch
    {
        "farmhands" or "farmhands.automation" => InvokeFarmhands("Setup", suiteId),
        "construction" => InvokeFarmMover("Setup", suiteId),
        "progression" => ProgressionSetup(),
        "travel" => InvokeTravel("Setup", suiteId),
        _ => RequireValidation().ValidationSetup(suiteId),
    };

    /// <summary>
    /// Progression needs no per-tick work because ProgressionSetup applies everything in one call,
    /// so Update reports COMPLETE at once.
    /// </summary>
    public IDictionary<string, string> Update(string suiteId) => suiteId switch
    {
        "farmhands" or "farmhands.automation" => InvokeFarmhands("Update", suiteId),
        "construction" => InvokeFarmMover("Update", suiteId),
        "progression" => new Dictionary<string, string>
        {
            ["State"] = "COMPLETE",
        },
        "travel" => InvokeTravel("Update", suiteId),
        _ => RequireValidation().ValidationUpdate(suiteId),
    };

    /// <summary>
    /// For "progression", passing false makes a successful verdict read "PASSED" rather than
    /// "READY".
    /// </summary>
    public IDictionary<string, string> Verify(string suiteId) => suiteId switch
    {
        "farmhands" or "farmhands.automation" => InvokeFarmhands("Verify", suiteId),
        "construction" => InvokeFarmMover("Verify", suiteId),
        "progression" => ProgressionStatus(false),
        "travel" => InvokeTravel("Verify", suiteId),
        _ => RequireValidation().ValidationVerify(suiteId),
    };

    /// <summary>
    /// Progression has no cleanup step, so that ID does nothing here; any ID not listed goes to the
    /// validation scenario.
    /// </summary>
    public void Cleanup(string suiteId)
    {
        if (suiteId is "farmhands" or "farmhands.automation")
        {
            RequireModuleHost().InvokeValidationCleanup("dtorgo.HomesteadFarmhands", suiteId);
        }
        else if (suiteId == "construction")
        {
            RequireModuleHost().InvokeValidationCleanup("org.draronex.farmmoever", suiteId);
        }
        else if (suiteId == "travel")
        {
            RequireModuleHost().InvokeValidationCleanup("dortatro.QuantumFarm.Travel", suiteId);
        }
        else if (suiteId != "progression")
        {
            RequireValidation().ValidationCleanup(suiteId);
        }
    }

    /// <summary>
    /// A null result from the module host is turned into an InvalidOperationException that names
    /// the method, so callers never receive null.
    /// </summary>
    private IDictionary<string, string> InvokeFarmhands(string method, string suiteId)
        => RequireModuleHost().InvokeValidation("dtorgo.HomesteadFarmhands", method, suiteId)
           ?? throw new InvalidOperationException($"Farmhands validation method {method} isn't available.");

    private IDictionary<string, string> InvokeFarmMover(string method, string suiteId)
        => RequireModuleHost().InvokeValidation("org.draronex.farmmoever", method, suiteId)
           ?? throw new InvalidOperationException($"FarmMover validation method {method} isn't available.");

    private IDictionary<string, string> InvokeTravel(string method, string suiteId)
        => RequireModuleHost().InvokeValidation("dortatro.QuantumFarm.Travel", method, suiteId)
           ?? throw new InvalidOperationException($"Owned travel validation method {method} isn't available.");

    /// <summary>
    /// Shared guard for every module-host call in this class.
    /// </summary>
    private QuantumModuleHost RequireModuleHost()
        => moduleHost ?? throw new InvalidOperationException("QuantumFarm modules aren't initialized.");

    /// <summary>
    /// Hands the module host's aggregate status to the progression state's own preflight check.
    /// </summary>
    private IDictionary<string, string> ProgressionPreflight()
    {
        return progression.Preflight(RequireModuleHost().GetValidationStatus());
    }

    /// <summary>
    /// Every stat change uses Math.Max, so values already above the floors are kept. For example, a
    /// player with 2,000,000 gold keeps it, and one with 300 gold is raised to 1,000,000.
    /// </summary>
    private IDictionary<string, string> ProgressionSetup()
    {
        var player = Game1.player;
        // Records the player and game ID; ProgressionStatus later compares them through IsCurrent,
        // and every sub-result check depends on that.
        progression.Begin(player, Game1.uniqueIDForThisGame);
        player.Money = Math.Max(player.Money, 1_000_000);
        player.totalMoneyEarned = Math.Max(player.totalMoneyEarned, 1_000_000u);
        // Indices 0 through 5 cover six experience slots, which matches the Take(6) checks in
        // ProgressionStatus.
        for (var skill = 0; skill <= 5; skill++)
            player.experiencePoints[skill] = Math.Max(player.experiencePoints[skill], 15000);
        // Only five skill levels are raised here, while the experience loop above covers six
        // slots.
        player.farmingLevel.Value = Math.Max(player.farmingLevel.Value, 10);
        player.fishingLevel.Value = Math.Max(player.fishingLevel.Value, 10);
        player.foragingLevel.Value = Math.Max(player.foragingLevel.Value, 10);
        player.miningLevel.Value = Math.Max(player.miningLevel.Value, 10);
        player.combatLevel.Value = Math.Max(player.combatLevel.Value, 10);
        // Must run before the luck status is read further down, because that status comes from the
        // configured player.
        RequireLuckProgression().ConfigureForValidation(player);

        player.AddMissedMailAndRecipes();
        // Any result that isn't an IDictionary<string,string>, including null, is replaced by a
        // FAILED map, so later TryGetValue lookups always have a dictionary to search.
        progression.ProfessionChoices =
            RequireModuleHost().InvokeLegacyApi(
                "cantorsdust.AllProfessions",
                "PrepareProfessionChoicesForValidation")
            as IDictionary<string, string>
            ?? new Dictionary<string, string>
            {
                ["State"] = "FAILED",
                ["Message"] = "Owned profession-choice setup API was unavailable.",
            };
        progression.Professions =
            RequireModuleHost().InvokeLegacyApi(
                "cantorsdust.AllProfessions",
                "ValidateProfessions")
            as IDictionary<string, string>
            ?? new Dictionary<string, string>
            {
                ["State"] = "FAILED",
                ["Message"] = "Owned profession validation API was unavailable.",
            };
        // Luck results are merged into Professions under a "Luck." prefix, and ProgressionStatus
        // reads "Luck.State" from there. This must follow the assignment above because that
        // assignment replaces the whole dictionary.
        foreach (var (key, value) in RequireLuckProgression().GetValidationStatus(player))
            progression.Professions[$"Luck.{key}"] = value;
        progression.LevelSync =
            RequireModuleHost().InvokeLegacyApi(
                "yourname.LevelUpTogether",
                "ValidateSkillSynchronization")
            as IDictionary<string, string>
            ?? new Dictionary<string, string>
            {
                ["State"] = "FAILED",
                ["Message"] = "Owned level synchronization validation API was unavailable.",
            };

        // Throws instead of skipping, so setup cannot report success without the relationship
        // step.
        var robin = Game1.getCharacterFromName("Robin", true, false)
            ?? throw new InvalidOperationException("Robin was unavailable for relationship progression validation.");
        // Tops friendship up to 2,500 by adding only the shortfall. At 1,800 the change is 700; at
        // 2,500 or more nothing is changed.
        var currentFriendship = player.getFriendshipLevelForNPC(robin.Name);
        if (currentFriendship < 2_500)
            player.changeFriendship(2_500 - currentFriendship, robin);
        // Read back after the change; ProgressionStatus requires this recorded value to be at
        // least 2,500.
        progression.NpcFriendship = player.getFriendshipLevelForNPC(robin.Name);

        // The mail is marked received, queued through the game, and also placed directly in
        // mailForTomorrow; ProgressionStatus checks both mailReceived and mailForTomorrow.
        player.mailReceived.Add(ProgressionMail);
        Game1.addMailForTomorrow(ProgressionMail);
        player.mailForTomorrow.Add(ProgressionMail);
        player.eventsSeen.Add(ProgressionEvent);
        // Only an empty museum tile is filled, so an existing piece stays. The status check then
        // requires exactly "96", which means a different existing piece fails it.
        if (!Game1.netWorldState.Value.MuseumPieces.ContainsKey(MuseumTile))
            Game1.netWorldState.Value.MuseumPieces[MuseumTile] = "96";
        progression.Configured = true;

        // READY depends only on the profession-choice preparation; the other sub-results are
        // judged later by Verify.
        return new Dictionary<string, string>
        {
            ["State"] = progression.ProfessionChoices.TryGetValue("State", out var state)
                        && state == "READY"
                ? "READY"
                : "FAILED",
            ["Message"] = "Configured max skills, all ten vanilla profession milestone confirmations "
                          + "plus both all-profession Luck milestone confirmations for the next "
                          + "overnight sequence, ten-heart Robin relationship, received and queued mail, a farm event flag, "
                          + "and a real museum donation.",
        };
    }

    /// <summary>
    /// Builds a verdict from a chain of gates and then adds diagnostic entries; readyState only
    /// chooses the success label.
    /// </summary>
    private IDictionary<string, string> ProgressionStatus(bool readyState)
    {
        var homesteadStatus = RequireModuleHost().GetValidationStatus();
        // Takes the first homestead whose home proxy is owned by the local player. If none
        // matches, homestead stays null and every homestead-based check below is false.
        var homestead = homesteads.GetAllHomesteads().FirstOrDefault(location =>
        {
            var owner = homesteads.GetHomeProxy(location)?.owner.Value;
            return owner == Game1.player.UniqueMultiplayerID;
        });
        // The event asset path is built from the homestead name, so each homestead is checked
        // against its own event data.
        var events = homestead == null
            ? null
            : Game1.content.Load<Dictionary<string, string>>($@"Data\Events\{homestead.Name}");
        // Event keys begin with the ID followed by slash-separated preconditions, so only the
        // first segment is compared.
        var cutsceneReady = events?.Keys.Any(key => key.Split('/')[0] == ProgressionEvent) == true;
        var farmhouseCutsceneAnchored =
            homestead is Farm anchoredHomestead
            && events is not null
            && IsProgressionEventAnchored(anchoredHomestead, events);
        var hiddenSpawnCutsceneAnchored =
            homestead is Farm hiddenSpawnHomestead
            && HiddenSpawnCutsceneAnchorsAtFarmhouse(hiddenSpawnHomestead);
        // Requires event "63" to place the named NPC at the farmer's X and two tiles below the
        // farmer.
        var kentIntroductionAnchored =
            homestead is Farm introducedHomestead
            && events is not null
            && EventActorsAnchorAtFarmhouse(
                introducedHomestead,
                events,
                "63",
                "Kent",
                2);
        var farmhouse =
            homestead is Farm anchorFarm
                ? MainFarmManager.FindPlayerFarmhouse(anchorFarm)
                : null;
        // The expected anchor is one tile below the front door; a door at (64,14) gives an
        // expected anchor of (64,15).
        var cutsceneAnchorMatches =
            homestead is Farm porchFarm
            && farmhouse is not null
            && MainFarmManager.FindVisibleCutsceneAnchor(porchFarm, farmhouse) == new Microsoft.Xna.Framework.Point(
                farmhouse.getPointForHumanDoor().X,
                farmhouse.getPointForHumanDoor().Y + 1);
        var runtimeFrontDoorMatches =
            homestead is Farm runtimeFarm
            && farmhouse is not null
            && MainFarmManager.ResolveEventFrontDoor(runtimeFarm)
                == farmhouse.getPointForHumanDoor();
        // Confirms that front-door resolution was actually recorded for this farmhouse at runtime,
        // not just that it computes correctly now.
        var runtimeFrontDoorObserved =
            homestead is Farm observedFarm
            && farmhouse is not null
            && MainFarmManager.WasEventFrontDoorResolvedFor(observedFarm, farmhouse);
        // Everything below that depends on setup, including each sub-result check, is false when
        // setup wasn't run for this player and game.
        var setupCurrent = progression.IsCurrent(
            Game1.player,
            Game1.uniqueIDForThisGame);
        // Each readiness value includes the one before it, so an earlier failure carries through
        // to progressionReady.
        var manualXpReady = setupCurrent
                            && Game1.player.Money >= 1_000_000
                            && Game1.player.experiencePoints.Take(6).All(value => value >= 15_000);
        var relationshipAndMailReady = manualXpReady
                                       && progression.NpcFriendship >= 2_500
                                       && Game1.player.getFriendshipLevelForNPC("Robin") >= 2_500
                                       && Game1.player.mailReceived.Contains(ProgressionMail)
                                       && Game1.player.mailForTomorrow.Contains(ProgressionMail)
                                       && Game1.player.eventsSeen.Contains(ProgressionEvent);
        var farmCutsceneReady = relationshipAndMailReady
                                && Game1.content
                                    .Load<Dictionary<string, string>>(@"Data\Events\Farm")
                                    .Keys.Any(key => key.Split('/')[0] == ProgressionEvent);
        var museumReady =
            Game1.netWorldState.Value.MuseumPieces.TryGetValue(MuseumTile, out var donation)
            && donation == "96";
        var progressionReady = farmCutsceneReady && cutsceneReady
                                                 && farmhouseCutsceneAnchored
                                                 && hiddenSpawnCutsceneAnchored
                                                 && kentIntroductionAnchored
                                                 && cutsceneAnchorMatches
                                                 && runtimeFrontDoorMatches
                                                 && runtimeFrontDoorObserved
                               && BaseProfessionChoicesReady(Game1.player)
                               && museumReady;
        // The module host's own status must read PASSED before the progression checks count.
        var homesteadOk = homesteadStatus.TryGetValue("State", out var homesteadState)
                         && homesteadState == "PASSED"
                         && progressionReady;
        // professionState stays null when the key is absent, and the ordinal comparison below then
        // yields false.
        progression.Professions.TryGetValue("State", out var professionState);
        var professionChoicesOk = setupCurrent
                                  && progression.ProfessionChoices.TryGetValue("State", out var choicesState)
                                  && choicesState == "READY";
        var professionsOk = setupCurrent
                            && string.Equals(professionState, "PASSED", StringComparison.Ordinal);
        var luckOk = setupCurrent
                     && progression.Professions.TryGetValue("Luck.State", out var luckState)
                     && luckState == "PASSED";
        var levelSyncOk = setupCurrent
                          && progression.LevelSync.TryGetValue("State", out var levelSyncState)
                          && levelSyncState == "PASSED";
        // The final verdict also needs all four sub-results from setup.
        homesteadOk &= professionChoicesOk && professionsOk && luckOk && levelSyncOk;

        // The result is the dictionary the module host returned, not a copy; its entries are kept,
        // and matching keys are overwritten.
        var result = homesteadStatus;
        // With readyState false and every check true, State is "PASSED"; any failed check gives
        // "FAILED".
        result["State"] = homesteadOk ? readyState ? "READY" : "PASSED" : "FAILED";
        result["SetupSessionCurrent"] = setupCurrent.ToString();
        result["ProfessionChoicesPrepared"] =
            progression.ProfessionChoices.TryGetValue("State", out var preparedState) ? preparedState : "NOT_RUN";
        result["AllProfessions"] = professionState ?? "NOT_RUN";
        result["OwnedLuck"] =
            progression.Professions.TryGetValue("Luck.State", out var ownedLuckState) ? ownedLuckState : "NOT_RUN";
        result["LevelSynchronization"] =
            progression.LevelSync.TryGetValue("State", out var syncState) ? syncState : "NOT_RUN";
        // Sub-results are copied with prefixes, so luck entries appear as keys such as
        // "AllProfessions.Luck.State".
        foreach (var (key, value) in progression.Professions)
            result[$"AllProfessions.{key}"] = value;
        foreach (var (key, value) in progression.ProfessionChoices)
            result[$"ProfessionChoices.{key}"] = value;
        foreach (var (key, value) in progression.LevelSync)
            result[$"LevelSynchronization.{key}"] = value;
        result["SkillsAtValidationXp"] = Game1.player.experiencePoints.Take(6).Count(value => value >= 15_000).ToString();
        // Counts pending level-up entries whose X, the skill index, lies in 0 through 5.
        result["PendingLevelUpScreens"] = Game1.player.newLevels.Count(level => level.X >= 0 && level.X <= 5).ToString();
        result["RobinFriendship"] = Game1.player.getFriendshipLevelForNPC("Robin").ToString();
        result["MailReceived"] = Game1.player.mailReceived.Contains(ProgressionMail).ToString();
        result["MailForTomorrow"] = Game1.player.mailForTomorrow.Contains(ProgressionMail).ToString();
        result["FarmEventSeen"] = Game1.player.eventsSeen.Contains(ProgressionEvent).ToString();
        result["FarmCutsceneDataLoaded"] = Game1.content
            .Load<Dictionary<string, string>>(@"Data\Events\Farm")
            .Keys.Any(key => key.Split('/')[0] == ProgressionEvent).ToString();
        result["HomesteadCutsceneDataLoaded"] = cutsceneReady.ToString();
        result["HomesteadCutsceneAnchoredAtFarmhouse"] = farmhouseCutsceneAnchored.ToString();
        result["HiddenSpawnCutsceneAnchoredAtFarmhouse"] = hiddenSpawnCutsceneAnchored.ToString();
        result["KentIntroductionAnchoredAtFarmhouse"] = kentIntroductionAnchored.ToString();
        result["CutsceneAnchorMatchesFarmhousePorch"] = cutsceneAnchorMatches.ToString();
        result["RuntimeEventFrontDoorMatchesFarmhouse"] = runtimeFrontDoorMatches.ToString();
        result["RuntimeEventFrontDoorObserved"] = runtimeFrontDoorObserved.ToString();
        // Reports "missing" when the tile has no piece.
        result["MuseumDonation"] = Game1.netWorldState.Value.MuseumPieces
            .GetValueOrDefault(MuseumTile, null) ?? "missing";
        return result;
    }

    /// <summary>
    /// True when either every skill 0 through 4 has pending level-up entries for both level 5 and
    /// level 10, or each of those skills already has a profession at both levels. A skill with only
    /// (2,5) queued and no chosen professions fails both tests.
    /// </summary>
    private static bool BaseProfessionChoicesReady(StardewValley.Farmer player)
    {
        var every = Enumerable.Range(0, 5).All(skill =>
            player.newLevels.Contains(new Point(skill, 5))
            && player.newLevels.Contains(new Point(skill, 10)));
        var distinctAuto = Enumerable.Range(0, 5).All(skill =>
            player.getProfessionForSkill(skill, 5) >= 0
            && player.getProfessionForSkill(skill, 10) >= 0);
        return every || distinctAuto;
    }

    private LuckProgressionManager RequireLuckProgression()
        => luckProgression
           ?? throw new InvalidOperationException("QuantumFarm luck progression isn't initialized.");

    /// <summary>
    /// Tile checked by both setup and status; both must use the same coordinates.
    /// </summary>
    private static readonly Microsoft.Xna.Framework.Vector2 MuseumTile = new(26f, 5f);

    /// <summary>
    /// False without a farmhouse; otherwise it needs an event key with the progression ID and a
    /// resolved front door equal to the farmhouse door point.
    /// </summary>
    private static bool IsProgressionEventAnchored(StardewValley.Farm homestead,
        IReadOnlyDictionary<string, string> events)
    {
        var farmhouse = MainFarmManager.FindPlayerFarmhouse(homestead);
        if (farmhouse is null)
            return false;
        return events.Keys.Any(key => key.Split('/')[0] == ProgressionEvent)
               && MainFarmManager.ResolveEventFrontDoor(homestead)
                   == farmhouse.getPointForHumanDoor();
    }

    /// <summary>
    /// The same front-door comparison as above, without requiring any event data.
    /// </summary>
    private static bool HiddenSpawnCutsceneAnchorsAtFarmhouse(StardewValley.Farm homestead)
    {
        var farmhouse = MainFarmManager.FindPlayerFarmhouse(homestead);
        return farmhouse is not null
               && MainFarmManager.ResolveEventFrontDoor(homestead)
                   == farmhouse.getPointForHumanDoor();
    }

    /// <summary>
    /// Checks whether any script for eventId places the NPC straight below the farmer by npcYOffset
    /// tiles while the front door resolves to the farmhouse door.
    /// </summary>
    private static bool EventActorsAnchorAtFarmhouse(
        StardewValley.Farm homestead,
        IReadOnlyDictionary<string, string> events,
        string eventId,
        string npcName,
        int npcYOffset)
    {
        var farmhouse = MainFarmManager.FindPlayerFarmhouse(homestead);
        if (farmhouse is null)
            return false;
        var frontDoor = farmhouse.getPointForHumanDoor();
        foreach (var eventScript in events
                     .Where(pair => pair.Key.Split('/')[0] == eventId)
                     .Select(pair => pair.Value))
        {
            // The third slash-separated field of an event script holds the actor placements.
            var parts = eventScript.Split('/');
            if (parts.Length < 3)
                continue;
            var tokens = parts[2].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            Microsoft.Xna.Framework.Point? farmer = null;
            Microsoft.Xna.Framework.Point? npc = null;
            // Reads tokens in groups of four: name, X, Y and a fourth value that isn't used. A
            // trailing partial group is ignored, and a later match for the same name overwrites an
            // earlier one.
            for (var index = 0; index + 3 < tokens.Length; index += 4)
            {
                // Groups whose coordinates don't parse as integers are skipped without ending the
                // scan.
                if (!int.TryParse(tokens[index + 1], out var x)
                    || !int.TryParse(tokens[index + 2], out var y))
                    continue;
                if (string.Equals(
                        tokens[index],
                        "farmer",
                        StringComparison.OrdinalIgnoreCase))
                    farmer = new Microsoft.Xna.Framework.Point(x, y);
                else if (string.Equals(
                             tokens[index],
                             npcName,
                             StringComparison.OrdinalIgnoreCase))
                    npc = new Microsoft.Xna.Framework.Point(x, y);
            }
            // For "farmer 64 15 2 Kent 64 17 0" with offset 2, the farmer is at (64,15) and the
            // NPC at (64,17), so this passes if the front door also matches.
            if (farmer is not null
                && npc is not null
                && npc.Value.X == farmer.Value.X
                && npc.Value.Y == farmer.Value.Y + npcYOffset
                && MainFarmManager.ResolveEventFrontDoor(homestead) == frontDoor)
            {
                return true;
            }
        }
        return false;
    }

    private IQuantumFarmValidationScenario RequireValidation()
        => validationScenario
           ?? throw new InvalidOperationException("QuantumFarm validation API isn't initialized.");

    /// <summary>
    /// Throws if ownership can't be proven. Each location is stored in round-tripped XML form, and
    /// the digest covers every field of the export.
    /// </summary>
    public string ExportOwnedHomestead(long playerId)
    {
        var subtree = ResolveOwnedSubtree(playerId);
        var export = new HomesteadExport
        {
            SchemaVersion = PayloadSchema,
            OwnerPlayerId = playerId,
            HomesteadName = subtree.Homestead.NameOrUniqueName,
            CaveName = subtree.Cave.NameOrUniqueName,
            HomeName = subtree.Home.NameOrUniqueName,
            HomesteadXml = SerializeStableLocation(subtree.Homestead),
            CaveXml = SerializeStableLocation(subtree.Cave),
            HomeXml = SerializeStableLocation(subtree.Home),
        };
        export.Digest = ComputeDigest(export);
        return JsonSerializer.Serialize(export);
    }

    /// <summary>
    /// Returns an empty string on success or the exception message otherwise. ValidatePayload only
    /// reads game state and deserializes new objects, so nothing live is changed.
    /// </summary>
    public string ValidateOwnedHomesteadPayload(long playerId, string payload)
    {
        try
        {
            ValidatePayload(playerId, payload, requireCanonicalNames: true);
            return string.Empty;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    public string ReplaceOwnedHomestead(long playerId, string payload)
    {
        // Validation runs first, so a bad payload throws before any live location is touched.
        var validated = ValidatePayload(playerId, payload, requireCanonicalNames: true);
        var original = ResolveOwnedSubtree(playerId);
        try
        {
            // Swaps run home, cave, then homestead, with a checkpoint on each side so a callback
            // can stop the sequence between any two swaps.
            Check("apply.before-home");
            ReplaceLocation(original.Home, validated.Home);
            Check("apply.after-home");
            Check("apply.before-cave");
            ReplaceLocation(original.Cave, validated.Cave);
            Check("apply.after-cave");
            Check("apply.before-homestead");
            ReplaceLocation(original.Homestead, validated.Homestead);
            Check("apply.after-homestead");
            // Buildings that still point at the old home object are pointed at the new one, and
            // the new home's parent name is set.
            RelinkInteriorReferences(original.Home, validated.Home);
            RelinkOwnedHomeProxyIfPresent(
                validated.Homestead,
                validated.Home,
                playerId);
            Check("apply.after-relink");
            // Flushes the name lookup so later lookups resolve to the new objects before the
            // manager rebuilds its homestead data.
            Game1.flushLocationLookup();
            homesteads.InitializeHomesteads();
            homesteads.EnsurePlayerInfrastructure();
            Check("apply.after-initialize");
        }
        catch (Exception ex)
        {
            try
            {
                // Rollback runs in reverse order and uses the IfPresent variant because the
                // exception may occur before some swaps. A replacement object that never entered
                // the list isn't found by IndexOf and is skipped.
                Check("rollback.before-homestead");
                ReplaceLocationIfPresent(validated.Homestead, original.Homestead);
                Check("rollback.before-cave");
                ReplaceLocationIfPresent(validated.Cave, original.Cave);
                Check("rollback.before-home");
                ReplaceLocationIfPresent(validated.Home, original.Home);
                RelinkInteriorReferences(validated.Home, original.Home);
                RelinkOwnedHomeProxyIfPresent(
                    original.Homestead,
                    original.Home,
                    playerId);
                Game1.flushLocationLookup();
                homesteads.InitializeHomesteads();
                homesteads.EnsurePlayerInfrastructure();
                Check("rollback.after-initialize");
            }
            catch (Exception rollback)
            {
                // If rollback also throws, both messages are combined and the apply exception is
                // kept as the inner exception.
                throw new InvalidOperationException(
                    "QuantumFarm homestead replacement failed and its in-memory rollback also failed. "
                    + $"Apply: {ex.Message}; rollback: {rollback.Message}",
                    ex);
            }
            // A bare throw rethrows the original apply exception with its stack trace once
            // rollback succeeds.
            throw;
        }

        // The digest is recomputed from a fresh export of the live state, so the returned value
        // reflects the locations now registered.
        var exported = JsonSerializer.Deserialize<HomesteadExport>(ExportOwnedHomestead(playerId))
            ?? throw new InvalidDataException("QuantumFarm couldn't verify the replaced homestead.");
        return exported.Digest;
    }

    private ValidatedExport ValidatePayload(long playerId, string payload, bool requireCanonicalNames)
    {
        // Rejects blank payloads and those longer than 268,435,456 characters (256 × 1,048,576)
        // before any parsing.
        if (string.IsNullOrWhiteSpace(payload) || payload.Length > 256 * 1_048_576)
            throw new InvalidDataException("QuantumFarm homestead payload is empty or too large.");
        var export = JsonSerializer.Deserialize<HomesteadExport>(payload)
            ?? throw new InvalidDataException("QuantumFarm homestead payload is unreadable.");
        if (export.SchemaVersion != PayloadSchema || export.OwnerPlayerId != playerId)
            throw new InvalidDataException("QuantumFarm homestead payload schema or owner doesn't match the target.");
        // IsDigest rejects anything that isn't 64 lowercase hex characters before the digest is
        // recomputed, so an uppercase digest fails.
        if (!IsDigest(export.Digest) || export.Digest != ComputeDigest(export))
            throw new InvalidDataException("QuantumFarm homestead payload digest mismatch.");

        var current = ResolveOwnedSubtree(playerId);
        // Exported names must match the locations this save currently resolves for the player, so
        // a payload cannot be applied to differently named locations.
        if (requireCanonicalNames
            && (!string.Equals(export.HomesteadName, current.Homestead.NameOrUniqueName, StringComparison.Ordinal)
                || !string.Equals(export.CaveName, current.Cave.NameOrUniqueName, StringComparison.Ordinal)
                || !string.Equals(export.HomeName, current.Home.NameOrUniqueName, StringComparison.Ordinal)))
        {
            throw new InvalidDataException(
                "QuantumFarm ownership maps to different locations in the canonical and catch-up saves.");
        }

        // Each XML part is deserialized separately; the cave may be any GameLocation, while the
        // homestead must be a Farm and the home a FarmHouse.
        var homesteadLocation = DeserializeLocation(export.HomesteadXml);
        var caveLocation = DeserializeLocation(export.CaveXml);
        var homeLocation = DeserializeLocation(export.HomeXml);
        if (homesteadLocation is not Farm homestead || homeLocation is not FarmHouse home)
            throw new InvalidDataException("QuantumFarm payload has the wrong homestead or home runtime type.");

        ValidateIdentity(homestead, export.HomesteadName, OwnerKey, playerId);
        ValidateIdentity(caveLocation, export.CaveName, CaveOwnerKey, playerId);
        if (!string.Equals(home.NameOrUniqueName, export.HomeName, StringComparison.Ordinal)
            || home.owner?.UniqueMultiplayerID != playerId)
        {
            throw new InvalidDataException("QuantumFarm payload home isn't owned by the target farmer.");
        }
        // Checks the proxy found for the deserialized homestead, not the live one.
        ValidateOwnedHomeProxy(homestead, home, playerId);

        return new ValidatedExport(homestead, caveLocation, home, export.Digest);
    }

    private static string SerializeLocation(GameLocation location)
    {
        using var writer = new StringWriter();
        SaveGame.locationSerializer.Serialize(writer, location);
        return writer.ToString();
    }

    /// <summary>
    /// Serializes, then deserializes and serializes once more. Either way the returned text has
    /// been through one round trip, so the exported XML matches what deserialization produces.
    /// </summary>
    private static string SerializeStableLocation(GameLocation location)
    {
        var xml = SerializeLocation(location);
        for (var pass = 0; pass < 1; pass++)
        {
            var normalized = SerializeLocation(DeserializeLocation(xml));
            if (string.Equals(normalized, xml, StringComparison.Ordinal))
                return normalized;
            xml = normalized;
        }
        return xml;
    }

    /// <summary>
    /// Each location document is capped at 134,217,728 characters, which is half the overall
    /// payload limit.
    /// </summary>
    private static GameLocation DeserializeLocation(string xml)
    {
        using var reader = new StringReader(xml);
        // Use an explicit hardened XML reader.
        var readerSettings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = 134_217_728L,
        };
        using var xmlReader = XmlReader.Create(reader, readerSettings);
        return SaveGame.locationSerializer.Deserialize(xmlReader) as GameLocation
               ?? throw new InvalidDataException("QuantumFarm location payload didn't deserialize to a game location.");
    }

    /// <summary>
    /// Keeps the list index so location order is unchanged; throws when the original isn't
    /// registered.
    /// </summary>
    private static void ReplaceLocation(GameLocation original, GameLocation replacement)
    {
        var index = Game1.locations.IndexOf(original);
        if (index < 0)
            throw new InvalidOperationException($"Canonical location '{original.NameOrUniqueName}' isn't registered.");
        Game1.locations[index] = replacement;
    }

    /// <summary>
    /// Does nothing when the original isn't registered, which lets rollback skip swaps that never
    /// happened.
    /// </summary>
    private static void ReplaceLocationIfPresent(GameLocation original, GameLocation replacement)
    {
        var index = Game1.locations.IndexOf(original);
        if (index >= 0)
            Game1.locations[index] = replacement;
    }

    /// <summary>
    /// Only buildings on Farm locations are scanned, and matching uses reference identity, not
    /// name.
    /// </summary>
    private static void RelinkInteriorReferences(GameLocation original, GameLocation replacement)
    {
        foreach (var location in Game1.locations.OfType<Farm>())
        foreach (var building in location.buildings)
        {
            if (ReferenceEquals(building.GetIndoors(), original))
            {
                building.indoors.Value = replacement;
                replacement.parentLocationName.Value = location.NameOrUniqueName;
            }
        }
    }

    /// <summary>
    /// Payload-side form of the proxy checks in ResolveOwnedSubtree, throwing InvalidDataException.
    /// A proxy with no interior passes once its owner key matches.
    /// </summary>
    private void ValidateOwnedHomeProxy(
        Farm homestead,
        FarmHouse registeredHome,
        long playerId)
    {
        var proxy = homesteads.GetHomeProxy(homestead)
                    ?? throw new InvalidDataException("The homestead home proxy is missing.");
        if (!proxy.modData.TryGetValue(HomeProxyOwnerKey, out var owner)
            || owner != playerId.ToString())
        {
            throw new InvalidDataException(
                "The homestead home proxy owner doesn't match the target.");
        }

        var interior = proxy.GetIndoors();
        if (interior is not null
            && (interior is not FarmHouse proxiedHome
                || proxiedHome.owner?.UniqueMultiplayerID != playerId
                || !string.Equals(
                    proxiedHome.NameOrUniqueName,
                    registeredHome.NameOrUniqueName,
                    StringComparison.Ordinal)))
        {
            throw new InvalidDataException(
                "The homestead home proxy references an interior other than the target-owned home.");
        }
    }

    /// <summary>
    /// Validates first; the null-forgiving operator relies on that check, which throws when the
    /// proxy is absent. A proxy with no interior is left unchanged.
    /// </summary>
    private void RelinkOwnedHomeProxyIfPresent(
        Farm homestead,
        FarmHouse registeredHome,
        long playerId)
    {
        ValidateOwnedHomeProxy(homestead, registeredHome, playerId);
        var proxy = homesteads.GetHomeProxy(homestead)!;
        if (proxy.GetIndoors() is null)
            return;

        proxy.indoors.Value = registeredHome;
        registeredHome.parentLocationName.Value = homestead.NameOrUniqueName;
    }

    /// <summary>
    /// Joins the fields with newlines in a fixed order, leaving Digest out, then hashes the UTF-8
    /// bytes with SHA-256 and formats them as 64 lowercase hex characters.
    /// </summary>
    private static string ComputeDigest(HomesteadExport export)
    {
        var material = $"{export.SchemaVersion}\n{export.OwnerPlayerId}\n{export.HomesteadName}\n"
                       + $"{export.CaveName}\n{export.HomeName}\n{export.HomesteadXml}\n"
                       + $"{export.CaveXml}\n{export.HomeXml}";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material))).ToLowerInvariant();
    }

    /// <summary>
    /// Accepts only 64 characters from 0-9 and a-f, the exact form ComputeDigest produces.
    /// </summary>
    private static bool IsDigest(string? value)
        => value?.Length == 64 && value.All(character =>
            (character >= '0' && character <= '9') || (character >= 'a' && character <= 'f'));

    private void Check(string point)
    {
        // A checkpoint is allowed to simulate a fault; any partial replacement
        // must already be present when it throws.
        checkpoint?.Invoke(point);
    }

    /// <summary>
    /// Throws unless a player team and world state are loaded.
    /// </summary>
    public IDictionary<string, string> DescribeMultiplayerLuckState()
    {
        if (Game1.player?.team == null || Game1.netWorldState?.Value == null)
            throw new InvalidOperationException("Shared Luck diagnostics require a loaded player team and world.");
        var quest = Game1.questOfTheDay;
        // The "R" format with the invariant culture keeps the full luck value and uses a dot as
        // the decimal separator regardless of locale.
        return new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["DailyLuck"] = Game1.player.team.sharedDailyLuck.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
            ["DailyQuestType"] = quest?.GetType().FullName ?? "(none)",
            ["DailyQuestId"] = quest is null ? "(none)" : quest.id.Value ?? "",
        };
    }

    /// <summary>
    /// Throws until SetLuckProgression has run.
    /// </summary>
    public void ApplyLuckExperienceSync(int target)
        => RequireLuckProgression().ApplySynchronizedExperience(Game1.player, target);

    /// <summary>
    /// Resolving the subtree throws if ownership can't be proven, so returned names always belong
    /// to a validated set.
    /// </summary>
    public IDictionary<string, string> DescribeOwnedHomestead(long playerId)
    {
        var subtree = ResolveOwnedSubtree(playerId);
        return new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["adapterId"] = "dortatro.QuantumFarm",
            ["adapterVersion"] = "1",
            ["ownerPlayerId"] = playerId.ToString(),
            ["homesteadName"] = subtree.Homestead.NameOrUniqueName,
            ["caveName"] = subtree.Cave.NameOrUniqueName,
            ["homeName"] = subtree.Home.NameOrUniqueName,
        };
    }

    /// <summary>
    /// Proves in turn the farmer, exactly one owned Farm homestead, its indexed cave, the farmer's
    /// FarmHouse and the home proxy, and throws InvalidOperationException at the first check that
    /// fails.
    /// </summary>
    private OwnedSubtree ResolveOwnedSubtree(long playerId)
    {
        // SingleOrDefault throws when several farmers share the ID, and the null-coalesce throws
        // when none has it.
        var farmer = Game1.getAllFarmers().SingleOrDefault(candidate => candidate.UniqueMultiplayerID == playerId)
                     ?? throw new InvalidOperationException($"Farmer {playerId} isn't uniquely present in this save.");
        var candidates = homesteads.GetAllHomesteads()
            .Where(location => location.modData.TryGetValue(OwnerKey, out var value)
                               && value == playerId.ToString())
            .ToList();
        // Zero or several owned homesteads, or one that isn't a Farm, all fail.
        if (candidates.Count != 1 || candidates[0] is not Farm homestead)
            throw new InvalidOperationException($"Farmer {playerId} doesn't have exactly one proven QuantumFarm homestead.");
        if (!homestead.modData.TryGetValue(IndexKey, out var indexText)
            || !int.TryParse(indexText, out var index))
            throw new InvalidOperationException("The owned homestead has no valid QuantumFarm index.");
        // The cave name comes from the stored index: index 3 gives "HomesteadCave3".
        var cave = Game1.getLocationFromName($"HomesteadCave{index}")
                   ?? throw new InvalidOperationException("The owned homestead cave is missing.");
        ValidateIdentity(cave, $"HomesteadCave{index}", CaveOwnerKey, playerId);
        // Uses the farmer's stored home location name when it isn't blank, otherwise the utility
        // lookup; either result must be a FarmHouse.
        var home = (!string.IsNullOrWhiteSpace(farmer.homeLocation.Value)
           ? Game1.getLocationFromName(farmer.homeLocation.Value)
           : Utility.getHomeOfFarmer(farmer) as GameLocation) as FarmHouse
                   ?? throw new InvalidOperationException("The target-owned home interior is missing.");
        if (home.owner?.UniqueMultiplayerID != playerId)
            throw new InvalidOperationException("The target home interior ownership can't be proven.");

        var proxy = homesteads.GetHomeProxy(homestead)
                    ?? throw new InvalidOperationException("The target homestead home proxy is missing.");
        if (!proxy.modData.TryGetValue(HomeProxyOwnerKey, out var proxyOwner)
            || proxyOwner != playerId.ToString())
        {
            throw new InvalidOperationException("The homestead home proxy ownership can't be proven.");
        }
        // A proxy without an interior is accepted; one with an interior must point to a FarmHouse
        // with the same owner and name as the resolved home.
        var proxiedInterior = proxy.GetIndoors();
        if (proxiedInterior is not null
            && (proxiedInterior is not FarmHouse proxiedHome
                || proxiedHome.owner?.UniqueMultiplayerID != playerId
                || !string.Equals(
                    proxiedHome.NameOrUniqueName,
                    home.NameOrUniqueName,
                    StringComparison.Ordinal)))
        {
            throw new InvalidOperationException(
                "The homestead home proxy references an interior other than the target-owned home.");
        }
        return new OwnedSubtree(homestead, cave, home);
    }

    /// <summary>
    /// Requires an exact ordinal name match and an owner entry equal to the player ID's decimal
    /// text; a missing entry also throws.
    /// </summary>
    private static void ValidateIdentity(
        GameLocation location,
        string expectedName,
        string ownerKey,
        long playerId)
    {
        if (!string.Equals(location.NameOrUniqueName, expectedName, StringComparison.Ordinal)
            || !location.modData.TryGetValue(ownerKey, out var owner)
            || owner != playerId.ToString())
        {
            throw new InvalidDataException($"QuantumFarm location '{expectedName}' ownership can't be proven.");
        }
    }

    /// <summary>
    /// Live locations resolved for one player, used as the originals during replacement and as the
    /// source for export.
    /// </summary>
    private sealed record OwnedSubtree(Farm Homestead, GameLocation Cave, FarmHouse Home);
}
