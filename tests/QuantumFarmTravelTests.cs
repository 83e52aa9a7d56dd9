/*
 * Tests travel, plot, access and ownership behaviour by scripting the host and simulated farmhands
 * through console commands, then reading the captured output. Lines that begin with a farmhand's
 * name in brackets come from that farmhand's screen and unprefixed lines come from the host, so
 * many checks are about which side a message or a warp happened on. Plots lie 18 rows apart on the
 * main farm: plot 1's porch is at 11,9, plot 2's at 11,27 and plot 3's at 11,45. The tests cover
 * the warp commands, the audit, plot clearing, the overnight move queue, the paid doorway and its
 * schedule, access levels, caves, pets, events and the player roster.
 */
namespace QuantumFarm.Tests;

public class QuantumFarmTravelTests
{
    [Fact]
    public void WarpCommandsAndTheirErrors()
    {
        var host = HostRun.QuantumFarm();
        // hs_warp 13 is outside the range 1 to 12 and is refused, so the host stays where hs_warp
        // 3 put it until hs_home sends it to the main farm; ts_warp nobody names a player who is
        // not online.
        host.Run("hs_warp 3", "player", "hs_warp 13", "hs_home", "player", "farmhand Alex", "ts_warp Alex homestead", "ts_warp Alex tome", "ts_warp Alex toplayer Host", "as Alex player", "ts_warp nobody farm");
        string[] player = host.Lines("[Player] Host");
        // Two host snapshots are taken: the first after hs_warp 3 and the second after hs_home.
        Assert.StartsWith("[Player] Host (id 1) at Homestead3 ", player[0]);
        Assert.StartsWith("[Player] Host (id 1) at Farm ", player[1]);
        Assert.Contains("[ERROR QuantumFarm] Usage: hs_warp <number from 1 to 12>", host.Output);
        // The first farmhand is assigned Homestead2, the one after the host's Homestead1.
        Assert.Contains("[INFO QuantumFarm] Alex: Warped Alex to Homestead2.", host.Output);
        // Both tome and toplayer Host place the farmhand beside the host, hence two identical
        // lines.
        Assert.Equal(2, host.Lines("[INFO QuantumFarm] Alex: Warped Alex near Host in Farm.").Length);
        Assert.Contains("[Alex] [Player] Alex (id 2) at Farm ", host.Output);
        Assert.Contains("[ERROR QuantumFarm] No online target player is named 'nobody'.", host.Output);
    }

    [Fact]
    public void AuditEndsWithItsSummaryCountingItsFailures()
    {
        var host = HostRun.QuantumFarm();
        host.Run("hs_audit");
        // Single requires exactly one summary line across the ERROR and INFO levels, so the test
        // fails both when the audit never finished and when it printed twice.
        string summary = host.Lines("[ERROR QuantumFarm] Homestead audit complete:").Concat(host.Lines("[INFO QuantumFarm] Homestead audit complete:")).Single();
        // The error count in the summary must equal the number of FAIL lines; with only the host
        // present, one player is assigned.
        Assert.Contains($"complete: {host.Lines("[ERROR QuantumFarm] [FAIL]").Length} error(s), 0 warning(s), 1 assigned player(s).", summary);
        Assert.Contains("[PASS] Homestead1: owner=Host", host.Output);
        Assert.DoesNotContain("threw an error", host.Output);
    }

    [Fact]
    public void ClearPlotWarnsThenRemovesNaturalGrowthFromThatPlotOnly()
    {
        var host = HostRun.QuantumFarm();
        // The first qf_clearplot lacks confirm and only warns, so the listing taken between the
        // two runs still shows the hand-placed object at 5,5.
        host.Run("warp Farm 10 10", "give 674 1", "place 674 5 5", "qf_clearplot current", "objects Farm", "qf_clearplot current confirm", "objects Farm");
        // current resolves to the plot under the player at 10,10, area 1, and the warning prints
        // the exact command needed to confirm.
        Assert.Contains("[WARN QuantumFarm] This permanently removes natural debris, trees, fruit trees, stumps, logs, and rocks from main-farm area 1. Run: qf_clearplot 1 confirm", host.Output);
        Assert.Contains("[INFO QuantumFarm] Cleared main-farm area 1: 48 tree(s), 97 debris object(s), and 9 stump/log/rock clump(s) removed.", host.Output);
        // The slice starts at the last objects listing, so it holds only what remains after the
        // confirmed clear.
        string after = host.Output[host.Output.LastIndexOf("[Input] objects Farm")..];
        Assert.Contains("[Object] Weeds at Farm 5,5", host.Output);
        // Each object line ends in x,y; after the clear no object may remain above row 18, which
        // is plot 1's extent.
        Assert.DoesNotContain(after.Split('\n'), l => l.StartsWith("[Object]") && int.Parse(l.TrimEnd('\r').Split(',')[^1]) < 18);
        // Stone below that row survives, showing the clear stayed inside its own plot.
        Assert.Contains("[Object] Stone at Farm", after);
    }

    [Fact]
    public void MovePlotQueuesCancelsRefusesPlotOneAndSwapsOvernight()
    {
        var host = HostRun.QuantumFarm();
        // The host's own move is refused because plot 1 is fixed, target 1 is outside 2 to 12 and
        // prints usage, and the unconfirmed request only warns. The first confirmed move is then
        // cancelled, a chest is placed in plot 2, and the move is queued again and applied at
        // endday.
        host.Run("farmhand Alex", "qf_moveplot Host 3 confirm", "qf_moveplot Alex 1 confirm", "qf_moveplot Alex 3", "qf_moveplot Alex 3 confirm", "qf_moveplot cancel", "qf_moveplot status",
            "warp Farm 10 30", "chest Farm 12 30 388 5", "qf_moveplot Alex 3 confirm", "qf_moveplot status", "endday", "warp Farm 10 30", "buildings", "objects Farm");
        Assert.Contains("[ERROR QuantumFarm] plot 1 is fixed to the host farmhouse", host.Output);
        Assert.Contains("[ERROR QuantumFarm] Usage: qf_moveplot <player> <2-12> confirm", host.Output);
        // The warning names the projected plot, the one the player will hold once the earlier
        // queued moves are applied.
        Assert.Contains("[WARN QuantumFarm] This will append a move that exchanges all supported surface state between Alex's projected plot 2 and empty plot 3", host.Output);
        Assert.Contains("[INFO QuantumFarm] Cancelled all queued Main Farm plot moves.", host.Output);
        Assert.Contains("[INFO QuantumFarm] No Main Farm plot moves are queued.", host.Output);
        Assert.Contains("  1. Alex moves from 2 to empty plot 3.", host.Output);
        Assert.Contains("[INFO QuantumFarm] Applied queued move 1/1: moved Alex's owned Main Farm plot area from 2 to 3.", host.Output);
        // Plot 3's farmhouse at row 42 is two plots (36 rows) below plot 1's at row 6, and it now
        // carries plot number 3 and owner id 2.
        Assert.Contains("[Building] Farmhouse at Farm 9,42 (9x6), construction 0 days; dortatro.QuantumFarm/MainFarmPlot=3; dortatro.QuantumFarm/HomeProxyOwnerId=2", host.Output);
        // The chest moves with its plot by the same 18 rows, from 12,30 to 12,48, and the final
        // listing no longer shows it at its old tile.
        Assert.Contains("[Object] Chest at Farm 12,48", host.Output);
        Assert.DoesNotContain("[Object] Chest at Farm 12,30", host.Output[host.Output.LastIndexOf("[Input] objects")..]);
    }

    [Fact]
    public void DoorwayBoughtFromRobinIsReadyAfterTwoDaysAndOpensTheTravelMenu()
    {
        var host = HostRun.QuantumFarm();
        // The first purchase comes with 10,000g and is refused; with 20,000g the second succeeds.
        // After two nights, stepping onto the doorway tile opens the travel menu, the host goes
        // out and back, sets the access level, removes the doorway, and then has it installed at
        // once.
        host.Run("money 10000", "give 388 450", "houseupgrade", "endday", "endday", "endday",
            "mapaction Carpenter", "answer Upgrade", "answer Quantum", "answer Yes", "money 20000", "mapaction Carpenter", "answer Upgrade", "answer Quantum", "answer Yes", "player",
            "endday", "mapaction Carpenter", "endday", "warp Farm 19 5", "step 19 3", "answer MyHomestead", "player", "step 42 6", "answer MainFarm", "player",
            "step 19 3", "answer Access", "answer Private", "hs_doorway_reset", "step 19 3", "hs_doorway_install 1", "step 19 3");
        Assert.Contains("[Question] 2. Install paired outdoor Homestead entrances — 15,000g (Quantum)", host.Output);
        Assert.Contains("[Dialogue] You don't have enough money.", host.Output);
        Assert.Contains("[HUD] Robin started your paired outdoor Homestead entrances. They will be ready in two days.", host.Output);
        // 20,000g minus the 15,000g price leaves 5,000g, so the price is charged once.
        Assert.Contains("money 5000g", host.Lines("[Player] Host")[0]);
        Assert.Contains("[Dialogue] Robin is working on your paired outdoor Homestead entrances. They will be ready tomorrow.", host.Output);
        Assert.Equal(2, host.Lines("[HUD] Robin finished your paired outdoor Homestead entrances.").Length);
        Assert.StartsWith("[Player] Host (id 1) at Homestead1 ", host.Lines("[Player] Host")[1]);
        // Choosing MainFarm from the homestead doorway at 42,6 puts the host one tile below the
        // main-farm doorway at 19,3.
        Assert.StartsWith("[Player] Host (id 1) at Farm 19,4;", host.Lines("[Player] Host")[2]);
        Assert.Contains("[HUD] Homestead access set to Private.", host.Output);
        Assert.Contains("[INFO QuantumFarm] Removed your outdoor Homestead entrance.", host.Output);
        Assert.Contains("[INFO QuantumFarm] Immediately installed Host's paired Main Farm and Homestead entrances for plot 1; Robin's wait was skipped.", host.Output);
        // the menu opens on each step while the doorway stands: three times before the reset, none after it, once after the install
        Assert.Equal(4, host.Lines("[Question] Where would you like to go?").Length);
        Assert.Contains("[Question] 4. Access — Private (Access)", host.Output);
    }

    [Fact]
    public void TotemScepterExitsFestivalAndLoadingLeadToTheFarmhandsOwnPlot()
    {
        var host = HostRun.QuantumFarm();
        // The farmhand tries the item given as 688 and the Return Scepter in town, then the bus
        // stop, forest and backwoods exits, leaving a festival, and a reload after the host has
        // gone to Homestead1.
        host.Run("farmhand Alex", "as Alex give 688", "as Alex warp Town 10 10", "as Alex useitem", "as Alex player",
            "as Alex give (T)ReturnScepter", "as Alex warp Town 10 10", "as Alex useitem", "as Alex player",
            "as Alex warp BusStop 1 23", "as Alex step 0 23", "as Alex player", "as Alex warp Forest 68 1", "as Alex step 68 0", "as Alex player",
            "as Alex warp Backwoods 14 38", "as Alex step 14 39", "as Alex player", "as Alex festival Town 10 10", "as Alex leavefestival", "ticks 2", "as Alex player",
            "as Alex hs_warp 2", "hs_warp 1", "reload", "ticks 10", "as Alex player", "player");
        // Each snapshot is cut at ';' and stripped of its prefix, leaving "Location x,y".
        string[] places = host.Lines("[Alex] [Player] Alex (id 2) at").Select(l => l.Split(';')[0]["[Alex] [Player] Alex (id 2) at ".Length..]).ToArray();
        // plot 2 spans rows 18-35: its porch, the bus stop, forest and backwoods exits, the porch again after the festival and after loading
        Assert.Equal(new[] { "Farm 11,27", "Farm 11,27", "Farm 37,28", "Farm 30,34", "Farm 30,22", "Farm 11,27", "Farm 11,27" }, places);
        // On reload, the farmhand's start on its homestead is redirected to plot 2 on the main
        // farm.
        Assert.Contains("[Alex] [INFO QuantumFarm] Returning Alex from their homestead startup location to main-farm plot 2.", host.Output);
        // The host also ends on its own plot's porch after the reload, although it last went to
        // Homestead1.
        Assert.StartsWith("[Player] Host (id 1) at Farm 11,9;", host.Lines("[Player] Host").Last());
    }

    [Fact]
    public void TestHarnessAddsFixturePlayersVerifiesAndCleansUp()
    {
        var host = HostRun.QuantumFarm();
        // setup adds eleven fixture players so that, with the host, all twelve homesteads are
        // assigned; cleanup removes them and the roster falls back to the host alone.
        host.Run("qf_test setup confirm", "qf_test assign", "qf_test players", "qf_test status", "hs_audit", "qf_test verify", "qf_test cleanup confirm", "qf_test players");
        Assert.Contains("[INFO QuantumFarm] Added 11 QuantumFarm fixture player(s); 11 fixture players now exist.", host.Output);
        // The last fixture gets Homestead12 and plot 12 and stays offline.
        Assert.Contains("[INFO QuantumFarm]   QF Test 12 [-7443999999999999988] -> Homestead12, plot=12, offline", host.Output);
        Assert.Contains("[INFO QuantumFarm] Homestead audit complete: 0 error(s), 0 warning(s), 12 assigned player(s).", host.Output);
        // Last takes the final result line, so the pass count is checked on the last verify result
        // printed.
        Assert.Equal("[INFO QuantumFarm] QuantumFarm integration result: 1943 passed, 0 failed.", host.Lines("[INFO QuantumFarm] QuantumFarm integration result:").Last());
        Assert.Empty(host.Lines("[ERROR QuantumFarm] [FAIL]"));
        Assert.DoesNotContain("test command failed", host.Output);
        Assert.Contains("[INFO QuantumFarm] Removed 11 QuantumFarm fixture player(s) and reconciled assignments.", host.Output);
        Assert.Contains("[INFO QuantumFarm] QuantumFarm test roster: 1 eligible player(s), 0 fixture(s).", host.Output);
    }

    [Fact]
    public void QuantumFarmSuiteAddsFixturePlayersInstallsTheHostDoorwayAndPasses()
    {
        var host = HostRun.QuantumFarm();
        // The five API stages are sent in order and the roster is printed afterwards to show that
        // the Cleanup stage removed the fixtures.
        host.Run(new[] { "Preflight", "Setup", "Update", "Verify", "Cleanup" }.Select(m => $"api dortatro.QuantumFarm {m} quantumfarm").Append("qf_test players").ToArray());
        Assert.Equal(new[] { "[API] State=READY", "[API] State=RUNNING", "[API] State=READY", "[API] State=PASSED" }, host.Lines("[API] State="));
        Assert.Contains("[API] Message=All 1943 quantumfarm assertions passed.", host.Output);
        Assert.Contains("[INFO QuantumFarm] QuantumFarm test roster: 1 eligible player(s), 0 fixture(s).", host.Output);
    }

    [Fact]
    public void VisitorsLeaveWithF7CannotChangeTheHomesteadButUseDoorsAndPrivateRefusesEntry()
    {
        var host = HostRun.QuantumFarm();
        // The farmhand leaves Homestead1 with F7 and lands on its own plot's porch. It goes back,
        // swings a tool and acts on open ground at 66,14, then uses the farmhouse door at 64,15;
        // after the host sets Private, the farmhand is sent off and tries again.
        host.Run("farmhand Alex", "as Alex hs_warp 1", "as Alex press F7", "as Alex player", "as Alex hs_warp 1", "as Alex give 388 1",
            "as Alex press MouseLeft", "as Alex rightclick 66 14", "as Alex rightclick 64 15", "as Alex player",
            "hs_doorway_install 1", "warp Farm 19 5", "step 19 3", "answer Access", "answer Private", "as Alex press F7", "as Alex hs_warp 1", "as Alex player");
        string[] alex = host.Lines("[Alex] [Player] Alex (id 2) at");
        Assert.StartsWith("[Alex] [Player] Alex (id 2) at Farm 11,27;", alex[0]);
        // a tool swing and an action on open ground are blocked; the farmhouse door (64,15) is not: the visitor goes inside
        Assert.StartsWith("[Alex] [Player] Alex (id 2) at FarmHouse ", alex[1]);
        // Two refusals: one for the tool swing and one for the action on open ground.
        Assert.Equal(2, host.Lines("[Alex] [HUD] Visitors may explore and enter buildings, but can't change this homestead.").Length);
        Assert.Contains("[Alex] [HUD] That homestead is private.", host.Output);
        // The refused entry leaves the farmhand on its own plot's porch.
        Assert.StartsWith("[Alex] [Player] Alex (id 2) at Farm 11,27;", alex[2]);
    }

    [Fact]
    public void FirstEntryIntoTheOwnedCaveOffersBatsOrMushrooms()
    {
        var host = HostRun.QuantumFarm();
        // Each owner marks event 65 seen and walks to 67,6 on its own homestead to enter the cave;
        // the host answers Mushrooms and the farmhand answers Bats.
        host.Run("farmhand Alex", "eventseen 65", "hs_warp 1", "step 67 6", "ticks 10", "answer Mushrooms", "objects",
            "as Alex eventseen 65", "as Alex hs_warp 2", "as Alex step 67 6", "ticks 10", "as Alex answer Bats", "endday", "warp HomesteadCave2 8 10", "objects");
        // The question is asked once on each screen, two in total.
        Assert.Equal(2, host.Lines("[Question] How should this homestead cave be used? This choice is permanent.").Length + host.Lines("[Alex] [Question] How should this homestead cave be used?").Length);
        Assert.Contains("[HUD] Your homestead cave is now home to mushrooms.", host.Output);
        // Mushrooms fills the host's cave with six Mushroom Boxes and a Dehydrator.
        Assert.Equal(6, host.Lines("[Object] Mushroom Box at HomesteadCave1").Length);
        Assert.Contains("[Object] Dehydrator at HomesteadCave1 10,5", host.Output);
        // The farmhand's answer is applied on the host, which is why the log line has no prefix.
        Assert.Contains("[INFO QuantumFarm] Set Homestead2's cave choice to Bats for player 2.", host.Output);
        // The Bats cave still has no Mushroom Box after a night.
        Assert.DoesNotContain("at HomesteadCave2", string.Join("\n", host.Lines("[Object] Mushroom Box")));
        Assert.DoesNotContain("failed in the DayStarted event", host.Output);
    }

    [Fact]
    public void ANewPetGoesToTheOwnersHomesteadBowlAndTheSpousePatioSitsOnTheHomestead()
    {
        var host = HostRun.QuantumFarm();
        // The first naming request comes before Homestead2's doorway is installed and is rejected;
        // the second places a Cat there, and a third finds the bowl taken.
        host.Run("farmhand Alex", "as Alex namepet Rex", "hs_doorway_install 2", "as Alex namepet Rex", "pets", "as Alex namepet Max",
            "as Alex marry Sam", "marry Abigail", "endday", "patio Abigail", "as Alex patio Sam");
        Assert.Contains("[Alex] [WARN QuantumFarm] Rejected a starter-pet naming request without an unlocked owned Homestead.", host.Output);
        Assert.Contains("[Alex] [INFO QuantumFarm] Placed Alex's starter Cat on Homestead2.", host.Output);
        Assert.Contains(host.Lines("[Pet]"), l => l.StartsWith("[Pet] Rex (Cat) at Homestead2 "));
        Assert.Contains("[Alex] [WARN QuantumFarm] Rejected Alex's starter-pet request because Homestead2 has no free pet bowl.", host.Output);
        // the spouse's patio is on the married player's own homestead
        Assert.Contains("[NPC] Abigail at Homestead1 56,20", host.Output);
        // Both spouses use the same patio tile, 56,20, each on the homestead of the player who
        // married them.
        Assert.Contains("[Alex] [NPC] Sam at Homestead2 56,20", host.Output);
    }

    [Fact]
    public void AFarmEventPlaysOnlyOnTheOwnersHomesteadOnceTheDoorwayIsUnlocked()
    {
        var host = HostRun.QuantumFarm();
        // The host's first visit comes before its doorway is installed and the farmhand visits
        // Homestead1, not its own homestead, so neither visit may play the event; only each
        // owner's visit to its own unlocked homestead does.
        host.Run("warp Farm 10 10", "hs_warp 1", "hs_doorway_install 1", "warp Farm 10 12", "farmhand Alex", "hs_doorway_install 2", "as Alex hs_warp 1", "hs_warp 1", "hs_home", "hs_warp 1", "as Alex hs_warp 2");
        Assert.Equal(new[] { "[Event] event 65 plays at Homestead1", "[Alex] [Event] event 65 plays at Homestead2" }, host.Output.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Contains("[Event]")).ToArray());
    }

    [Fact]
    public void PlotMoveQueue_LaterMovesStartFromEachPlayersProjectedPlotAndApplyInOrder()
    {
        var host = HostRun.QuantumFarm();
        // The farmhand joined first starts on plot 2 and the second on plot 3. Move 1 swaps them;
        // move 2 takes the first farmhand from projected plot 3 to empty plot 4; move 3 then sees
        // the second farmhand on projected plot 2 with plot 3 already vacated, so it is a plain
        // move.
        host.Run("farmhand Alex", "farmhand Bob", "qf_moveplot Alex 3 confirm", "qf_moveplot Alex 4", "qf_moveplot Alex 4 confirm", "qf_moveplot Bob 3 confirm", "endday", "warp Farm 10 10", "buildings");
        Assert.Contains("[INFO QuantumFarm] Queued move 1: Alex (2) ↔ Bob (3) overnight.", host.Output);
        Assert.Contains("between Alex's projected plot 3 and empty plot 4", host.Output);
        Assert.Contains("[INFO QuantumFarm] Queued move 3: Bob's owned Main Farm plot area moves from 2 to empty plot 3 overnight.", host.Output);
        Assert.Contains("[INFO QuantumFarm] Applied queued move 3/3: moved Bob's owned Main Farm plot area from 2 to 3.", host.Output);
        // The farmhand with id 2 ends on plot 4, whose farmhouse sits at row 60, 18 rows below
        // plot 3's; the farmhand with id 3 holds plot 3.
        Assert.Contains("[Building] Farmhouse at Farm 9,60 (9x6), construction 0 days; dortatro.QuantumFarm/MainFarmPlot=4; dortatro.QuantumFarm/HomeProxyOwnerId=2", host.Output);
        Assert.Contains("[Building] Farmhouse at Farm 9,42 (9x6), construction 0 days; dortatro.QuantumFarm/MainFarmPlot=3; dortatro.QuantumFarm/HomeProxyOwnerId=3", host.Output);
    }
    [Fact]
    public void AccessLevels_AFarmhandsRequestReachesTheHostPrivateRefusesCommunalAllowsEdits()
    {
        var host = HostRun.QuantumFarm();
        // The doorway at 19,21 opens the menu for plot 2, where the farmhand sets Private and
        // walks off and back; the other farmhand is then refused. The host sets Communal and that
        // farmhand edits Homestead1, then two bad moves are requested.
        host.Run("farmhand Alex", "farmhand Bob", "hs_doorway_install 2", "hs_doorway_install 1", "as Alex warp Farm 19 23", "as Alex step 19 21", "as Alex answer Access", "as Alex answer Private",
            "as Alex step 19 22", "as Alex step 19 21", "as Bob hs_warp 2", "warp Farm 19 5", "step 19 3", "answer Access", "answer Communal", "as Bob hs_warp 1", "as Bob give 388 1", "as Bob press MouseLeft",
            "qf_moveplot Alex 2 confirm", "qf_moveplot Alex 13 confirm");
        // the farmhand's choice goes to the host, and the host's ownership snapshot comes back to the farmhand's menu
        Assert.Contains("[Alex] [Question] 4. Access — Private (Access)", host.Output);
        Assert.Contains("[Bob] [HUD] That homestead is private.", host.Output);
        Assert.Contains("[HUD] Homestead access set to Communal.", host.Output);
        // Under Communal the edit draws no visitor notice.
        Assert.DoesNotContain("[Bob] [HUD] Visitors may explore", host.Output);
        // A move to the plot the player already holds is refused with its own message.
        Assert.Contains("[ERROR QuantumFarm] saved player 2 is already projected into plot 2", host.Output);
        // Only the out-of-range plot 13 prints usage, so the error is printed once.
        Assert.Single(host.Lines("[ERROR QuantumFarm] Usage: qf_moveplot <player> <2-12> confirm"));
    }
    [Fact]
    public void PlotAssignment_AMovedPlotSurvivesReloadingWhileTheHomesteadStaysTheSame()
    {
        var host = HostRun.QuantumFarm();
        // The move applies overnight before the reload; the item given as 688 then returns the
        // farmhand to its plot porch, as in the totem test.
        host.Run("farmhand Alex", "qf_moveplot Alex 3 confirm", "endday", "reload", "ticks 10", "as Alex give 688", "as Alex warp Town 10 10", "as Alex useitem", "as Alex player", "hs_audit");
        // 11,45 is plot 3's porch, so the moved plot survived the reload.
        Assert.StartsWith("[Alex] [Player] Alex (id 2) at Farm 11,45;", host.Lines("[Alex] [Player] Alex (id 2) at").Single());
        // Homestead ownership stays the same when the plot moves.
        Assert.Contains("[PASS] Homestead2: owner=Alex,", host.Output);
    }

    [Fact]
    public void PlayerRoster_StaleAndDuplicateClaimsAreFreedPresetAccessIsKeptAndAThirteenthPlayerGoesWithout()
    {
        var host = HostRun.QuantumFarm();
        string key = "dortatro.QuantumFarm/";
        // Homestead3 is preset as owned by the host (id 1), Homestead4 by id 99 with Private
        // access, and Homestead2 with Communal access; twelve farmhands then join, one more than
        // the eleven homesteads left free.
        host.Run(new[] { $"locationdata Homestead3 {key}OwnerId 1", $"locationdata Homestead4 {key}OwnerId 99", $"locationdata Homestead4 {key}AccessLevel Private", $"locationdata Homestead2 {key}AccessLevel Communal" }
            .Concat(new[] { "Alex", "Bob", "Cat", "Dan", "Eve", "Fay", "Gus", "Hal", "Ivy", "Jon", "Kim", "Lou" }.Select(name => "farmhand " + name))
            .Concat(new[] { "hs_audit", "qf_test players", "ts_warp Lou homestead" }).ToArray());
        // the host keeps Homestead1 over its duplicate claim on 3; player 99's claim on 4 is dropped with its access level
        Assert.Contains("[PASS] Homestead1: owner=Host, access=Visitors", host.Output);
        // Homestead2's preset Communal access carries over to its new owner, while Homestead4
        // falls back to Visitors.
        Assert.Contains("[PASS] Homestead2: owner=Alex, access=Communal", host.Output);
        Assert.Contains("[PASS] Homestead3: owner=Bob, access=Visitors", host.Output);
        Assert.Contains("[PASS] Homestead4: owner=Cat, access=Visitors", host.Output);
        Assert.Contains("[INFO QuantumFarm] Homestead audit complete: 0 error(s), 0 warning(s), 12 assigned player(s).", host.Output);
        // Every no-homestead warning names the thirteenth player and no one else.
        Assert.All(host.Lines("[WARN QuantumFarm] No unassigned homestead"), line => Assert.EndsWith("is available for Lou.", line));
        Assert.Contains("[WARN QuantumFarm]   Lou [13] -> UNASSIGNED", host.Output);
        Assert.Contains("[ERROR QuantumFarm] Lou: Lou has no assigned Homestead.", host.Output);
    }

    [Fact]
    public void AdminWarp_TheHostsRequestWarpsTheFarmhandOnItsOwnScreenTheHostLocallyAndBadCommandsAreRefused()
    {
        var host = HostRun.QuantumFarm();
        host.Run("farmhand Alex", "as Alex warp Town 10 10", "ts_warp Alex farm", "as Alex player", "warp Town 5 5", "ts_warp Host farm", "player",
            "as Alex ts_warp Host farm", "ts_warp Alex", "ts_warp Alex toplayer", "ts_warp Alex moon", "ts_warp Alex toplayer nobody");
        Assert.Contains("[INFO QuantumFarm] Alex: Warped Alex to their Main Farm plot.", host.Output);
        // The farmhand's screen shows one snapshot, on its plot-2 porch.
        Assert.StartsWith("[Alex] [Player] Alex (id 2) at Farm 11,27;", host.Lines("[Alex] [Player]").Single());
        // the host's own warp runs locally: no request is sent and its result has no player prefix
        Assert.Contains("[INFO QuantumFarm] Warped Host to their Main Farm plot.", host.Output);
        Assert.Single(host.Lines("[INFO QuantumFarm] Sent farm recovery warp"));
        Assert.StartsWith("[Player] Host (id 1) at Farm 11,9;", host.Lines("[Player] Host").Single());
        // A farmhand running ts_warp itself is refused.
        Assert.Contains("[Alex] [ERROR QuantumFarm] ts_warp requires the multiplayer host to load a save.", host.Output);
        // Three usage errors: no destination, toplayer without a name, and the unknown destination
        // moon.
        Assert.Equal(3, host.Lines("[ERROR QuantumFarm] Usage: ts_warp <player> farm | homestead | tome | toplayer <player>").Length);
        Assert.Contains("[ERROR QuantumFarm] No online destination player is named 'nobody'.", host.Output);
    }

    [Fact]
    public void OwnershipSnapshots_FarmhandsFollowTheHostsBroadcastsAndAnsweredRequestsAlsoAfterTheHostReloads()
    {
        var host = HostRun.QuantumFarm();
        // Pressing F9 and answering Yes after the first farmhand joins starts repeating-day mode;
        // doing so again after the second joins stops it. The host then reloads, installs its
        // doorway and sets Homestead1 Private before the second farmhand tries to warp there.
        host.Run("endday", "farmhand Alex", "press F9", "answer Yes", "farmhand Bob", "press F9", "answer Yes",
            "reload", "hs_doorway_install 1", "warp Farm 19 5", "step 19 3", "answer Access", "answer Private", "as Bob hs_warp 1", "as Bob player");
        // Alex takes the start broadcast; Bob, joining later, the answer to his own request; both take the stop broadcast
        Assert.Equal(new[] { "[Alex] [HUD] Repeating-day mode is active.", "[Bob] [HUD] Repeating-day mode is active.", "[Alex] [HUD] Repeating-day mode stopped.", "[Bob] [HUD] Repeating-day mode stopped." },
            host.Output.Split('\n').Where(l => l.Contains("] [HUD] Repeating-day mode")).Select(l => l.Split(". ")[0] + ".").ToArray());
        // after the reload the host's new session reaches Bob: his cached view of Homestead1 turns Private
        Assert.Contains("[Bob] [HUD] That homestead is private.", host.Output);
        // The farmhand's single snapshot must not show it on Homestead1.
        Assert.DoesNotContain("at Homestead1", host.Lines("[Bob] [Player]").Single());
    }

    [Fact]
    public void DoorwaySchedule_AFarDeadlineIsCappedAtTwoDaysAndRepeatedDaysStillCountTowardsIt()
    {
        var host = HostRun.QuantumFarm();
        // The saved deadline is set to day 40, far past two days, and repeating-day mode is turned
        // on with F9 partway through.
        host.Run("playerdata dortatro.QuantumFarm/DoorwayCompletionDay 40", "endday", "mapaction Carpenter", "press F9", "answer Yes", "ticks 1",
            "mapaction Carpenter", "endday", "mapaction Carpenter", "endday");
        // Day 40 is first capped at 4, two days past the clock's 2. Each repeated day moves the
        // clock back from 2 to 1 and lowers the deadline by the same one day, so the time left
        // carries over instead of restarting.
        Assert.Equal(new[]
        {
            "[INFO QuantumFarm] Rebased Host's Homestead doorway deadline from day 40 to 4 after the construction clock moved from 2 to 2.",
            "[INFO QuantumFarm] Rebased Host's Homestead doorway deadline from day 4 to 3 after the construction clock moved from 2 to 1.",
            "[INFO QuantumFarm] Rebased Host's Homestead doorway deadline from day 3 to 2 after the construction clock moved from 2 to 1.",
            "[INFO QuantumFarm] Rebased Host's Homestead doorway deadline from day 2 to 1 after the construction clock moved from 2 to 1.",
        }, host.Lines("[INFO QuantumFarm] Rebased"));
        // Robin's three visits read two days, two days, then tomorrow.
        Assert.Equal(new[] { "in 2 days.", "in 2 days.", "tomorrow." }, host.Lines("[Dialogue] Robin is working").Select(l => l.Split(" ready ")[1]).ToArray());
        // The finished notice appears exactly once.
        Assert.Single(host.Lines("[HUD] Robin finished your paired outdoor Homestead entrances."));
    }
}
