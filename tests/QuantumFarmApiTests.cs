/*
 * Drives QuantumFarm through the host on a new save of its farm type, mostly by typing api lines
 * that call its public API and reading the [API] lines it prints. The tests cover the validation
 * suites and their dependencies, exporting and restoring an owned homestead, several world fixes,
 * and the luck skill's experience curve, professions and nightly effects. They also cover
 * ready-check rosters between host and farmhand, the morning countdown screen, house labels seen
 * in a screenshot, and where a player ends up after a festival or event.
 */
namespace QuantumFarm.Tests;

public class QuantumFarmApiTests
{
    private const string Api = "api dortatro.QuantumFarm";

    /// <summary>
    /// Builds the five calls of one suite in this order: Preflight, Setup, Update, Verify, then
    /// Cleanup.
    /// </summary>
    private static string[] Suite(string suite) => new[] { "Preflight", "Setup", "Update", "Verify" }.Select(m => $"{Api} {m} {suite}").Append($"{Api} Cleanup {suite}").ToArray();

    [Fact]
    public void SuitesRunThroughTheApiAndReportTheirGaps()
    {
        var host = HostRun.QuantumFarm();
        host.Run(new[] { $"{Api} GetTestSuiteIds", $"{Api} GetTestDependencies construction", "hs_warp 1" }
            .Concat(Suite("construction")).Concat(Suite("world")).Concat(Suite("progression")).Concat(Suite("travel")).ToArray());
        Assert.Contains("[API] GetTestSuiteIds returned [world, quantumfarm, farmhands, construction, progression, farmhands.automation, travel]", host.Output);
        Assert.Contains("[API] GetTestDependencies returned [farmhands]", host.Output);
        // The construction suite's calls come first, so the first State lines are its own.
        string[] states = host.Lines("[API] State=");
        Assert.Equal("[API] State=PASSED", states[3]); // construction: FarmMover moved the homestead's buildings
        // world: every failure left names SVE content, which is an outside mod not installed here
        Assert.All(host.Lines("[ERROR QuantumFarm] [FAIL]"), line => Assert.Matches("SVE|Custom_GrandpasShed", line));
        // Progression and travel report what they could not reach through messages and failure
        // lines, and no command fails outright.
        Assert.Contains("[API] AllProfessions.Message=Owned profession validation API was unavailable.", host.Output);
        Assert.Contains("[API] Failures=CabinStyles: Could not load file or assembly", host.Output);
        Assert.Contains("[API] Verify failed: Owned travel validation method Verify isn't available.", host.Output);
        Assert.DoesNotContain("command failed", host.Output);
    }

    [Fact]
    public void OwnedHomesteadRoundTripsThroughThePayload()
    {
        var host = HostRun.QuantumFarm();
        // The chest, the Coop with its mod data, and then the export kept as $home. The Shed is
        // built after the export, so replacing the homestead from $home removes it and brings back
        // the Coop, its data and the chest.
        host.Run("hs_warp 1", "chest Homestead1 60 22 388 5", "build Coop 50 20 6 3", "moddata 50 20 test.key hello",
            $"keep home dortatro.QuantumFarm ExportOwnedHomestead 1", $"{Api} ValidateOwnedHomesteadPayload 1 $home",
            "build Shed 40 30 7 3", $"{Api} ReplaceOwnedHomestead 1 $home", "hs_warp 1", "buildings", "chest Homestead1 60 22",
            "damage home", $"{Api} ValidateOwnedHomesteadPayload 1 $home", $"{Api} DescribeOwnedHomestead 1", $"{Api} DescribeMorningWakePolicy",
            "farmhand Bob", "keep cabin dortatro.QuantumFarm ExportOwnedHomestead 2", $"{Api} ValidateOwnedHomesteadPayload 2 $cabin");
        // the host's payload, the damaged one, then a farmhand's, whose home is a cabin
        Assert.Equal(new[] { "", "QuantumFarm homestead payload digest mismatch.", "" }, host.Lines("[API] ValidateOwnedHomesteadPayload returned ").Select(l => l["[API] ValidateOwnedHomesteadPayload returned ".Length..]));
        // The replace call returns a 64-digit lowercase hex string.
        Assert.Matches(@"\[API\] ReplaceOwnedHomestead returned [0-9a-f]{64}", host.Output);
        Assert.Contains("[Building] Coop at Homestead1 50,20 (6x3), construction 0 days; test.key=hello", host.Output);
        Assert.DoesNotContain("[Building] Shed at Homestead1", host.Output);
        Assert.Contains("[Chest] Homestead1 60,22: (O)388 Wood x5", host.Output);
        Assert.Contains("[API] caveName=HomesteadCave1", host.Output);
        Assert.Contains("[API] TimeoutSeconds=30", host.Output);
    }

    [Fact]
    public void LightningCrowsWeedsAndTheSmallFixes()
    {
        var host = HostRun.QuantumFarm();
        // A storm night, then a lightning rod placed at 60,25 and the clock run to midnight. Next,
        // an 8x8 field of 64 crops is followed over nights before and after the Scarecrow recipe
        // is learnt. Then comes an 80x16 field on homestead 2, followed by the smaller checks.
        host.Run("weather Storm", "endday", "hs_warp 1", "give (BC)9", "place (BC)9 60 25", "time 2400", "objects Homestead1",
            "plant 745 40 30 8 8 3", "endday", "crops Homestead1", "learnrecipe Scarecrow", "endday", "endday", "crops Homestead1",
            "hs_warp 2", "plant 745 0 0 80 16 3", "endday", "terrain Homestead2",
            "eventseen 992553", "ticks 120", "recipes", "farmselect", "addlocation Custom_JenkinsHouse", "schedule Victor");
        Assert.Contains("[Object] Lightning Rod at Homestead1 60,25 holding Battery Pack", host.Output);
        string[] crops = host.Lines("[Crops] Homestead1");
        Assert.StartsWith("[Crops] Homestead1: 64 crops", crops[0]); // no crows before anyone knows the Scarecrow recipe
        Assert.DoesNotContain("64 crops", crops[1]); // each crow comes at 30 %: the save's second night brings one
        // 1280 is the 80 x 16 planted field, all of it still tilled.
        Assert.Matches(@"\[Terrain\] Grass \d+, HoeDirt 1280", host.Output); // weeds only beside the full field
        Assert.Contains("[Player] crafting recipes: Scarecrow, Furnace", host.Output);
        Assert.Contains("[Menu] farm type ModFarm_FrontierFarm: icon 44x40, source 44x40, scale 2", host.Output);
        Assert.Contains("[Schedule] spring: 900 Custom_JenkinsHouse 5 6 2", host.Output);
        Assert.DoesNotContain("failed", host.Output);
    }

    [Fact]
    public void LuckExperienceLevelsProfessionScreenAndSkillsRow()
    {
        var host = HostRun.QuantumFarm();
        // The sync to 3000 raises luck to level 5, so that night's first screen is the luck
        // profession choice, shown before the save screen.
        host.Run("warp Farm 20 20", "dig 20 21", "treasure", "skills", $"{Api} ApplyLuckExperienceSync 3000", "skills",
            $"{Api} DescribeMultiplayerLuckState", "endnight", $"{Api} DescribeMultiplayerLuckState", "skillspage");
        Assert.Contains("[Player] experience 0,0,0,0,0,35; luck level 0", host.Output); // 25 from the spot, 10 from the treasure
        Assert.Contains("[Player] experience 0,0,0,0,0,3000; luck level 5", host.Output);
        string[] night = host.Lines("[Menu] night screen");
        Assert.Equal(new[] { "[Menu] night screen LuckProfessionMenu: Gambler, Assistant", "[Menu] night screen SaveGameMenu" }, night);
        Assert.Contains("[Night] daily luck 0.054; farm event none", host.Output); // the night's roll, from the save and the day
        Assert.Equal(new[] { "[API] DailyLuck=0", "[API] DailyLuck=0.064" }, host.Lines("[API] DailyLuck=")); // the Gambler's better luck next morning
        // Six rows: the five skills and Luck, the last at y 394.
        Assert.Equal(6, host.Lines("[Menu] skill row").Length);
        Assert.Contains("[Menu] skill row 5 at y 394", host.Output);
        Assert.DoesNotContain("failed", host.Output);
    }

    [Fact]
    public void LuckProfessionsActEachNight()
    {
        var host = HostRun.QuantumFarm();
        // Both player-data entries are set before any night, and the script then runs four nights,
        // each followed by a luck description.
        host.Run(new[] { "playerdata dortatro.QuantumFarm/AllLuckProfessions5 1", "playerdata dortatro.QuantumFarm/AllLuckProfessions10 1",
            "gift Robin Lewis Pierre Emily Abigail", "mailtomorrow ccPantry" }.Concat(Enumerable.Repeat(new[] { "endday", $"{Api} DescribeMultiplayerLuckState" }, 4).SelectMany(l => l)).ToArray());
        // SpiritChild: one of today's five gifts moved the junimos at the night's start
        Assert.Equal("[HUD] The junimos grew your grass and repaired your fences!", Assert.Single(host.Lines("[HUD] The junimos")));
        // ShootingStar: the stand-in's own pick brings no event; the bonus pick finds the pantry's
        Assert.Equal("[Night] daily luck 0.054; farm event WorldChangeEvent 1", host.Lines("[Night]")[0]);
        // The fourth word of each [Night] line is the luck value, with its semicolon trimmed, so
        // "daily luck 0.054;" gives 0.054.
        Assert.Equal(new[] { "0.054", "-0.042", "0.064", "-0.032" }, host.Lines("[Night] daily luck ").Select(l => l.Split(' ')[3].TrimEnd(';')));
        // the nights' rolls, then the Gambler's +0.01, FortuneTeller's floor of 0 on a bad day and Lucky's 0.12 on its day
        Assert.Equal(new[] { "0.064", "0", "0.074", "0.12" }, host.Lines("[API] DailyLuck=").Select(l => l["[API] DailyLuck=".Length..]));
        Assert.DoesNotContain("failed", host.Output);
    }

    [Fact]
    public void ReadyCheckRosterOnTheHostAndTheFarmhand()
    {
        var host = HostRun.QuantumFarm();
        // The host's roster is read twice: after it readies alone (1/2), and 60 ticks after Bob
        // has readied too (2/2).
        host.Run("farmhand Bob", "readycheck festivalStart", "ticks 120", "readymessage",
            "as Bob readycheck festivalStart", "as Bob ticks 120", "as Bob readymessage", "ticks 60", "readymessage");
        Assert.Contains("[Dialogue] 1/2 ready | Bob — Waiting | Host — Ready", host.Output);
        Assert.Contains("[Bob] [Dialogue] 2/2 ready | Bob — Ready | Host — Ready", host.Output); // through the roster request and reply
        // Bob's own printed lines are removed, so this match can only be the host's 2/2 roster.
        Assert.Contains("[Dialogue] 2/2 ready | Bob — Ready | Host — Ready", host.Output.Replace("[Bob] [Dialogue]", ""));
        Assert.DoesNotContain("failed", host.Output);
    }

    [Fact]
    public void LuckLevelCurveThroughTheExperienceSync()
    {
        var host = HostRun.QuantumFarm();
        // Syncs of 99, 100, 50, 14999 and 15000 test both sides of the level 1 and level 10
        // thresholds, and the 50 leaves the experience at 100.
        host.Run($"{Api} ApplyLuckExperienceSync 99", "skills", $"{Api} ApplyLuckExperienceSync 100", "skills",
            $"{Api} ApplyLuckExperienceSync 50", "skills", $"{Api} ApplyLuckExperienceSync 14999", "skills", $"{Api} ApplyLuckExperienceSync 15000", "skills");
        // the code's curve: level 1 from 100 XP, level 10 from 15,000; a sync never lowers the experience
        Assert.Equal(new[] { "99; luck level 0", "100; luck level 1", "100; luck level 1", "14999; luck level 9", "15000; luck level 10" },
            host.Lines("[Player] experience 0,0,0,0,0,").Select(l => l["[Player] experience 0,0,0,0,0,".Length..]));
    }

    [Theory]
    [InlineData("", "Custom_OliviaCellar")] // no Jenkins house to send him to
    [InlineData("Custom_JenkinsHouse Custom_OliviaCellar", "Custom_OliviaCellar")] // the cellar is there
    [InlineData("Custom_JenkinsHouse", "Custom_JenkinsHouse")]
    public void VictorsScheduleIsRewrittenOnlyWhereTheCellarIsMissing(string locations, string expected)
    {
        var host = HostRun.QuantumFarm();
        // Each name becomes an addlocation command before Victor's schedule is printed, and an
        // empty string adds none.
        host.Run(locations.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(l => "addlocation " + l).Append("schedule Victor").ToArray());
        Assert.Contains($"[Schedule] spring: 900 {expected} 5 6 2", host.Output);
    }

    [Fact]
    public void MorningCountdownShowsAJokeThenAdvancesTheNightScreens()
    {
        var host = HostRun.QuantumFarm();
        // Two farmhands and the host each run the morning with a time in seconds, and Bob also
        // advances one night screen. The drawn text and a screenshot then record what the
        // countdown shows.
        host.Run("farmhand Bob", "farmhand Cid", "as Bob morning 0.1", "as Bob nightnext", "as Cid morning 0.1", "morning 32", "drawntext", $"screenshot {host.GamePath}/shot.png");
        string[] screens = host.Lines("[Menu] night screen");
        Assert.Equal("[Menu] night screen ShippingMenu at 0s", screens[0]);
        // After ShippingMenu at 0s, each later screen line must name its menu once at 30 or 31
        // seconds: two level-up screens, then the save screen.
        Assert.Equal(new[] { "LevelUpMenu", "LevelUpMenu", "SaveGameMenu" }, screens[1..].Select(l => Assert.Single(System.Text.RegularExpressions.Regex.Matches(l, @"screen (\w+) at 3[01]s")).Groups[1].Value));
        Assert.Contains("[Player] professions 0", host.Output); // the farming chooser's left-hand default
        // The joke list is read from the mod's assets, so any one of its lines is accepted as the
        // drawn joke.
        var jokes = System.Text.Json.JsonSerializer.Deserialize<string[]>(File.ReadAllText(Path.Combine(HostRun.Root, "006_QuantumFarm", "assets", "dad-jokes.json")))!;
        Assert.Contains(host.Lines("[Drawn] "), line => jokes.Contains(line["[Drawn] ".Length..]));
        Assert.Contains("[Drawn] Waking everyone up", host.Output);
        // the roster from each player's end-of-night status: Bob left his shipping for a level-up screen, Cid is shipping, the host reached the save screen
        Assert.Equal(new[] { "[Drawn] Bob", "[Drawn] Level-up screen", "[Drawn] Cid", "[Drawn] Shipping screen", "[Drawn] Host", "[Drawn] Ready" }, host.Lines("[Drawn] ")[^6..]);
    }

    [Fact]
    public void HouseLabelsFollowTheClientSettingAfterAConfigMenuReset()
    {
        var host = HostRun.QuantumFarm();
        // The config file is written before the run, so the game starts with labels hidden; the
        // reset restores the menu default and saves it.
        Directory.CreateDirectory(Path.Combine(host.GamePath, "ConfigFiles-v2"));
        File.WriteAllText(Path.Combine(host.GamePath, "ConfigFiles-v2", "QuantumFarm.json"), "{ \"ShowHouseLabels\": false }");
        host.Run("warp Farm 11 12", $"screenshot {host.GamePath}/hidden.png", "gmcm_reset dortatro.QuantumFarm", $"screenshot {host.GamePath}/shown.png");
        // the host's farmhouse on plot 1 covers screen pixels x 480..1056, y -56..328 (see DrawingTests)
        Assert.Equal(0, new Png(Path.Combine(host.GamePath, "hidden.png")).Count(480, 0, 1056, 328, (255, 255, 255)));
        Assert.True(new Png(Path.Combine(host.GamePath, "shown.png")).Count(480, 0, 1056, 328, (255, 255, 255)) > 50, host.Output);
        Assert.Contains("\"ShowHouseLabels\": true", File.ReadAllText(Path.Combine(host.GamePath, "ConfigFiles-v2", "QuantumFarm.json")));
    }

    [Fact]
    public void FarmhandAcceptsEachNewerRosterReplyFromTheHost()
    {
        var host = HostRun.QuantumFarm();
        // Bob readies first and sees himself ready with the host waiting. After the host readies,
        // another 120 of Bob's ticks bring a newer roster reply, and it replaces the one he showed
        // before.
        host.Run("farmhand Bob", "as Bob readycheck wakeUp", "as Bob ticks 120", "as Bob readymessage",
            "readycheck wakeUp", "as Bob ticks 120", "as Bob readymessage");
        Assert.Equal(new[] { "[Bob] [Dialogue] 1/2 ready | Bob — Ready | Host — Waiting", "[Bob] [Dialogue] 2/2 ready | Bob — Ready | Host — Ready" },
            host.Lines("[Bob] [Dialogue]"));
    }

    [Theory]
    [InlineData("festival Town 10 10", "", "Farm")] // a festival sends the player to their own porch
    [InlineData("festival Town 10 10", "forcedfrom Saloon", "Town")] // a forced event's return stays in force
    [InlineData("event Town 10 10", "", "Town")] // a plain event keeps its own exit
    public void OnlyAFestivalWithoutAForcedReturnEndsOnTheOwnPorch(string start, string forced, string expected)
    {
        var host = HostRun.QuantumFarm();
        // Empty commands are filtered out, so each case types only what it needs, and two ticks
        // pass before the player's position is printed.
        host.Run(new[] { start, forced, "leavefestival", "ticks 2", "player" }.Where(c => c != "").ToArray());
        Assert.Contains($"[Player] Host (id 1) at {expected} ", host.Output);
    }

    [Fact]
    public void ProgressionVerifyCountsOnlyTheSetupOfThisPlayerAndSave()
    {
        var host = HostRun.QuantumFarm();
        // Verify runs before Setup, after Setup and after Preflight, and only the middle call
        // reports the setup as current.
        host.Run($"{Api} Verify progression", $"{Api} Setup progression", $"{Api} Verify progression", $"{Api} Preflight progression", $"{Api} Verify progression");
        // Preflight drops the setup's binding, as Reset does
        Assert.Equal(new[] { "False", "True", "False" }, host.Lines("[API] SetupSessionCurrent=").Select(l => l["[API] SetupSessionCurrent=".Length..]));
        // At least one Verify reports the fixture as not prepared.
        Assert.Contains("[API] ProgressionFixture=NOT_PREPARED", host.Output);
        Assert.Contains("[API] AllProfessions.Luck.SkillPageSixRowsAligned=True", host.Output); // Luck's row below the five, by row id
    }
}
