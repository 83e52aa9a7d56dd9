/*
 * Runs a host-only integration check for QuantumFarm, reachable both through the qf_test console
 * command and through the IQuantumFarmValidationScenario callbacks, which share the same fixture
 * and verification helpers. Setup adds offline farmhand records tagged with FixtureKey, then
 * reconciles homesteads, main-farm plots and the host's homestead entrance. Verification creates
 * one Validation tally and passes it through the Validate* checks, which read live game state or
 * call policy helpers with fixed inputs and record one pass or failure per Expect. Cleanup strips
 * the tagged records through ResetFixtureRoster and runs reconciliation again. Every check assumes
 * a loaded host save with the Quantum main farm active.
 */
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.Characters;
using StardewValley.GameData;
using StardewValley.GameData.Locations;
using StardewValley.Locations;
using StardewValley.Network;
using StardewValley.Objects;
using StardewValley.TerrainFeatures;
using System.Text.Json;
using System.Xml.Serialization;
using xTile;
using xTile.Layers;
using xTile.ObjectModel;
using xTile.Tiles;

namespace QuantumFarm;

/// <summary>
/// Serves both the console command and the validation-scenario interface for the same fixtures. All
/// fixture state lives in the game world and the injected managers; the only fields are readonly
/// collaborators.
/// </summary>
internal sealed class QuantumFarmTestScenario : IQuantumFarmValidationScenario
{
    /// <summary>
    /// modData key written on each fixture farmer, holding its plot index as text. IsFixture tests
    /// only whether the key is present, so any farmer carrying it is treated as a disposable
    /// fixture by ResetFixtureRoster and cleanup.
    /// </summary>
    private const string FixtureKey = "dortatro.QuantumFarm/TestFarmer";

    // Outside SMAPI's local optimistic range of 1 through 2^53 - 1.
    private const long FixtureIdBase = -7444000000000000000;

    /// <summary>
    /// Collaborators injected once by the constructor. Fixture setup and cleanup change the world
    /// through these managers and through direct writes to Game1's world state.
    /// </summary>
    private readonly IMonitor monitor;
    private readonly HomesteadManager homesteads;
    private readonly MainFarmManager mainFarm;
    private readonly HomeTravelManager homeTravel;

    internal QuantumFarmTestScenario(
        IMonitor monitor,
        HomesteadManager homesteads,
        MainFarmManager mainFarm,
        HomeTravelManager homeTravel)
    {
        this.monitor = monitor;
        this.homesteads = homesteads;
        this.mainFarm = mainFarm;
        this.homeTravel = homeTravel;
    }

    /// <summary>
    /// Handles the qf_test console command. The host-world check runs before any parsing, so every
    /// action, status included, is refused unless the host has the Quantum main farm loaded. Any
    /// exception from the chosen action is caught and logged as an error instead of escaping to the
    /// console. A setup that throws partway can leave some fixtures registered; running setup again
    /// removes them first through AddPlayers.
    /// </summary>
    internal void OnCommand(string command, string[] args)
    {
        if (!this.RequireHostWorld())
            return;

        try
        {
            // Only the first argument selects the action, and it is lowercased so "SETUP" matches
            // "setup". With no arguments the action defaults to status. The remaining arguments
            // are read only by Confirmed.
            string action = args.FirstOrDefault()?.ToLowerInvariant() ?? "status";
            switch (action)
            {
                case "setup":
                    if (!Confirmed(args))
                    {
                        this.monitor.Log("This adds seven saved offline fixture players. Use only on a disposable save: qf_test setup confirm", LogLevel.Warn);
                        return;
                    }
                    // A false return means AddPlayers refused because real farmhands exist and
                    // added nothing. Assignment, portal install and verification all depend on the
                    // fixtures, so they are skipped in that case.
                    if (this.AddPlayers())
                    {
                        this.AssignPlayers();
                        this.InstallHostHomesteadPortal();
                        this.Verify();
                    }

                    break;
                case "add_players":
                    if (!Confirmed(args))
                    {
                        this.monitor.Log("This changes the saved farmhand roster. Run: qf_test add_players confirm", LogLevel.Warn);
                        return;
                    }
                    this.AddPlayers();
                    this.PrintPlayers();
                    break;
                // Unlike setup, add_players and cleanup, assign runs without confirmation, even
                // though AssignPlayers reconciles homesteads and the main-farm layout on the live
                // save.
                case "assign":
                    this.AssignPlayers();
                    this.PrintPlayers();
                    break;
                case "status":
                case "players":
                    this.PrintPlayers();
                    break;
                case "verify":
                    this.Verify();
                    break;
                case "cleanup":
                    if (!Confirmed(args))
                    {
                        this.monitor.Log("Cleanup removes the saved QuantumFarm fixture players. Run: qf_test cleanup confirm", LogLevel.Warn);
                        return;
                    }
                    this.Cleanup();
                    break;
                default:
                    this.monitor.Log("Usage: qf_test <setup confirm|add_players confirm|assign|players|verify|cleanup confirm>", LogLevel.Error);
                    break;
            }
        }
        catch (Exception ex)
        {
            this.monitor.Log("QuantumFarm test command failed: " + ex, LogLevel.Error);
        }
    }

    /// <summary>
    /// Reports READY only when the host has a ready world with the Quantum main farm active. For
    /// any suite other than "world" it also fails when some farmhand is eligible for a homestead
    /// but lacks the fixture tag. Those suites add fixture players, while the "world" suite adds
    /// none, so real farmhands don't block it. The message reports the first failing reason: farm
    /// not ready, then real farmhands.
    /// </summary>
    public IDictionary<string, string> ValidationPreflight(string suiteId)
    {
        bool farmReady = Context.IsWorldReady && Context.IsMainPlayer && Game1.getFarm() is Farm farm && this.mainFarm.IsActive(farm);
        // The && short-circuits, so the farmhand scan runs only after the farm check passes.
        bool unsafeFixtureAccounts = farmReady && Game1.getAllFarmhands().Any(farmer => !IsFixture(farmer) && HomesteadManager.IsEligibleHomesteadPlayer(farmer));
        return ValidationResult(
            farmReady && (suiteId == "world" || !unsafeFixtureAccounts) ? "READY" : "FAILED",
            !farmReady
                ? "The Quantum Homestead Farm must be loaded by the host."
                : unsafeFixtureAccounts
                    ? "QuantumFarm fixture players require a disposable host-only save with no real farmhands."
                    : "QuantumFarm validation is ready.");
    }

    /// <summary>
    /// For the "quantumfarm" suite this creates and assigns fixture players, returning FAILED if
    /// AddPlayers refused. Other suites only initialise homesteads and the main-farm layout and
    /// leave the roster alone. Every suite that gets past that point installs the host's homestead
    /// entrance, which both VerifyWorld and RunVerification check through
    /// ValidateHostHomesteadPortal. Any exception, such as the Single lookup in AddPlayers,
    /// propagates to the caller because nothing here catches it.
    /// </summary>
    public IDictionary<string, string> ValidationSetup(string suiteId)
    {
        if (suiteId == "quantumfarm")
        {
            if (!this.AddPlayers())
                return ValidationResult("FAILED", "QuantumFarm fixture players could not be added.");
            this.AssignPlayers();
        }
        else
        {
            this.homesteads.InitializeHomesteads();
            this.mainFarm.EnsureLayout();
        }

        this.InstallHostHomesteadPortal();
        return ValidationResult("RUNNING", suiteId + " fixtures initialized.");
    }

    /// <summary>
    /// Does no further work, because all fixtures are built during setup, and reports READY for any
    /// suite id.
    /// </summary>
    public IDictionary<string, string> ValidationUpdate(string suiteId)
    {
        return ValidationResult("READY", suiteId + " is ready to verify.");
    }

    /// <summary>
    /// Runs VerifyWorld for the "world" suite and the full player verification for every other
    /// suite id, then turns the tally into string keys. Failures joins the failing descriptions
    /// with "; " and is empty when all checks passed; on failure Message repeats it. Example: 57
    /// passes and 0 failures give State PASSED and the message "All 57 world assertions passed."
    /// </summary>
    public IDictionary<string, string> ValidationVerify(string suiteId)
    {
        Validation result = suiteId == "world" ? this.VerifyWorld() : RunVerification();
        return new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["State"] = result.Failed == 0 ? "PASSED" : "FAILED",
            ["AssertionsPassed"] = result.Passed.ToString(),
            ["Failures"] = string.Join("; ", result.Failures),
            ["Message"] = result.Failed == 0
                ? $"All {result.Passed} {suiteId} assertions passed."
                : string.Join("; ", result.Failures)
        };
    }

    /// <summary>
    /// Only the "quantumfarm" suite adds fixture players, so it is the only suite cleaned up. Other
    /// suites keep their homestead and layout initialisation.
    /// </summary>
    public void ValidationCleanup(string suiteId)
    {
        if (suiteId == "quantumfarm")
            this.Cleanup();
    }

    /// <summary>
    /// Checks the world-level setup that doesn't depend on farmhands: the farm-type registration
    /// and its assets, the installed patches, the main-farm map size, the content assets covered by
    /// the helper checks, the host's entrance and all twelve homesteads. Each Expect records a
    /// result and moves on, so one failing check never hides the later ones.
    /// </summary>
    private Validation VerifyWorld()
    {
        Validation result = new(this.monitor);
        Farm farm = Game1.getFarm();
        List<GameLocation> homesteadLocations = this.homesteads.GetAllHomesteads().ToList();
        // Finds the additional-farm entry by id, ignoring case. A missing entry becomes null, and
        // the following Expects record it as failures through the null-conditional accesses
        // instead of throwing.
        ModFarmType? farmType = DataLoader.AdditionalFarms(Game1.content)
            .FirstOrDefault(entry => string.Equals(entry.Id, "FrontierFarm", StringComparison.OrdinalIgnoreCase));
        result.Expect(farmType is not null, "QuantumFarm registers the FrontierFarm selection ID without the Frontier package");
        result.Expect(string.Equals(farmType?.MapName, "Farm_HomesteadMain", StringComparison.OrdinalIgnoreCase), "QuantumFarm owns the Farm_HomesteadMain additional-farm registration");
        result.Expect(string.Equals(farmType?.IconTexture, "Mods/dortatro.QuantumFarm.Content/MainFarmIcon", StringComparison.Ordinal), "QuantumFarm owns the main-farm selection icon");
        // Content loading throws when the asset is missing, which ends the whole world
        // verification with an exception rather than a single failed expectation.
        Microsoft.Xna.Framework.Graphics.Texture2D selectionIcon = Game1.content.Load<Microsoft.Xna.Framework.Graphics.Texture2D>("Mods/dortatro.QuantumFarm.Content/MainFarmIcon");
        result.Expect(selectionIcon.Width == 44 && selectionIcon.Height == 40, $"QuantumFarm main-farm selection icon is the high-resolution 44 by 40 asset (actual {selectionIcon.Width} by {selectionIcon.Height})");
        result.Expect(FarmSelectionIconPatcher.IsApplied("dortatro.QuantumFarm"), "QuantumFarm owns the high-resolution farm-selection menu patch");
        result.Expect(CrowProtectionPatcher.IsApplied("dortatro.QuantumFarm"), "QuantumFarm suppresses crow damage until an eligible player knows the Scarecrow recipe");
        ValidateSlimeHutchBreeding(result);
        result.Expect(string.Equals(farmType?.WorldMapTexture, "Mods/dortatro.QuantumFarm.Content/MainFarmWorldMap", StringComparison.Ordinal), "QuantumFarm owns the main-farm world-map texture");
        result.Expect(this.mainFarm.IsActive(farm), "Quantum main farm map is active");
        result.Expect(
            MainFarmProgressionScope.HasConsistentDictionaryMetadata(farm),
            "Main Farm object, terrain, and animal net dictionaries retain complete reassignment metadata");
        // Twelve plots of 18 rows each give the 216-row height. Every layer must match, not only
        // Back. A null map or an empty layer list fails because the lifted Count > 0 comparison is
        // false.
        result.Expect(
            farm.Map?.Layers.Count > 0
                && farm.Map.Layers.All(static layer => layer.LayerWidth == 39 && layer.LayerHeight == 216),
            "SVE cannot expand the canonical 39 by 144 Quantum main farm with original-Frontier coordinates");
        // Column 119 lies far outside the 39-tile width, so any furniture placed there would be a
        // leftover that the size check alone wouldn't catch.
        result.Expect(
            !farm.furniture.Any(static furniture => furniture.TileLocation == new Vector2(119, 14)),
            "SVE's original-Frontier doghouse is absent from the out-of-bounds (119,14) tile");
        ValidateExpandedGreenhouse(result);
        ValidateSveFish(result);
        ValidateSveSecretWoods(result);
        ValidateSveNexusRug(result, farm);
        ValidateSveGrandpasShed(result);
        this.ValidateHostHomesteadPortal(result);
        // One homestead is expected for each main-farm plot. The loop below finds each one by
        // GetHomesteadIndex, so a missing or duplicated index shows up as a failure for that
        // index.
        result.Expect(homesteadLocations.Count == 12, $"{12} homestead locations exist (actual {homesteadLocations.Count})");
        result.Expect(homesteadLocations.All(static location => location is Farm),
            "every homestead uses Stardew's Farm runtime type");
        result.Expect(homesteadLocations.All(static location => location.IsFarm), "every homestead permits farm planting");
        result.Expect(homesteadLocations.All(static location => location.Map is not null && location.Map.Layers.Count > 0), "every homestead map loaded layers");
        // Indices run from 1 to 12. For a missing homestead the null-propagating checks evaluate
        // to false and fail, and the navigation checks are skipped because they need a location.
        for (int index = 1; index <= 12; index++)
        {
            GameLocation? homestead = homesteadLocations.FirstOrDefault(location => this.homesteads.GetHomesteadIndex(location) == index);
            result.Expect(homestead is not null
                && string.Equals(homestead.mapPath.Value, $"Maps/QuantumFarm_Homestead{index}", StringComparison.Ordinal),
                $"homestead {index} uses its owned canonical map asset");
            result.Expect(
                homestead?.Map?.Layers.All(static layer => layer.LayerWidth == 80 && layer.LayerHeight == 37) == true,
                $"homestead {index} canonical map is 80 by 37 on every layer");
            // Layer ids must match in this exact order, not just as a set, so an extra or
            // reordered layer fails.
            result.Expect(
                homestead?.Map?.Layers.Select(static layer => layer.Id).SequenceEqual(["Back", "Buildings", "Paths", "Front", "AlwaysFront"]) == true,
                $"homestead {index} canonical layers have exact parity");
            if (homestead is not null)
                ValidateHomesteadNavigation(result, homestead, index);
        }

        return result;
    }

    /// <summary>
    /// Exercises SlimeHutchBreedingPolicy with a synthetic hutch of 20 adult Tiger slimes, ten for
    /// each value of the sex marker. With four watered troughs it expects ten Tiger eggs; with one
    /// trough it expects only two eggs in total. It then fixes the qualified egg item id for each
    /// of the five tiers and checks that every tier's id resolves to a real item tagged
    /// slime_egg_item.
    /// </summary>
    private static void ValidateSlimeHutchBreeding(Validation validation)
    {
        // The sequence is lazy and is enumerated again by each GetDailyEggs call. Because building
        // it has no side effects, both calls see the same 20 candidates.
        IEnumerable<SlimeBreedingCandidate> adults =
            Enumerable.Range(0, 10).Select(static _ => new SlimeBreedingCandidate(true, SlimeEggTier.Tiger))
                .Concat(Enumerable.Range(0, 10).Select(static _ => new SlimeBreedingCandidate(false, SlimeEggTier.Tiger)));
        IReadOnlyDictionary<SlimeEggTier, int> dailyEggs = SlimeHutchBreedingPolicy.GetDailyEggs(adults, wateredTroughs: 4);
        validation.Expect(dailyEggs.GetValueOrDefault(SlimeEggTier.Tiger) == 10,
            "a fully watered 10/10 adult tiger hutch produces ten Tiger Slime Eggs");
        validation.Expect(SlimeHutchBreedingPolicy.GetDailyEggs(adults, wateredTroughs: 1).Values.Sum() == 2,
            "one filled trough supports only two breeding pairs");
        validation.Expect(
            SlimeHutchBreedingPolicy.GetEggId(SlimeEggTier.Green) == "(O)680"
            && SlimeHutchBreedingPolicy.GetEggId(SlimeEggTier.Blue) == "(O)413"
            && SlimeHutchBreedingPolicy.GetEggId(SlimeEggTier.Red) == "(O)437"
            && SlimeHutchBreedingPolicy.GetEggId(SlimeEggTier.Purple) == "(O)439"
            && SlimeHutchBreedingPolicy.GetEggId(SlimeEggTier.Tiger) == "(O)857",
            "slime breeding emits only Stardew's five incubatable egg IDs");
        validation.Expect(
            SlimeHutchBreedingPolicy.GetSexLabel(sexMarker: true) == "Male"
            && SlimeHutchBreedingPolicy.GetSexLabel(sexMarker: false) == "Female",
            "the resident-home matrix reports Stardew's slime sex marker as male or female");
        // Enum.GetValues covers every SlimeEggTier member, so a tier whose id doesn't resolve to a
        // real, egg-tagged item fails here. GetDataOrErrorItem returns an error placeholder for
        // unknown ids, and IsErrorItem detects it.
        validation.Expect(
            Enum.GetValues<SlimeEggTier>().Select(SlimeHutchBreedingPolicy.GetEggId).All(static itemId =>
                !ItemRegistry.GetDataOrErrorItem(itemId).IsErrorItem
                    && ItemRegistry.Create(itemId).HasContextTag("slime_egg_item")),
            "every slime breeding output is a live collectible egg item");
    }

    /// <summary>
    /// Loads the greenhouse map asset directly from content rather than from a live location. It
    /// checks five layers in a fixed order, 27 by 32 on every layer, and a map-level Warp property
    /// equal to one exact string, so any change in the spacing or order of the warp fields fails.
    /// </summary>
    private static void ValidateExpandedGreenhouse(Validation validation)
    {
        Map map = Game1.content.Load<Map>("Maps/Greenhouse");
        validation.Expect(map.Layers.Count == 5, $"the retained Frontier greenhouse has five layers (actual {map.Layers.Count})");
        validation.Expect(map.Layers.All(static layer => layer.LayerWidth == 27 && layer.LayerHeight == 32),
            "the retained Frontier greenhouse is exactly 27 by 32 on every layer");
        validation.Expect(map.Layers.Select(static layer => layer.Id).SequenceEqual(["Back", "Buildings", "Paths", "Front", "AlwaysFront"]),
            "the retained Frontier greenhouse has the expected five-layer ordering");
        validation.Expect(map.Properties.TryGetValue("Warp", out PropertyValue? exitWarp)
            && string.Equals(exitWarp?.ToString(), "13 32 Farm 90 10", StringComparison.Ordinal),
            "the retained Frontier greenhouse has its canonical exit warp");
    }

    /// <summary>
    /// Fixed list of 44 aquatic item ids used by ValidateSveFish. The list's length and uniqueness
    /// are asserted there, so adding or removing an id means updating the expected counts 44, 42
    /// and 43 together.
    /// </summary>
    private static readonly string[] SveFishIds = [
        "FlashShifter.StardewValleyExpandedCP_Minnow", "FlashShifter.StardewValleyExpandedCP_Butterfish",
        "FlashShifter.StardewValleyExpandedCP_Void_Eel", "FlashShifter.StardewValleyExpandedCP_Puppyfish",
        "FlashShifter.StardewValleyExpandedCP_King_Salmon", "FlashShifter.StardewValleyExpandedCP_Frog",
        "FlashShifter.StardewValleyExpandedCP_Kittyfish", "FlashShifter.StardewValleyExpandedCP_Seahorse",
        "FlashShifter.StardewValleyExpandedCP_Sea_Sponge", "FlashShifter.StardewValleyExpandedCP_Lunaloo",
        "FlashShifter.StardewValleyExpandedCP_Baby_Lunaloo", "FlashShifter.StardewValleyExpandedCP_Shiny_Lunaloo",
        "FlashShifter.StardewValleyExpandedCP_Bonefish", "FlashShifter.StardewValleyExpandedCP_Undeadfish",
        "FlashShifter.StardewValleyExpandedCP_Radioactive_Bass", "FlashShifter.StardewValleyExpandedCP_Goldenfish",
        "FlashShifter.StardewValleyExpandedCP_Meteor_Carp", "FlashShifter.StardewValleyExpandedCP_Torpedo_Trout",
        "FlashShifter.StardewValleyExpandedCP_Gemfish", "FlashShifter.StardewValleyExpandedCP_Daggerfish",
        "FlashShifter.StardewValleyExpandedCP_Grass_Carp", "FlashShifter.StardewValleyExpandedCP_Bull_Trout",
        "FlashShifter.StardewValleyExpandedCP_Water_Grub", "FlashShifter.StardewValleyExpandedCP_Dulse_Seaweed",
        "FlashShifter.StardewValleyExpandedCP_Snatcher_Worm", "FlashShifter.StardewValleyExpandedCP_Clownfish",
        "FlashShifter.StardewValleyExpandedCP_Starfish", "FlashShifter.StardewValleyExpandedCP_Tadpole",
        "FlashShifter.StardewValleyExpandedCP_Diamond_Carp", "FlashShifter.StardewValleyExpandedCP_Fiber_Goby",
        "FlashShifter.StardewValleyExpandedCP_Highlands_Bass", "FlashShifter.StardewValleyExpandedCP_Alligator",
        "FlashShifter.StardewValleyExpandedCP_Swamp_Crab", "FlashShifter.StardewValleyExpandedCP_Barred_Knifejaw",
        "FlashShifter.StardewValleyExpandedCP_Blue_Tang", "FlashShifter.StardewValleyExpandedCP_Viper_Eel",
        "FlashShifter.StardewValleyExpandedCP_Shark", "FlashShifter.StardewValleyExpandedCP_Arrowhead_Shark",
        "FlashShifter.StardewValleyExpandedCP_Ocean_Sunfish", "FlashShifter.StardewValleyExpandedCP_Wolf_Snapper",
        "FlashShifter.StardewValleyExpandedCP_Goldfish", "FlashShifter.StardewValleyExpandedCP_Gar",
        "FlashShifter.StardewValleyExpandedCP_Turretfish", "FlashShifter.StardewValleyExpandedCP_Razor_Trout"
    ];

    /// <summary>
    /// Checks the fish list against four data assets. The Razor Trout id is excluded from the
    /// required Data/Fish entries until the master player has seen the gating event, and while
    /// locked it must be absent; every other id must be present. Object data must give each id the
    /// Fish type and the fish category, except Dulse Seaweed, which must have category 0. The
    /// qualified "(O)" id must also exist in the item registry.
    /// </summary>
    private static void ValidateSveFish(Validation validation)
    {
        var fish = DataLoader.Fish(Game1.content);
        bool razorTroutUnlocked = Game1.MasterPlayer.eventsSeen.Contains("5553210");
        // Example: with the event unseen, 43 ids must be in Data/Fish and the Razor Trout entry
        // must be missing. Once the event is seen, all 44 are required and the lock check passes
        // on its own.
        string[] unlockableFishIds = SveFishIds
            .Where(id => id != "FlashShifter.StardewValleyExpandedCP_Razor_Trout" || razorTroutUnlocked).ToArray();
        string[] missingFish = unlockableFishIds.Where(id => !fish.ContainsKey(id)).ToArray();
        bool razorTroutLockMatches = razorTroutUnlocked || !fish.ContainsKey("FlashShifter.StardewValleyExpandedCP_Razor_Trout");
        // Type and category are checked for all 44 ids, including Razor Trout while locked,
        // because object data is required whether or not the fishing entry is unlocked.
        string[] invalidTypedObjects = SveFishIds.Where(id =>
            !(Game1.objectData.TryGetValue(id, out var data)
                && string.Equals(data.Type, "Fish", StringComparison.Ordinal)
                && (id == "FlashShifter.StardewValleyExpandedCP_Dulse_Seaweed"
                    ? data.Category == 0
                    : data.Category == StardewValley.Object.FishCategory)
                && ItemRegistry.Exists("(O)" + id))).ToArray();
        validation.Expect(SveFishIds.Length == 44 && SveFishIds.Distinct(StringComparer.Ordinal).Count() == 44,
            "the owned SVE validation list contains exactly 44 unique aquatic item IDs");
        validation.Expect(missingFish.Length == 0,
            $"all {unlockableFishIds.Length} currently unlocked SVE fishing definitions are loaded"
            + (missingFish.Length == 0 ? string.Empty : " (missing " + string.Join(",", missingFish) + ")"));
        validation.Expect(razorTroutLockMatches, "Razor Trout fishing data follows SVE event 5553210's unlock condition");
        validation.Expect(invalidTypedObjects.Length == 0,
            "all 44 SVE aquatic objects resolve with SVE's canonical type and category"
            + (invalidTypedObjects.Length == 0 ? string.Empty : " (invalid " + string.Join(",", invalidTypedObjects) + ")"));
        var aquariumFish = Game1.content.Load<Dictionary<string, string>>("Data/AquariumFish");
        // Frog and Dulse Seaweed are left out of the aquarium check, leaving 42 ids; only Dulse
        // Seaweed is left out of the pond check, leaving 43. The length checks fail if a suffix
        // filter matches more or fewer ids than those counts.
        string[] aquariumIds = SveFishIds.Where(id => !id.EndsWith("_Frog", StringComparison.Ordinal)
            && !id.EndsWith("_Dulse_Seaweed", StringComparison.Ordinal)).ToArray();
        validation.Expect(aquariumIds.Length == 42 && aquariumIds.All(aquariumFish.ContainsKey),
            "all 42 aquarium-compatible SVE fish have Data/AquariumFish registrations");
        var fishPonds = DataLoader.FishPondData(Game1.content);
        string[] pondIds = SveFishIds.Where(id => !id.EndsWith("_Dulse_Seaweed", StringComparison.Ordinal)).ToArray();
        validation.Expect(pondIds.Length == 43 && pondIds.All(id => fishPonds.Any(entry => entry.Id == id)),
            "all 43 pond-compatible SVE fish have Data/FishPondData registrations");
        var locations = Game1.content.Load<Dictionary<string, LocationData>>("Data/Locations");
        // King Salmon must be in the Custom_ForestWest fish list with the exact qualified item id
        // and condition string. A missing location entry or any change in the condition text
        // fails.
        bool forestWestHasKingSalmon = locations.TryGetValue("Custom_ForestWest", out var forestWest)
            && forestWest.Fish.Any(entry => entry.Id == "FlashShifter.StardewValleyExpandedCP_King_Salmon"
                && entry.ItemId == "(O)FlashShifter.StardewValleyExpandedCP_King_Salmon"
                && string.Equals(entry.Condition, "LOCATION_Season Here Spring Summer", StringComparison.Ordinal));
        validation.Expect(forestWestHasKingSalmon,
            "King Salmon spawns in SVE Forest West during spring and summer");
    }

    /// <summary>
    /// Checks the live Woods location. If its map isn't loaded, only that first failure is recorded
    /// and the geometry checks are skipped, because they would dereference the map. The remaining
    /// checks fix the map size, the arrival tile, the north and east exits, and the per-plot return
    /// arrivals.
    /// </summary>
    private static void ValidateSveSecretWoods(Validation validation)
    {
        GameLocation? woods = Game1.getLocationFromName("Woods");
        validation.Expect(woods?.Map is not null, "SVE's retained Secret Woods location and map are loaded");
        if (woods?.Map is null)
            return;

        validation.Expect(woods.Map.Layers.Count > 0 && woods.Map.Layers.All(static layer => layer.LayerWidth == 90 && layer.LayerHeight == 75),
            "SVE's retained Secret Woods map is exactly 90 by 75 on every layer");
        // (67,7) is also the landing tile of every main-farm Woods warp checked in
        // ValidateMainFarmWarps, so it must be on the map and walkable.
        validation.Expect(woods.isTileOnMap(new Vector2(67, 7)) && woods.isTilePassable(new Vector2(67, 7)),
            "the Quantum Farm Secret Woods arrival tile (67,7) is in SVE's north clearing and is passable");
        // Exactly two warps must sit on row 6 at x 67 and 68 targeting Farm, and both tiles must
        // be passable. A third matching warp would fail the count.
        validation.Expect(new Vector2[] { new(67, 6), new(68, 6) }.All(woods.isTilePassable)
            && woods.warps.Count(static warp => warp.Y == 6 && warp.X is >= 67 and <= 68
                && string.Equals(warp.TargetName, "Farm", StringComparison.Ordinal)) == 2,
            "SVE's north clearing has a two-tile return entrance to the Quantum main farm");
        // The east exit must be exactly two warps at x 82 on rows 29 and 30, both landing on
        // Forest at (0,7).
        validation.Expect(woods.warps.Count(static warp => warp.X == 82 && warp.Y is >= 29 and <= 30
                && string.Equals(warp.TargetName, "Forest", StringComparison.Ordinal) && warp.TargetX == 0 && warp.TargetY == 7) == 2,
            "both tiles of SVE's east Secret Woods exit target Forest beside the Wizard's tower");
        // The redirect decision is expected to depend on the warp target: a Woods warp to Forest
        // stays as it is, and only a Woods warp to Farm is redirected.
        validation.Expect(!MainFarmManager.IsSecretWoodsNorthReturn("Woods", "Forest")
            && MainFarmManager.IsSecretWoodsNorthReturn("Woods", "Farm"),
            "only the owned north Secret Woods exit is redirected to the player's main-farm plot");
        // Each plot is 18 rows tall, so the expected arrival is x 15, y 16 + (plot − 1) × 18. Plot
        // 1 arrives at (15,16), plot 3 at (15,52) and plot 12 at (15,214). The main farm's Woods
        // warps sit on row 17 of each plot, one row below the arrival.
        for (int plot = 1; plot <= 12; plot++)
        {
            Point arrival = MainFarmManager.GetSecretWoodsReturnArrival(plot);
            validation.Expect(arrival.X == 15 && arrival.Y == 16 + (plot - 1) * 18,
                $"plot {plot} receives the north Secret Woods exit above its own entrance");
        }
    }

    /// <summary>
    /// For both shed map assets, collects every non-blank Action and TouchAction tile property
    /// across all layers and tiles. It requires LoadMap actions to the detached outside map at
    /// (22,17) and (23,17) and forbids LoadMap actions to Farm at (18,22) or (19,22). Matching
    /// ignores case but otherwise needs the exact action text.
    /// </summary>
    private static void ValidateSveGrandpasShed(Validation validation)
    {
        foreach (string asset in new[] { "Maps/Custom_GrandpasShed", "Maps/Custom_GrandpasShedRuins" })
        {
            // Null tiles and missing properties produce empty strings, which the Where clause
            // drops, so only actions that are present get compared. Each tile is read once for
            // each of the two property names.
            string[] actions = Game1.content.Load<Map>(asset).Layers
                .SelectMany(static layer => Enumerable.Range(0, layer.LayerWidth).SelectMany(x =>
                    Enumerable.Range(0, layer.LayerHeight).SelectMany(y => new[] { "Action", "TouchAction" }.Select(name =>
                        layer.Tiles[x, y]?.Properties.TryGetValue(name, out PropertyValue? value) == true ? value?.ToString() ?? string.Empty : string.Empty))))
                .Where(static action => !string.IsNullOrWhiteSpace(action)).ToArray();
            validation.Expect(actions.Contains("LoadMap Custom_GrandpasShedOutside 22 17", StringComparer.OrdinalIgnoreCase)
                && actions.Contains("LoadMap Custom_GrandpasShedOutside 23 17", StringComparer.OrdinalIgnoreCase)
                && !actions.Contains("LoadMap Farm 18 22", StringComparer.OrdinalIgnoreCase)
                && !actions.Contains("LoadMap Farm 19 22", StringComparer.OrdinalIgnoreCase),
                asset + " exits through both doors to the detached Grandpa's Shed exterior");
        }
    }

    /// <summary>
    /// Checks the furniture that stands in for the farm Nexus. Its Data/Furniture entry must begin
    /// with the given name, type and 1-by-1 size fields, its texture must be 16 pixels square, and
    /// a created instance must occupy one tile and refuse trashing, dropping and shipping. The main
    /// farm must have no fixed MagicWarp touch action to the grove and no map-level Light property.
    /// </summary>
    private static void ValidateSveNexusRug(Validation validation, Farm farm)
    {
        var furniture = Game1.content.Load<Dictionary<string, string>>("Data/Furniture");
        validation.Expect(furniture.TryGetValue("dortatro.QuantumFarm_EnchantedGroveRug", out string? rugData)
            && rugData.StartsWith("Nexus Pad/rug/1 1/1 1/", StringComparison.Ordinal),
            "SVE's farm Nexus is represented by a movable one-tile furniture pad");
        Microsoft.Xna.Framework.Graphics.Texture2D rugTexture = Game1.content.Load<Microsoft.Xna.Framework.Graphics.Texture2D>(@"Mods\dortatro.QuantumFarm\EnchantedGroveRug");
        validation.Expect(rugTexture.Width == 16 && rugTexture.Height == 16,
            $"the Nexus Pad texture is exactly 16 by 16 pixels (actual {rugTexture.Width} by {rugTexture.Height})");
        Furniture rug = ItemRegistry.Create<Furniture>("(F)dortatro.QuantumFarm_EnchantedGroveRug");
        validation.Expect(rug.getTilesWide() == 1 && rug.getTilesHigh() == 1, "the Nexus Pad occupies exactly one furniture tile");
        validation.Expect(!rug.canBeTrashed() && !rug.canBeDropped() && !rug.canBeShipped(), "the Nexus Pad cannot be trashed, dropped, or shipped");
        // Scans the TouchAction property on every tile of every farm layer. The prefix ends with a
        // space, so it matches the grove target whatever coordinates follow the location name.
        bool staticFarmWarp = farm.Map.Layers.SelectMany(layer => Enumerable.Range(0, layer.LayerWidth).SelectMany(x =>
            Enumerable.Range(0, layer.LayerHeight).Select(y => layer.Tiles[x, y]?.Properties.TryGetValue("TouchAction", out PropertyValue? action) == true ? action?.ToString() ?? string.Empty : string.Empty)))
            .Any(action => action.StartsWith("MagicWarp Custom_EnchantedGrove ", StringComparison.OrdinalIgnoreCase));
        validation.Expect(!staticFarmWarp, "the Quantum main farm has no fixed SVE Enchanted Grove warp tile");
        validation.Expect(!farm.Map.Properties.ContainsKey("Light"), "the Quantum main farm has no outdoor SVE Enchanted Grove light or decoration metadata");
        // Reads the TouchAction on the grove map's Back tile at (30,14). The return-rune check
        // applies only once some farmer has seen the gating event; before that the tile may hold
        // anything.
        string? returnAction = Game1.content.Load<Map>("Maps/Custom_EnchantedGrove")
            .GetLayer("Back")?.Tiles[30, 14]?.Properties.TryGetValue("TouchAction", out var returnProperty) == true
                ? returnProperty?.ToString() ?? string.Empty : string.Empty;
        bool unlockedAnyFarmhand = Game1.getAllFarmers().Any(player => player.eventsSeen.Contains("908074"));
        validation.Expect(!unlockedAnyFarmhand || returnAction == "dortatro.QuantumFarm_EnchantedGroveRugReturn",
            "the unlocked Enchanted Grove return rune targets the local player's farmhouse Nexus Rug");
    }

    /// <summary>
    /// Uses MasterPlayer and falls back to the local player; with neither it returns without doing
    /// anything. The doorway refresh runs after the install so it sees the newly installed upgrade.
    /// </summary>
    private void InstallHostHomesteadPortal()
    {
        Farmer? host = Game1.MasterPlayer ?? Game1.player;
        if (host is null)
            return;

        this.homeTravel.InstallUpgrade(host);
        this.homeTravel.RefreshExteriorDoorways();
    }

    /// <summary>
    /// Expects the upgrade to be recorded for the host, no portal furniture left in the host's
    /// farmhouse, and interactive doorways both on the host's main-farm plot and on the host's
    /// homestead. The lookups are null-guarded, so a missing host or home makes each dependent
    /// expectation fail instead of throwing.
    /// </summary>
    private void ValidateHostHomesteadPortal(Validation validation)
    {
        Farmer? host = Game1.MasterPlayer ?? Game1.player;
        FarmHouse? home = host is null ? null : Utility.getHomeOfFarmer(host);
        List<Furniture> portals = home is null
            ? []
            : home.furniture.Where(this.homeTravel.IsPortalFurniture).ToList();
        Farm farm = Game1.getFarm();
        validation.Expect(host is not null && this.homeTravel.HasUpgrade(host),
            "the fixture installs the host's outdoor Homestead entrance upgrade");
        validation.Expect(home is not null && portals.Count == 0,
            $"the upgrade leaves no protected portal furniture inside the farmhouse (actual {portals.Count})");
        validation.Expect(host is not null && this.homeTravel.HasInstalledExteriorDoorway(farm, host),
            "the installed cliff entrance has an interactive, passable threshold on the host's plot");
        GameLocation? hostHomestead = host is null ? null : this.homesteads.GetOwnedHomestead(host);
        validation.Expect(host is not null
            && this.homeTravel.HasInstalledHomesteadReturnDoorway(hostHomestead, host),
            "the installed upgrade adds an interactive, passable return cave at x=42 on the host's Homestead");
    }

    /// <summary>
    /// Checks one homestead's warps, removed sign actions and walkability. Cave names are built
    /// from the index: homestead 4 must warp to HomesteadCave4, and that cave must warp back to
    /// Homestead4 at (67,7).
    /// </summary>
    private static void ValidateHomesteadNavigation(Validation validation, GameLocation homestead, int index)
    {
        // Requires an exact match of source tile, ordinal target name and target tile, so a warp
        // to the right place from a neighbouring tile doesn't count.
        bool Warp(int x, int y, string target, int targetX, int targetY)
            => homestead.warps.Any(warp => warp.X == x && warp.Y == y
                && string.Equals(warp.TargetName, target, StringComparison.Ordinal)
                && warp.TargetX == targetX && warp.TargetY == targetY);

        validation.Expect(Warp(80, 17, "BusStop", 11, 23) && Warp(80, 18, "BusStop", 11, 24),
            $"homestead {index} has both canonical Bus Stop exits");
        validation.Expect(Warp(57, 36, "Forest", 68, 1) && Warp(58, 36, "Forest", 68, 1),
            $"homestead {index} has both canonical Forest exits");
        validation.Expect(Warp(50, 3, "Backwoods", 14, 38) && Warp(51, 3, "Backwoods", 14, 38),
            $"homestead {index} has both canonical Backwoods exits");
        validation.Expect(Warp(67, 6, $"HomesteadCave{index}", 8, 11),
            $"homestead {index} cave entrance targets its private cave");
        // Any warp targeting the shared Farm or FarmCave fails, whatever its source tile.
        validation.Expect(!homestead.warps.Any(warp => string.Equals(warp.TargetName, "Farm", StringComparison.Ordinal)
                || string.Equals(warp.TargetName, "FarmCave", StringComparison.Ordinal)),
            $"homestead {index} contains no stale shared-Farm or shared-cave warp");
        GameLocation? cave = Game1.getLocationFromName($"HomesteadCave{index}");
        validation.Expect(cave is not null
            && cave.warps.Any(warp => warp.X == 8 && warp.Y == 12
                && string.Equals(warp.TargetName, $"Homestead{index}", StringComparison.Ordinal)
                && warp.TargetX == 67 && warp.TargetY == 7),
            $"homestead {index} private cave returns to its own cave porch");
        // None of these four Buildings-layer tiles may carry an Action property, either on the
        // placed tile or on its tilesheet index. A missing tile also returns null and counts as
        // removed.
        Point[] inheritedSign = [new(8, 7), new(52, 11), new(77, 16), new(56, 30)];
        validation.Expect(inheritedSign.All(point => GetMapTileProperty(homestead, point, "Action", "Buildings") is null),
            $"homestead {index} removes all four inherited Tiny Garden sign actions");
        // The search starts from (64,15) and must reach each of the six listed tiles under the
        // live passability rules.
        Vector2 navigationOrigin = new(64, 15);
        Vector2[] criticalDestinations = [new(8, 8), new(50, 4), new(79, 17), new(57, 35), new(67, 7), new(48, 7)];
        validation.Expect(criticalDestinations.All(destination => HasMapPath(homestead, navigationOrigin, destination)),
            $"homestead {index} collision map connects the farmhouse to Grandpa's shrine, every exit, and the warp-totem arrival");
    }

    /// <summary>
    /// Returns the property from the placed tile first and falls back to the properties defined for
    /// its tilesheet index, so a per-tile value takes precedence. Returns null when the map, layer
    /// or tile is missing or neither source defines the property. Callers must pass a point inside
    /// the layer, because the tile array is indexed directly.
    /// </summary>
    private static string? GetMapTileProperty(GameLocation location, Point point, string property, string layer)
    {
        Tile? tile = location.Map?.GetLayer(layer)?.Tiles[point.X, point.Y];
        if (tile is null)
            return null;
        return tile.Properties.TryGetValue(property, out PropertyValue? value)
            ? value?.ToString()
            : tile.TileIndexProperties.TryGetValue(property, out value) ? value?.ToString() : null;
    }

    /// <summary>
    /// Breadth-first search over four-way neighbours using the location's on-map and passability
    /// tests. Both endpoints must themselves be on the map and passable; otherwise it returns false
    /// without searching. Example: a start equal to the destination returns true on the first
    /// dequeue.
    /// </summary>
    private static bool HasMapPath(GameLocation location, Vector2 start, Vector2 destination)
    {
        if (!location.isTileOnMap(start) || !location.isTileOnMap(destination)
            || !location.isTilePassable(start) || !location.isTilePassable(destination))
        {
            return false;
        }

        Queue<Vector2> queue = new();
        // Seeding visited with the start, and enqueuing a tile only when Add succeeds, means each
        // tile is expanded at most once. The search therefore ends after at most width × height
        // tiles, even on open maps.
        HashSet<Vector2> visited = [start];
        queue.Enqueue(start);
        Vector2[] neighbors = [new(0, -1), new(1, 0), new(0, 1), new(-1, 0)];
        while (queue.TryDequeue(out Vector2 current))
        {
            if (current == destination)
                return true;
            foreach (Vector2 offset in neighbors)
            {
                Vector2 next = current + offset;
                if (location.isTileOnMap(next) && location.isTilePassable(next) && visited.Add(next))
                    queue.Enqueue(next);
            }
        }
        return false;
    }

    /// <summary>
    /// Builds the two-key State and Message dictionary returned by the non-verify callbacks. Keys
    /// compare ordinally, so callers must use the exact casing.
    /// </summary>
    private static IDictionary<string, string> ValidationResult(string state, string message)
    {
        return new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["State"] = state,
            ["Message"] = message
        };
    }

    /// <summary>
    /// Gate for the console command: the world must be loaded, this instance must be the main
    /// player, and the farm must be the active Quantum main farm. Each failure logs its own error
    /// and returns false.
    /// </summary>
    private bool RequireHostWorld()
    {
        if (!Context.IsWorldReady || !Context.IsMainPlayer)
        {
            this.monitor.Log("qf_test requires the host to load a save.", LogLevel.Error);
            return false;
        }

        Farm farm = Game1.getFarm();
        if (farm is null || !this.mainFarm.IsActive(farm))
        {
            this.monitor.Log("qf_test requires the Quantum Homestead Farm map.", LogLevel.Error);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Looks for "confirm" in any position after the action, ignoring case, so "qf_test setup x
    /// CONFIRM" passes. The action slot is skipped, so "qf_test confirm" is not a confirmation; it
    /// reaches the usage message instead.
    /// </summary>
    private static bool Confirmed(string[] args) => args.Skip(1).Any(value => value.Equals("confirm", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Refuses when any farmhand is eligible for a homestead but lacks the fixture tag, returning
    /// false with nothing changed. Otherwise it removes earlier fixtures, makes sure the main-farm
    /// layout exists, then creates one saved offline farmhand for each plot from 2 to 12 and hands
    /// it to that plot's Farmhouse building. Plot 1 gets no fixture. Returns true even if some ids
    /// were skipped.
    /// </summary>
    private bool AddPlayers()
    {
        List<Farmer> realPlayers = Game1.getAllFarmhands()
            .Where(farmer => !IsFixture(farmer) && HomesteadManager.IsEligibleHomesteadPlayer(farmer)).ToList();
        if (realPlayers.Count > 0)
        {
            this.monitor.Log(
                "[FAIL] Refusing to add fixtures because this save already has real farmhands: " + string.Join(", ", realPlayers.Select(farmer => farmer.Name))
                + ". Use a disposable host-only save.",
                LogLevel.Error);
            return false;
        }
        // Removing earlier fixtures first means repeated setup rebuilds them instead of stacking
        // duplicates. As a result, the ContainsKey skip below triggers only for a non-fixture
        // record that already holds a fixture id.
        ResetFixtureRoster();
        int added = 0;
        // The layout has to exist before the loop, because each iteration looks up its plot's
        // Farmhouse building by plot key.
        this.mainFarm.EnsureLayout();
        for (int index = 2; index <= 12; index++)
        {
            // Ids are FixtureIdBase plus the plot index, so plot 2 gets -7443999999999999998 and
            // plot 12 gets -7443999999999999988. Each plot maps to one fixed id across runs.
            long id = FixtureIdBase + index;
            if (Game1.netWorldState.Value.farmhandData.ContainsKey(id))
                continue;

            // The name is set both through the constructor and in the initializer. Even indexes
            // pass true for the constructor's final flag, so the flag alternates across fixtures.
            Farmer farmer = new(new FarmerSprite(null), Vector2.Zero, 1, "QF Test " + index, Farmer.initialTools(), index % 2 == 0)
            {
                UniqueMultiplayerID = id, Name = "QF Test " + index
            };
            farmer.isCustomized.Value = true;
            farmer.farmName.Value = Game1.MasterPlayer.farmName.Value;
            farmer.homeLocation.Value = "FarmHouse";
            // The tag marks the record for IsFixture; adding the farmer to farmhandData then makes
            // it a saved farmhand record.
            farmer.modData[FixtureKey] = index.ToString();
            Game1.netWorldState.Value.farmhandData[id] = farmer;
            // Single throws unless exactly one Farmhouse building on the farm carries this plot's
            // key. A missing or duplicated plot house therefore stops the loop with an exception,
            // and the fixtures registered in earlier iterations stay registered.
            Building cabin = Game1.getFarm().buildings.Single(building => building.modData.TryGetValue(this.mainFarm.PlotKey, out string? plot)
                && plot == index.ToString() && string.Equals(building.buildingType.Value, "Farmhouse", StringComparison.OrdinalIgnoreCase));
            MainFarmHomeSlots.Ensure(Game1.getFarm(), cabin, farmer, index, this.mainFarm.PlotKey, null, null, null);
            added++;
        }
        this.monitor.Log($"Added {added} QuantumFarm fixture player(s); {this.GetFixturePlayers().Count} fixture players now exist.", LogLevel.Info);
        return true;
    }

    /// <summary>
    /// Reconciliation runs in dependency order: homesteads exist before players are assigned to
    /// them, assignments come before per-player infrastructure, and then come the main-farm layout
    /// and the starter growth that ValidateGrowthAndObstacles counts. The ownership snapshot is
    /// sent last so it reflects the final assignments.
    /// </summary>
    private void AssignPlayers()
    {
        this.homesteads.InitializeHomesteads();
        this.homesteads.EnsurePlayerAssignments();
        this.homesteads.EnsurePlayerInfrastructure();
        this.mainFarm.EnsureLayout();
        this.mainFarm.RestoreStarterGrowthForValidation(Game1.getFarm());
        this.homesteads.SendOwnershipSnapshot(null, default);
        this.monitor.Log("Reconciled fixture players, homesteads, main-farm houses, and shipping bins.", LogLevel.Info);
    }

    /// <summary>
    /// Lists each eligible player with homestead, main plot and connection state, and logs players
    /// without a homestead as warnings. The host is found by reference comparison with
    /// MasterPlayer; every other player is reported as online or offline according to isActive.
    /// </summary>
    private void PrintPlayers()
    {
        List<Farmer> players = this.EligiblePlayers();
        this.monitor.Log($"QuantumFarm test roster: {players.Count} eligible player(s), {this.GetFixturePlayers().Count} fixture(s).", LogLevel.Info);
        foreach (Farmer player in players)
        {
            GameLocation? homestead = this.homesteads.GetOwnedHomestead(player);
            this.monitor.Log(
                $"  {player.Name} [{player.UniqueMultiplayerID}] -> {homestead?.NameOrUniqueName ?? "UNASSIGNED"}, plot={this.mainFarm.GetPlotIndex(player)}, {(player == Game1.MasterPlayer ? "host" : player.isActive() ? "online" : "offline")}",
                homestead == null ? LogLevel.Warn : LogLevel.Info);
        }
    }

    /// <summary>
    /// Logs only the totals, because Validation.Expect already logged each failure as it happened.
    /// </summary>
    private void Verify()
    {
        Validation result = this.RunVerification();
        this.monitor.Log($"QuantumFarm integration result: {result.Passed} passed, {result.Failed} failed.",
            result.Failed == 0 ? LogLevel.Info : LogLevel.Error);
    }

    /// <summary>
    /// Full verification for the fixture suite. It expects twelve eligible players, such as the
    /// host plus the eleven fixtures AddPlayers creates, and twelve homesteads with distinct
    /// owners. It then runs the assignment, access, infrastructure, placement, warp, portal,
    /// growth, physical and repeating-day checks against the same tally. Homesteads are sorted by
    /// index so per-homestead failures appear in plot order.
    /// </summary>
    private Validation RunVerification()
    {
        Validation result = new(this.monitor);
        List<Farmer> players = this.EligiblePlayers();
        List<GameLocation> farms = this.homesteads.GetAllHomesteads().OrderBy(this.homesteads.GetHomesteadIndex).ToList();
        Farm main = Game1.getFarm();

        result.Expect(players.Count == 12, $"{12} eligible players exist (actual {players.Count})");
        result.Expect(farms.Count == 12, $"{12} homesteads exist (actual {farms.Count})");
        result.Expect(players.Select(player => player.UniqueMultiplayerID).Distinct().Count() == players.Count, "all player IDs are unique");
        // Blank owner ids are dropped before counting, so an unowned homestead brings the distinct
        // count below twelve and fails.
        result.Expect(farms.Select(this.homesteads.GetOwnerId).Where(id => !string.IsNullOrWhiteSpace(id)).Distinct().Count() == 12, "all homesteads have unique owners");
        this.ValidateAssignments(result, players, farms, main);
        this.ValidateAccessMatrix(result, players, farms);
        ValidateMainFarmCommunalAccess(result, players, main);
        this.ValidateInfrastructure(result, farms, main);
        this.ValidateBuildingPlacementPolicy(result, farms, main);
        ValidateAnimalRelocationPolicy(result);
        ValidateMainFarmWarps(result, main);
        this.ValidateHostHomesteadPortal(result);
        this.ValidateGrowthAndObstacles(result, main);
        this.ValidatePhysicalPlacement(result, farms, main);
        ValidateRepeatingDayPolicy(result);

        return result;
    }

    /// <summary>
    /// Table-style checks of the relocation, rename and resident-menu helpers with fixed arguments.
    /// Each relocation case changes one argument from the allowed baseline. Changing the first id
    /// from 22 to 23 must give NotOwner, a different target homestead must give WrongFarm, and
    /// flipping each boolean or filling the target to 12 of 12 must give its own decision.
    /// </summary>
    private static void ValidateAnimalRelocationPolicy(Validation validation)
    {
        validation.Expect(
            AnimalRelocationPolicy.Validate(22, 22, 22, "Homestead2", "Homestead2", true, false, false, targetResidents: 4, targetCapacity: 12) == AnimalRelocationDecision.Allowed,
            "a homestead owner can move their animal into a compatible building with room on the same homestead");
        validation.Expect(
            AnimalRelocationPolicy.Validate(23, 22, 22, "Homestead2", "Homestead2", true, false, false, targetResidents: 4, targetCapacity: 12) == AnimalRelocationDecision.NotOwner,
            "animal relocation rejects another player's homestead and animals");
        validation.Expect(
            AnimalRelocationPolicy.Validate(22, 22, 22, "Homestead2", "Homestead3", true, false, false, targetResidents: 4, targetCapacity: 12) == AnimalRelocationDecision.WrongFarm,
            "animal relocation cannot cross the homestead boundary");
        validation.Expect(
            AnimalRelocationPolicy.Validate(22, 22, 22, "Homestead2", "Homestead2", false, false, false, targetResidents: 4, targetCapacity: 12) == AnimalRelocationDecision.Incompatible
                && AnimalRelocationPolicy.Validate(22, 22, 22, "Homestead2", "Homestead2", true, true, false, targetResidents: 4, targetCapacity: 12) == AnimalRelocationDecision.UnderConstruction
                && AnimalRelocationPolicy.Validate(22, 22, 22, "Homestead2", "Homestead2", true, false, true, targetResidents: 4, targetCapacity: 12) == AnimalRelocationDecision.AlreadyHome
                && AnimalRelocationPolicy.Validate(22, 22, 22, "Homestead2", "Homestead2", true, false, false, targetResidents: 12, targetCapacity: 12) == AnimalRelocationDecision.Full,
            "animal relocation rejects incompatible, unfinished, current, and full destination buildings");
        // The resident variant follows the same pattern of one change from the baseline. Twenty
        // residents out of 20 must give Full, and a false safe-tile flag must give NoSafeTile.
        validation.Expect(
            AnimalRelocationPolicy.ValidateResident(true, true, false, false, 7, 20, targetHasSafeTile: true) == AnimalRelocationDecision.Allowed
                && AnimalRelocationPolicy.ValidateResident(false, true, false, false, 7, 20, targetHasSafeTile: true) == AnimalRelocationDecision.WrongFarm
                && AnimalRelocationPolicy.ValidateResident(true, false, false, false, 7, 20, targetHasSafeTile: true) == AnimalRelocationDecision.Incompatible
                && AnimalRelocationPolicy.ValidateResident(true, true, true, false, 7, 20, targetHasSafeTile: true) == AnimalRelocationDecision.UnderConstruction
                && AnimalRelocationPolicy.ValidateResident(true, true, false, true, 7, 20, targetHasSafeTile: true) == AnimalRelocationDecision.AlreadyHome
                && AnimalRelocationPolicy.ValidateResident(true, true, false, false, 20, 20, targetHasSafeTile: true) == AnimalRelocationDecision.Full
                && AnimalRelocationPolicy.ValidateResident(true, true, false, false, 7, 20, targetHasSafeTile: false) == AnimalRelocationDecision.NoSafeTile,
            "special-resident relocation rejects cross-farm, incompatible, unfinished, current, full, and blocked Slime Hutch destinations");
        // Rename input is trimmed first, so a name made of a single space must be rejected as
        // Empty, and a true final flag must give Duplicate.
        validation.Expect(
            AnimalRenamePolicy.Normalize("  Buttercup  ") == "Buttercup"
                && AnimalRenamePolicy.Validate(22, 22, 22, true, true, "Buttercup", false) == AnimalRenameDecision.Allowed
                && AnimalRenamePolicy.Validate(23, 22, 22, true, true, "Buttercup", false) == AnimalRenameDecision.NotOwner
                && AnimalRenamePolicy.Validate(22, 22, 22, false, true, "Buttercup", false) == AnimalRenameDecision.WrongFarm
                && AnimalRenamePolicy.Validate(22, 22, 22, true, false, "Buttercup", false) == AnimalRenameDecision.MissingAnimal
                && AnimalRenamePolicy.Validate(22, 22, 22, true, true, " ", false) == AnimalRenameDecision.Empty
                && AnimalRenamePolicy.Validate(22, 22, 22, true, true, "Buttercup", true) == AnimalRenameDecision.Duplicate,
            "barn and coop renaming trims input and rejects non-owners, remote requests, missing animals, blank names, and duplicates");
        validation.Expect(
            AnimalHomeMatrixText.SlimeType(SlimeEggTier.Red) == "Red"
                && new[] { SlimeEggTier.Tiger, SlimeEggTier.Red, SlimeEggTier.Green, SlimeEggTier.Purple, SlimeEggTier.Blue }
                    .OrderBy(AnimalHomeMatrixText.SlimeValueOrder).SequenceEqual([SlimeEggTier.Green, SlimeEggTier.Blue, SlimeEggTier.Red, SlimeEggTier.Purple, SlimeEggTier.Tiger])
                && AnimalHomeMatrixText.SlimeResident(false, true) == "Adult  M"
                && AnimalHomeMatrixText.SlimeResident(true, false) == "Child  F"
                && AnimalHomeMatrixText.SlimeHutchTitle(43, 19) == "Hutch 43,19"
                && AnimalHomeMatrixText.SlimeHutchDetails(20, 20, 13, 7) == "20/20  M 13  F 7",
            "slime rows run from the least-valuable green tier through the most-valuable tiger tier, omit redundant words and indices, and each hutch header reports total male and female counts");
        // The same rowOrder dictionary is passed to both calls. The second call must keep the
        // first call's row positions and add the new tiger-a row at the end, even though its input
        // order is shuffled.
        Dictionary<string, int> rowOrder = new();
        bool rowOrderPreserved = AnimalHomeMatrixNavigation.PreserveRowOrder(new[] { "green-a", "green-b", "purple-a" }, static row => row, rowOrder).SequenceEqual(["green-a", "green-b", "purple-a"])
            && AnimalHomeMatrixNavigation.PreserveRowOrder(new[] { "green-b", "purple-a", "green-a", "tiger-a" }, static row => row, rowOrder).SequenceEqual(["green-a", "green-b", "purple-a", "tiger-a"]);
        // Worked values: a width of 530 at 132 per column fits 4 of the 6 columns. Offset 11 moved
        // by 3, in 20 items with 8 visible, clamps to 12 (20 − 8), and offset 2 moved by −5 clamps
        // to 0. Board counts of 3, 2 and 1 for widths 520, 344 and 200 match boards 168 wide with
        // gaps of 8: 3×168 + 2×8 = 520 and 2×168 + 8 = 344.
        validation.Expect(AnimalHomeMatrixNavigation.VisibleColumns(530, columnWidth: 132, count: 6) == 4
            && AnimalHomeMatrixNavigation.ClampOffset(11, delta: 3, count: 20, visible: 8) == 12
            && AnimalHomeMatrixNavigation.ClampOffset(2, delta: -5, count: 20, visible: 8) == 0
            && AnimalHomeMatrixNavigation.VisibleAquariumBoards(520, 168, 8, count: 3) == 3
            && AnimalHomeMatrixNavigation.VisibleAquariumBoards(344, 168, 8, count: 3) == 2
            && AnimalHomeMatrixNavigation.VisibleAquariumBoards(200, 168, 8, count: 3) == 1
            && AnimalHomeMatrixNavigation.GetAquariumTankPosition(0) == (0, 0)
            && AnimalHomeMatrixNavigation.GetAquariumTankPosition(7) == (1, 3)
            && ResidentRegisterVisual.GetActionTile(new Point(11, 2), raised: true) == new Point(11, 3)
            && ResidentRegisterVisual.GetActionTile(new Point(14, 2), raised: true) == new Point(14, 3)
            && ResidentRegisterVisual.GetLayerDepth(2) < 0.0192f
            && ResidentRegisterVisual.GetLayerDepth(2) < 0.0192f
            && rowOrderPreserved
            && AnimalHomeMatrixNavigation.GetBuildingGroup("Deluxe Coop") == AnimalHomeMatrixNavigation.BuildingGroup.Coops
            && AnimalHomeMatrixNavigation.GetBuildingGroup("Big Barn") == AnimalHomeMatrixNavigation.BuildingGroup.Barns
            && AnimalHomeMatrixNavigation.GetBuildingGroup("garnovex.HomesteadFarmhands_Aquarium") == AnimalHomeMatrixNavigation.BuildingGroup.Aquariums
            && AnimalHomeMatrixNavigation.GetBuildingGroup("garnovex.FjordAquarium_Aquarium") == AnimalHomeMatrixNavigation.BuildingGroup.Aquariums
            && AnimalHomeMatrixNavigation.GetBuildingGroup("Slime Hutch") == AnimalHomeMatrixNavigation.BuildingGroup.SlimeHutches
            && AnimalHomeMatrixNavigation.GetBuildingGroup("Custom Animal House") == AnimalHomeMatrixNavigation.BuildingGroup.Other,
            "the resident-home menu bounds matrix scrolling, stacks up to three responsive 4-by-2 Aquarium tank boards, layers the wall register behind an adjacent player, preserves slime row positions across refreshes, and classifies coop, barn, Aquarium, Slime Hutch, and other tabs");
    }

    /// <summary>
    /// Fixes the loop-anchor and plot-mapping results. Starting a loop at day 40 must anchor on
    /// (39, 40), and calling again with the active flag and that anchor must return it unchanged.
    /// GetPlot maps the first row of each 18-row plot: row 0 gives plot 1, row 18 gives plot 2 and
    /// row 198 gives plot 12.
    /// </summary>
    private static void ValidateRepeatingDayPolicy(Validation validation)
    {
        var (day, ticks) = RepeatingDayPolicy.SelectLoopAnchor(40, 41, false, 0, 0);
        validation.Expect(day == 39 && ticks == 40, "repeating-day mode rewinds a new loop exactly once");
        validation.Expect(RepeatingDayPolicy.SelectLoopAnchor(39, 40, true, day, ticks) == (day, ticks),
            "stopping and restarting repeating-day mode on its loop day is idempotent");
        validation.Expect(Enumerable.Range(1, 12).All(plot => RepeatingDayPolicy.GetPlot((plot - 1) * 18, 18, 12) == plot),
            "selective repeating-day progression maps all Main Farm rows to the correct player plot");
        // With the owner set {"1"}, a null owner (a shared location) and owner "1" progress, while
        // owner "2" stays frozen.
        var owners = new HashSet<string>(StringComparer.Ordinal) { "1" };
        validation.Expect(RepeatingDayPolicy.ShouldProgressOwnedLocation(null, owners)
            && RepeatingDayPolicy.ShouldProgressOwnedLocation("1", owners)
            && !RepeatingDayPolicy.ShouldProgressOwnedLocation("2", owners),
            "repeating-day mode advances shared locations and online-owned property while freezing only offline-owned locations");
        // Both results, 11 and 12, are fixed numbers, so any change to the arithmetic of
        // DoorwaySchedule.ReconcileCompletion changes what these cases must expect.
        validation.Expect(DoorwaySchedule.ReconcileCompletion(12, 10, 9, 2) == 11
                && DoorwaySchedule.ReconcileCompletion(16, 10, 10, 2) == 12,
            "Homestead doorway construction preserves remaining work across a rewind and repairs an inflated pending deadline");
    }

    /// <summary>
    /// Checks the main-farm building allow-list against two fixed lists. It then checks that the
    /// live farm holds only plot-keyed generated buildings or allowed types, that every homestead
    /// accepts building placement, and that the premium coop and barn entries are upgrades of the
    /// Deluxe buildings with no build condition. A missing premium entry fails the last check.
    /// </summary>
    private void ValidateBuildingPlacementPolicy(Validation validation, List<GameLocation> homesteadLocations, Farm farm)
    {
        string[] communalUtilities = ["Well", "Stable", "Silo", "Shipping Bin", "Pet Bowl", "Earth Obelisk", "Gold Clock"];
        string[] personalOnly = ["Coop", "Big Coop", "Barn", "Big Barn", "Shed", "Big Shed", "Slime Hutch", "Fish Pond", "Mill", "Greenhouse", "Cabin", "Farmhouse", "garnovex.HomesteadFarmhands_WorkerLodge", "garnovex.FjordAquarium_Aquarium"];
        foreach (string type in communalUtilities)
        {
            validation.Expect(BuildingPatcher.IsAllowedOnMainFarm(type, null), $"main farm permits utility building {type}");
        }

        foreach (string type in personalOnly)
        {
            validation.Expect(!BuildingPatcher.IsAllowedOnMainFarm(type, null), $"main farm rejects Homestead building {type}");
        }

        validation.Expect(farm.buildings.All(building => building.modData.ContainsKey(this.mainFarm.PlotKey) || BuildingPatcher.IsAllowedOnMainFarm(building.buildingType.Value, null)),
            "main farm contains only generated plot infrastructure or utility buildings");
        validation.Expect(homesteadLocations.OfType<Farm>().All(homestead => homestead.IsBuildableLocation()),
            "every Homestead accepts agricultural building placement");
        validation.Expect(Game1.buildingData.TryGetValue("FlashShifter.StardewValleyExpandedCP_PremiumCoop", out StardewValley.GameData.Buildings.BuildingData? premiumCoop)
                && premiumCoop.BuildingToUpgrade == "Deluxe Coop" && premiumCoop.BuildCondition is null
                && Game1.buildingData.TryGetValue("FlashShifter.StardewValleyExpandedCP_PremiumBarn", out StardewValley.GameData.Buildings.BuildingData? premiumBarn)
                && premiumBarn.BuildingToUpgrade == "Deluxe Barn" && premiumBarn.BuildCondition is null,
            "the final Content Patcher Data/Buildings asset exposes premium coops and barns only as Deluxe-building upgrades");
    }

    /// <summary>
    /// Checks per-player plot assignment and home routing. Plot indices must be distinct and match
    /// what MainFarmPlotAssignment stored, a plot swap must be reversible, and the plot-keyed
    /// houses must resolve to eleven distinct native Cabin interiors owned by real farmhands. Then
    /// each plot's facade owner is compared with the persisted owner, and each player's house,
    /// shipping bin, return arrival, bed, exit warp and overnight exit are checked.
    /// </summary>
    private void ValidateAssignments(Validation validation, List<Farmer> players, List<GameLocation> farms, Farm farm)
    {
        validation.Expect(players.Select(this.mainFarm.GetPlotIndex).Distinct().Count() == players.Count,
            $"every eligible player has a distinct persisted Main Farm plot assignment");
        validation.Expect(players.All(player => MainFarmPlotAssignment.TryGet(player, out int stored) && stored == this.mainFarm.GetPlotIndex(player)),
            $"every eligible player's persisted Main Farm assignment matches runtime routing");
        // The swap runs before the per-plot checks and is undone by its own second swap, so when
        // both swaps succeed the later checks see the original layout.
        this.ValidateReversiblePlotMove(validation, farm);
        // Distinct collapses buildings that share one interior, so a shared interior brings the
        // count below eleven.
        Cabin[] nativeHomes = farm.buildings.Where(building => building.modData.ContainsKey(this.mainFarm.PlotKey))
            .Select(building => building.GetIndoors()).OfType<Cabin>().Distinct().ToArray();
        validation.Expect(nativeHomes.Length == 11,
            $"The {11} farmhand plot exteriors resolve to distinct native Cabin homes");
        validation.Expect(nativeHomes.All(cabin => cabin.HasOwner && Game1.GetPlayer(cabin.owner.UniqueMultiplayerID) is not null
                && Game1.getLocationFromName(cabin.owner.homeLocation.Value) == cabin),
            "Every native cabin has a real farmhand record whose canonical home resolves back to that cabin");
        validation.Expect(MainFarmHomeSlots.HasNativeHostSlot(farm),
            "Native cabin discovery makes this save eligible for Stardew's Co-op Host list");
        // For each plot with no persisted owner, the facade must not resolve a proxy owner, and
        // any native Cabin behind it must have no owner or an unclaimed one. For a plot with a
        // persisted owner, the proxy owner's id must match.
        for (int plot = 1; plot <= 12; plot++)
        {
            Building? cabin = this.FindPlotBuilding(farm, plot, "Farmhouse");
            Farmer? persistedOwner = MainFarmPlotAssignment.FindOwner(players, plot);
            Farmer? proxyOwner = null;
            bool proxyMatches = cabin is not null && this.homesteads.TryGetHomeProxyOwner(cabin, out proxyOwner);
            // proxyMatches is true only when TryGetHomeProxyOwner succeeded, so the proxy owner is
            // read only in that case.
            validation.Expect(persistedOwner is null ? !proxyMatches : proxyMatches && proxyOwner!.UniqueMultiplayerID == persistedOwner.UniqueMultiplayerID,
                persistedOwner is null
                    ? $"vacant plot {plot} facade has no label or shared-home owner, even if Homestead {plot} is claimed"
                    : $"plot {plot} facade ownership follows {persistedOwner.Name}'s persisted physical assignment");
            if (persistedOwner is null && cabin?.GetIndoors() is Cabin nativeCabin)
                validation.Expect(!nativeCabin.HasOwner || nativeCabin.owner.isUnclaimedFarmhand,
                    $"vacant plot {plot} facade is bound only to an unclaimed native Cabin");
        }

        foreach (Farmer player in players)
        {
            GameLocation? homestead = this.homesteads.GetOwnedHomestead(player);
            int plot = this.mainFarm.GetPlotIndex(player);
            validation.Expect(homestead is not null, player.Name + " has a homestead");
            validation.Expect(plot is >= 1 and <= 12, player.Name + " has a valid main plot");
            Building? cabin = this.FindPlotBuilding(farm, plot, "Farmhouse");
            Building? shippingBin = this.FindPlotBuilding(farm, plot, "Shipping Bin");
            validation.Expect(cabin is not null, $"plot {plot} has a farmhouse");
            validation.Expect(shippingBin is not null, $"plot {plot} has a shipping bin");
            validation.Expect(cabin is not null && this.homesteads.TryGetHomeProxyOwner(cabin, out Farmer? proxyOwner) && proxyOwner.UniqueMultiplayerID == player.UniqueMultiplayerID,
                $"plot {plot} farmhouse resolves to {player.Name}");
            validation.Expect(cabin is null || !this.mainFarm.IsUnassignedHome(cabin), $"plot {plot} farmhouse is interactable");
            // The stored return arrival must equal the runtime home arrival, so the totem and the
            // scepter both land on the persisted plot.
            validation.Expect(MainFarmReturnArrival.TryGet(farm, player, out Point returnArrival)
                    && returnArrival == this.mainFarm.GetHomeArrival(player),
                $"{player.Name}'s Farm Totem and Return Scepter target persisted Main Farm plot {plot}");
            // The player's home comes from homeLocation when it is set, and otherwise from the
            // game's home lookup.
            GameLocation? playerHome = !string.IsNullOrWhiteSpace(player.homeLocation.Value)
                ? Game1.getLocationFromName(player.homeLocation.Value)
                : Utility.getHomeOfFarmer(player);
            // Cabin derives from FarmHouse, so a native cabin passes the type test; it also needs
            // at least one bed furniture.
            validation.Expect(playerHome is FarmHouse native
                && native.furniture.OfType<BedFurniture>().Any(),
                player.Name + "'s canonical home has a native bed for sleeping and reconnect wake-up");
            // The exit is the first warp out of the home whose target resolves to a Farm, which
            // could be the main farm or a homestead because both use that type. It passes only
            // when it counts as the canonical exterior warp and its redirected door equals the
            // player's main-farm arrival.
            Warp? exitWarp = playerHome?.warps.FirstOrDefault(warp => Game1.getLocationFromName(warp.TargetName) is Farm);
            LocationRequest? doorRequest = exitWarp is null ? null : Game1.getLocationRequest(exitWarp.TargetName);
            Point canonicalDoor;
            validation.Expect(exitWarp is not null && playerHome is not null
                    && this.homeTravel.IsCanonicalHomeExteriorWarp(playerHome, doorRequest, exitWarp.TargetX, exitWarp.TargetY)
                    && this.homeTravel.TryGetDefaultMainFarmHomeExit(player, playerHome, out canonicalDoor) && canonicalDoor == this.mainFarm.GetHomeArrival(player),
                $"{player.Name}'s actual canonical farmhouse exit redirects to main-farm plot {plot}");
            if (exitWarp is not null)
            {
                // The native door request must validate, and afterwards it must no longer count as
                // the current request.
                validation.Expect(OwnedWarpPatcher.ValidateNativeDoorRequest(exitWarp)
                        && !OwnedWarpPatcher.IsCurrentDoorRequest(doorRequest, exitWarp.TargetX, exitWarp.TargetY),
                    $"{player.Name}'s native doorway request matches only its exact target and releases its scope afterward");
                // Sends a direct request for Farm at (6,2) through both pre-warp redirect hooks.
                // The name and coordinates must come back unchanged, so the hooks must not
                // redirect warps that aren't home exits.
                LocationRequest forcedFarm = Game1.getLocationRequest("Farm");
                int x = 6, y = 2;
                this.mainFarm.RedirectBeforeWarp(ref forcedFarm, ref x, ref y);
                this.homeTravel.RedirectHomeExitBeforeWarp(ref forcedFarm, ref x, ref y);
                validation.Expect(forcedFarm.Name == "Farm" && x == 6 && y == 2,
                    $"An explicit Main Farm fixture visit preserves its destination and exact coordinates");
            }
            Farm? livePlayerFarm = homestead as Farm;
            Building? livePlayerHome = livePlayerFarm is null ? null : MainFarmManager.FindPlayerFarmhouse(livePlayerFarm);
            // The homestead farmhouse's human-door point is moved down one row to the tile in
            // front of the door, which the remembered overnight exit must match. When the
            // homestead or house is missing, the point becomes (0,1) and the check fails on the
            // null house.
            Point liveHomeDoor = livePlayerHome?.getPointForHumanDoor() ?? Point.Zero;
            liveHomeDoor.Y++;
            validation.Expect(playerHome is FarmHouse farmHouse
                    && livePlayerHome is not null
                    && this.homeTravel.ValidateRememberedOvernightExit(player, farmHouse, homestead, liveHomeDoor),
                $"{player.Name}'s farmhouse exit preserves its homestead porch across an overnight save");
        }
    }

    /// <summary>
    /// Samples the first object, terrain feature, resource clump and building inside plot 2, swaps
    /// plots 2 and 3, and expects each sample to be the same instance 18 rows lower. A second swap
    /// must put each one back. Example: an object at (10,20) must be found at (10,38) after the
    /// first swap and at (10,20) after the second. A category with no sample in plot 2 is skipped.
    /// </summary>
    private void ValidateReversiblePlotMove(Validation validation, Farm farm)
    {
        const int sourceYOffset = 18;
        // FirstOrDefault on a pair sequence yields a default pair with a null Value when nothing
        // matches, which is how the checks below recognise an empty sample.
        KeyValuePair<Vector2, StardewValley.Object> sourceObject = farm.objects.Pairs.FirstOrDefault(pair => IsInPlot(pair.Key, 2));
        KeyValuePair<Vector2, TerrainFeature> sourceTerrain = farm.terrainFeatures.Pairs.FirstOrDefault(pair => IsInPlot(pair.Key, 2));
        ResourceClump? sourceResource = farm.resourceClumps.FirstOrDefault(item => IsInPlot(item.Tile, 2));
        Building? sourceBuilding = farm.buildings.FirstOrDefault(item => IsInPlot(new Vector2(item.tileX.Value, item.tileY.Value), 2));
        bool firstSwap = this.mainFarm.TrySwapPlotState(farm, 2, 3, out string firstDetail);
        // Objects and terrain are looked up at the shifted key and compared by reference. Clumps
        // and buildings are checked by their own tile after the swap, and clumps must also be on
        // row 36 or below, the first row of plot 3.
        bool movedState = firstSwap && (sourceObject.Value is null || farm.objects.TryGetValue(sourceObject.Key + new Vector2(0, sourceYOffset), out StardewValley.Object? movedObject) && ReferenceEquals(movedObject, sourceObject.Value))
            && (sourceTerrain.Value is null || farm.terrainFeatures.TryGetValue(sourceTerrain.Key + new Vector2(0, sourceYOffset), out TerrainFeature? movedTerrain) && ReferenceEquals(movedTerrain, sourceTerrain.Value))
            && (sourceResource is null || sourceResource.Tile.Y >= 36 && IsInPlot(sourceResource.Tile, 3))
            && (sourceBuilding is null || IsInPlot(new Vector2(sourceBuilding.tileX.Value, sourceBuilding.tileY.Value), 3));
        // This fallback message stays when the first swap failed, because the second swap isn't
        // attempted and never writes its out parameter.
        string restoreDetail = "the first swap failed";
        bool restored = firstSwap && this.mainFarm.TrySwapPlotState(farm, 2, 3, out restoreDetail);
        bool exactRestore = restored && (sourceObject.Value is null || farm.objects.TryGetValue(sourceObject.Key, out StardewValley.Object? restoredObject) && ReferenceEquals(restoredObject, sourceObject.Value))
            && (sourceTerrain.Value is null || farm.terrainFeatures.TryGetValue(sourceTerrain.Key, out TerrainFeature? restoredTerrain) && ReferenceEquals(restoredTerrain, sourceTerrain.Value))
            && (sourceResource is null || IsInPlot(sourceResource.Tile, 2))
            && (sourceBuilding is null || IsInPlot(new Vector2(sourceBuilding.tileX.Value, sourceBuilding.tileY.Value), 2));
        validation.Expect(firstSwap, "the native Main Farm plot-state adapter accepts the fixture plots" + (firstSwap ? string.Empty : ": " + firstDetail));
        validation.Expect(movedState, "objects, terrain, clumps, and buildings retain identity while translating to the destination plot");
        validation.Expect(restored && exactRestore, "a second native plot swap restores every sampled identity and coordinate" + (restored ? string.Empty : ": " + restoreDetail));
    }

    /// <summary>
    /// Checks personal farm-event selection, then runs every homestead through every access level
    /// for every eligible player. In the expected model, the host and the owner are privileged.
    /// Other players may visit unless the level is Private and may modify only at Communal. Item
    /// and seed placement is denied exactly when modifying is not allowed.
    /// </summary>
    private void ValidateAccessMatrix(Validation validation, List<Farmer> players, List<GameLocation> farms)
    {
        validation.Expect(this.mainFarm.CanSelectPersonalFarmEvent(Game1.getFarm(), "DalroVelValidation.OrdinaryFarmEvent"),
            "the communal Main Farm retains ordinary Farm events after Homestead unlocks");
        validation.Expect(!this.mainFarm.CanSelectPersonalFarmEvent(Game1.getFarm(), "65/H")
                && !this.mainFarm.CanSelectPersonalFarmEvent(Game1.getFarm(), "897405/H")
                && !this.mainFarm.CanSelectPersonalFarmEvent(Game1.getFarm(), "1590166/H"),
            "the communal Main Farm rejects every Homestead-only cave/pet event");
        foreach (GameLocation homestead in farms)
        {
            // Personal events are expected only on a homestead owned by the local player, and only
            // once that player has unlocked the destination. The two numbered events must stay
            // selectable on every homestead.
            validation.Expect(this.mainFarm.CanSelectPersonalFarmEvent(homestead, "DalroVelValidation.PersonalFarmEvent")
                    == (MainFarmManager.HasUnlockedPersonalFarmEventDestination(Game1.player)
                        && this.homesteads.GetOwnerId(homestead) == Game1.player.UniqueMultiplayerID.ToString()),
                homestead.NameOrUniqueName + " selects personal farm cutscenes only for its local owner after the doorway unlock");
            validation.Expect(this.mainFarm.CanSelectPersonalFarmEvent(homestead, "558291/") && this.mainFarm.CanSelectPersonalFarmEvent(homestead, "558292/"),
                homestead.NameOrUniqueName + " preserves native global location events for visitors");
            Farmer? owner = players.FirstOrDefault(player => this.homesteads.GetOwnerId(homestead) == player.UniqueMultiplayerID.ToString());
            // The original level is captured before the loop and restored in finally, so an
            // exception leaves the save's access level as it was.
            HomesteadAccessLevel original = this.homesteads.GetAccessLevel(homestead);
            try
            {
                foreach (HomesteadAccessLevel level in Enum.GetValues<HomesteadAccessLevel>())
                {
                    this.homesteads.SetAccessLevelForValidation(homestead, level);
                    foreach (Farmer guest in players)
                    {
                        bool privileged = guest == Game1.MasterPlayer || guest == owner;
                        bool canVisit = privileged || level != HomesteadAccessLevel.Private;
                        bool canModify = privileged || level == HomesteadAccessLevel.Communal;
                        validation.Expect(this.homesteads.CanVisit(homestead, guest) == canVisit, $"{guest.Name} visit permission on {homestead.Name} at {level}");
                        validation.Expect(this.homesteads.CanModify(homestead, guest) == canModify, $"{guest.Name} modify permission on {homestead.Name} at {level}");
                        validation.Expect(BuildingPatcher.IsPlacementDeniedForPlayer(homestead, guest) == !canModify,
                            $"{guest.Name} item/seed placement policy on {homestead.Name} at {level}");
                    }
                }
            }
            finally
            {
                this.homesteads.SetAccessLevelForValidation(homestead, original);
            }
        }
    }

    /// <summary>
    /// Every eligible player, host or fixture, must be allowed to place items on the shared main
    /// farm.
    /// </summary>
    private static void ValidateMainFarmCommunalAccess(Validation validation, List<Farmer> players, Farm farm)
    {
        foreach (Farmer player in players)
        {
            validation.Expect(!BuildingPatcher.IsPlacementDeniedForPlayer(farm, player),
                player.Name + " can place items anywhere on the communal main farm");
        }
    }

    /// <summary>
    /// The main farm must have no greenhouse, pet bowl or pet. Each homestead must be a Farm with a
    /// farmhouse, a greenhouse, a pet bowl and a Grandpa shrine anchor, and must have neither an
    /// outdoor spouse patio anchor nor a cached patio corner. A homestead that isn't a Farm records
    /// one failure and skips its remaining checks.
    /// </summary>
    private void ValidateInfrastructure(Validation validation, List<GameLocation> farms, Farm main)
    {
        validation.Expect(!main.buildings.Any(IsGreenhouse), "main farm has no greenhouse");
        validation.Expect(!main.buildings.Any(IsPetBowl), "main farm has no pet bowl");
        validation.Expect(!main.characters.OfType<Pet>().Any(), "main farm has no resident pet");
        foreach (GameLocation location in farms)
        {
            Farm? homestead = location as Farm;
            validation.Expect(homestead is not null, location.Name + " is a Farm");
            if (homestead is null)
                continue;

            validation.Expect(homestead.buildings.Any(building => building.buildingType.Value == "Farmhouse"), homestead.Name + " has a farmhouse");
            validation.Expect(homestead.buildings.Any(IsGreenhouse), homestead.Name + " has a greenhouse");
            validation.Expect(homestead.buildings.Any(IsPetBowl), homestead.Name + " has a pet bowl");
            validation.Expect(!homestead.Map.Properties.ContainsKey("SpouseAreaLocation"), homestead.Name + " has no outdoor spouse patio map anchor");
            validation.Expect(!homestead.mapSpouseAreaCorner.HasValue, homestead.Name + " has no cached outdoor spouse patio coordinate");
            validation.Expect(homestead.spousePatioSpot == HomesteadManager.HomesteadSpouseActivitySpot, homestead.Name + " keeps its spouse activity on the undecorated yard");
            validation.Expect(homestead.Map.Properties.ContainsKey("GrandpaShrineLocation"), homestead.Name + " has a Grandpa shrine anchor");
        }
    }

    /// <summary>
    /// Each plot repeats the same exits shifted by 18 rows. For plot 2 (offset 18) that means two
    /// Backwoods warps on row 21 at x 30–31, one BusStop warp at (38,28), two Woods warps on row 35
    /// at x 15–16 landing at (67,7), and two Forest warps on row 35 at x 30–31. Counts must be
    /// exact, so a duplicate warp also fails.
    /// </summary>
    private static void ValidateMainFarmWarps(Validation validation, Farm farm)
    {
        for (int plot = 1; plot <= 12; plot++)
        {
            int yOffset = (plot - 1) * 18;
            int northWarps = farm.warps.Count(warp => warp.Y == 3 + yOffset && warp.X is >= 30 and <= 31
                && string.Equals(warp.TargetName, "Backwoods", StringComparison.Ordinal));
            validation.Expect(northWarps == 2, $"plot {plot} north exit is inside the cave mouth");
            int eastWarps = farm.warps.Count(warp => warp.Y == 10 + yOffset && warp.X == 38 && string.Equals(warp.TargetName, "BusStop", StringComparison.Ordinal));
            validation.Expect(eastWarps == 1, $"plot {plot} east exit matches the one-tile passage");
            int secretWoodsWarps = farm.warps.Count(warp => warp.Y == 17 + yOffset && warp.X is >= 15 and <= 16
                && string.Equals(warp.TargetName, "Woods", StringComparison.Ordinal) && warp.TargetX == 67
                && warp.TargetY == 7);
            validation.Expect(secretWoodsWarps == 2,
                $"plot {plot} Secret Woods exit targets SVE's north clearing entrance");
            int southWarps = farm.warps.Count(warp => warp.Y == 17 + yOffset && warp.X is >= 30 and <= 31
                && string.Equals(warp.TargetName, "Forest", StringComparison.Ordinal));
            validation.Expect(southWarps == 2, $"plot {plot} south exit is on the lowest row");
        }
    }

    /// <summary>
    /// Counts starter growth inside each plot's interior, x 1–36 and rows 1–16 of the plot. It
    /// expects exactly 48 mature trees of the three listed types and 96 objects from the debris id
    /// list. The north corridor must be marked no-spawn and hold no trees, debris or overlapping
    /// clumps, and fixed clumps must sit at the listed tiles, given relative to the plot.
    /// </summary>
    private void ValidateGrowthAndObstacles(Validation validation, Farm farm)
    {
        string[] treeTypes = [Tree.bushyTree, Tree.leafyTree, Tree.pineTree];
        string[] debrisIds = ["(O)294", "(O)295", "(O)343", "(O)450"];
        for (int plot = 1; plot <= 12; plot++)
        {
            int yOffset = (plot - 1) * 18;
            // Example: plot 3 (offset 36) covers rows 37 through 52. Rows 36 and 53 are border
            // rows and are left out of the counts.
            bool InPlot(Vector2 tile) => tile.X is >= 1 and <= 36 && tile.Y >= yOffset + 1 && tile.Y <= yOffset + 16;
            List<Tree> trees = farm.terrainFeatures.Pairs.Where(pair => InPlot(pair.Key)).Select(pair => pair.Value).OfType<Tree>().ToList();
            int debris = farm.objects.Pairs.Count(pair => InPlot(pair.Key) && debrisIds.Contains(pair.Value.QualifiedItemId));
            validation.Expect(trees.Count == 48, $"plot {plot} has 48 mature trees (actual {trees.Count})");
            validation.Expect(trees.All(tree => tree.growthStage.Value >= Tree.treeStage), $"plot {plot} trees are mature");
            validation.Expect(trees.All(tree => treeTypes.Contains(tree.treeType.Value)), $"plot {plot} trees are oak/maple/pine only");
            validation.Expect(debris == 96, $"plot {plot} has 96 debris (actual {debris})");
            // The corridor spans x 29–31 and rows 1–6 of the plot. Clumps are tested by their
            // whole footprint, so a 2-by-2 clump with its corner at x 28 still overlaps.
            Rectangle corridor = new(29, 1 + yOffset, 3, 6);
            validation.Expect(Enumerable.Range(corridor.Top, corridor.Height).SelectMany(y => Enumerable.Range(corridor.Left, corridor.Width).Select(x => new Vector2(x, y))).All(tile => farm.IsNoSpawnTile(tile, "All", false)),
                $"plot {plot} north entrance prevents future natural spawns");
            validation.Expect(!farm.terrainFeatures.Pairs.Any(pair => pair.Value is Tree && corridor.Contains(pair.Key.ToPoint())), $"plot {plot} north entrance has no trees");
            validation.Expect(!farm.objects.Pairs.Any(pair => debrisIds.Contains(pair.Value.QualifiedItemId) && corridor.Contains(pair.Key.ToPoint())), $"plot {plot} north entrance has no debris");
            validation.Expect(!farm.resourceClumps.Any(clump => new Rectangle((int)clump.Tile.X, (int)clump.Tile.Y, clump.width.Value, clump.height.Value).Intersects(corridor)), $"plot {plot} north entrance has no resource clumps");
            // Both the sheet index and the exact top-left tile must match, with the plot offset
            // added to the row.
            validation.Expect(HasClump(farm, 602, 15, 15 + yOffset), $"plot {plot} has the unclipped secret log");
            foreach (Point corner in new Point[] { new(32, 3), new(35, 3), new(32, 7), new(35, 7) })
            {
                validation.Expect(HasClump(farm, 672, corner.X, corner.Y + yOffset), $"plot {plot} boulder corner {corner.X},{corner.Y}");
            }

            foreach (Point corner in new Point[] { new(31, 11), new(35, 11), new(31, 15), new(35, 15) })
            {
                validation.Expect(HasClump(farm, 600, corner.X, corner.Y + yOffset), $"plot {plot} stump corner {corner.X},{corner.Y}");
            }
        }
    }

    /// <summary>
    /// Checks collision on the live main farm: x 1–4 must be passable on every row from 4 to 213,
    /// linking all plots. In each plot, a west-path tile must accept placement, the four exit tiles
    /// must be passable, and the first water tile found must refuse placement. Each homestead needs
    /// at least one tile found by FindPlaceableGround.
    /// </summary>
    private void ValidatePhysicalPlacement(Validation validation, List<GameLocation> farms, Farm farm)
    {
        // Range(4, 210) yields rows 4 through 213, so on the 216-row map the corridor check leaves
        // out the top four rows and the bottom two.
        validation.Expect(Enumerable.Range(4, 210).SelectMany(y => Enumerable.Range(1, 4)
            .Select(x => new Vector2(x, y))).All(farm.isTilePassable), $"the main farm's four-tile west corridor remains collision-free between all {12} plots");
        for (int plot = 1; plot <= 12; plot++)
        {
            int yOffset = (plot - 1) * 18;
            Vector2 inPlotPlaceable = new(2, 9 + yOffset);
            validation.Expect(farm.isTilePlaceable(inPlotPlaceable), $"plot {plot} west path permits item placement");
            // These are the first warp tiles of the exits checked in ValidateMainFarmWarps; plot 1
            // uses (30,3), (38,10), (15,17) and (30,17).
            Vector2[] exits = [new(30, 3 + yOffset), new(38, 10 + yOffset), new(15, 17 + yOffset), new(30, 17 + yOffset)];
            validation.Expect(exits.All(farm.isTilePassable), $"plot {plot} has collision-free north, east, Secret Woods, and south exits");
            Vector2 water = FindWater(farm, yOffset);
            // FindWater returns Vector2.Zero when the plot has no water, which fails here. Its
            // scan starts at x 1 and row offset + 1, so (0,0) is never a real result.
            validation.Expect(water != Vector2.Zero && !farm.isTilePlaceable(water), $"plot {plot} water rejects item placement");
        }
        foreach (var homestead in farms.OfType<Farm>())
        {
            Vector2 placeable = FindPlaceableGround(homestead);
            validation.Expect(placeable != Vector2.Zero, homestead.Name + " has physically placeable ground");
        }
    }

    /// <summary>
    /// Compares the plot key's stored text with the plot number and the building type ignoring
    /// case. Returns the first match or null, so unlike the Single lookup in AddPlayers it doesn't
    /// throw on duplicates.
    /// </summary>
    private Building? FindPlotBuilding(Farm farm, int plot, string type)
        => farm.buildings.FirstOrDefault(building => building.modData.TryGetValue(this.mainFarm.PlotKey, out string? value)
            && value == plot.ToString() && string.Equals(building.buildingType.Value, type, StringComparison.OrdinalIgnoreCase));

    private static bool HasClump(Farm farm, int index, int x, int y) => farm.resourceClumps.Any(clump => clump.parentSheetIndex.Value == index && clump.Tile == new Vector2(x, y));

    /// <summary>
    /// Plots are half-open 18-row bands starting at (plot − 1) × 18, limited to columns 5 through
    /// 38. Example: plot 2 covers rows 18–35, so (5,18) is inside while (4,20) and (10,36) are not.
    /// </summary>
    internal static bool IsInPlot(Vector2 tile, int plot) => tile.X >= 5 && tile.X < 39 && tile.Y >= (plot - 1) * 18 && tile.Y < plot * 18;

    /// <summary>
    /// Scans a plot's interior row by row, x 1–36 and rows offset + 1 through offset + 16, and
    /// returns the first water tile.
    /// </summary>
    private static Vector2 FindWater(Farm farm, int yOffset)
    {
        for (int y = yOffset + 1; y <= yOffset + 16; y++)
            for (int x = 1; x <= 36; x++)
                if (farm.isWaterTile(x, y))
                    return new Vector2(x, y);

        return Vector2.Zero;
    }

    /// <summary>
    /// Scans the whole map row by row, using the first layer's size, and returns the first tile
    /// that has a Back tile, no Buildings tile, no water, no object and no terrain feature. Returns
    /// Vector2.Zero when no tile qualifies. It uses only these map and collection tests, not the
    /// game's own placement rules.
    /// </summary>
    private static Vector2 FindPlaceableGround(GameLocation location)
    {
        for (int y = 0; y < location.Map.Layers[0].LayerHeight; y++)
        {
            for (int x = 0; x < location.Map.Layers[0].LayerWidth; x++)
            {
                Vector2 tile = new(x, y);
                if (location.Map.GetLayer("Back")?.Tiles[x, y] is not null
                    && location.Map.GetLayer("Buildings")?.Tiles[x, y] is null
                    && !location.isWaterTile(x, y)
                    && !location.Objects.ContainsKey(tile)
                    && !location.terrainFeatures.ContainsKey(tile))
                    return new Vector2(x, y);
            }
        }
        return Vector2.Zero;
    }

    /// <summary>
    /// The fixture list is captured before ResetFixtureRoster removes the records, so the logged
    /// count matches what was removed. Reconciliation then reassigns homesteads and infrastructure
    /// without the fixtures and sends the new ownership snapshot.
    /// </summary>
    private void Cleanup()
    {
        List<Farmer> fixtures = this.GetFixturePlayers();
        ResetFixtureRoster();
        this.homesteads.EnsurePlayerAssignments();
        this.homesteads.EnsurePlayerInfrastructure();
        this.mainFarm.EnsureLayout();
        this.homesteads.SendOwnershipSnapshot(null, default);
        this.monitor.Log($"Removed {fixtures.Count} QuantumFarm fixture player(s) and reconciled assignments.", LogLevel.Info);
    }

    /// <summary>
    /// Scans both standalone Cabin locations and the cabin interiors of farm buildings, so a cabin
    /// reachable only through its building is also unbound. It then removes each tagged record from
    /// otherFarmers and farmhandData.
    /// </summary>
    private static void ResetFixtureRoster()
    {
        // Remove native cabin bindings before fixture Co-op exteriors or hosts are deleted.
        foreach (Cabin cabin in Game1.locations.OfType<Cabin>().Where(cabin => IsFixture(cabin.owner)))
            cabin.farmhandReference.Value = null;
        foreach (Building building in Game1.getFarm().buildings)
        {
            if (building.GetIndoors() is Cabin cabin && IsFixture(cabin.owner))
                cabin.farmhandReference.Value = null;
        }

        // ToArray takes a snapshot of the tagged records, so removing them from farmhandData
        // doesn't change the collection being enumerated.
        foreach (Farmer fixture in Game1.netWorldState.Value.farmhandData.Values.Where(IsFixture).ToArray())
        {
            Game1.otherFarmers.Remove(fixture.UniqueMultiplayerID);
            Game1.netWorldState.Value.farmhandData.Remove(fixture.UniqueMultiplayerID);
        }
    }

    /// <summary>
    /// Includes the host and farmhands, filtered by homestead eligibility and deduplicated by
    /// multiplayer id, so one farmer listed twice counts once.
    /// </summary>
    private List<Farmer> EligiblePlayers() => Game1.getAllFarmers().Where(HomesteadManager.IsEligibleHomesteadPlayer).DistinctBy(player => player.UniqueMultiplayerID).ToList();

    /// <summary>
    /// Reads saved farmhand records, so it finds fixtures whether or not they are online.
    /// </summary>
    private List<Farmer> GetFixturePlayers() => Game1.netWorldState.Value.farmhandData.Values.Where(IsFixture).ToList();

    /// <summary>
    /// Accepts null, so a cabin with no owner gives false.
    /// </summary>
    private static bool IsFixture(Farmer? farmer) => farmer?.modData.ContainsKey(FixtureKey) == true;

    /// <summary>
    /// Matches either by runtime type or by any building type containing "Greenhouse" ignoring
    /// case, so greenhouse types whose name contains that word count too.
    /// </summary>
    private static bool IsGreenhouse(Building building) => building is GreenhouseBuilding || building.buildingType.Value?.Contains("Greenhouse", StringComparison.OrdinalIgnoreCase) == true;

    private static bool IsPetBowl(Building building) => building is PetBowl || string.Equals(building.buildingType.Value, "Pet Bowl", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Tally shared by every check in one run. Expect never throws or stops on failure. It counts
    /// each result, keeps failing descriptions in order for the result dictionary, and logs each
    /// failure as it happens, so later checks still run.
    /// </summary>
    private sealed class Validation
    {
        private readonly IMonitor monitor;

        internal int Passed
        {
            get;
            private set;
        }

        internal int Failed
        {
            get;
            private set;
        }

        internal List<string> Failures
        {
            get;
        } = [];

        internal Validation(IMonitor monitor)
        {
            this.monitor = monitor;
        }

        internal void Expect(bool result, string description)
        {
            if (result)
            {
                this.Passed++;
            }
            else
            {
                this.Failed++;
                this.Failures.Add(description);
                this.monitor.Log("[FAIL] " + description, LogLevel.Error);
            }
        }
    }
}
