/*
 * Exercises QuantumFarm's world features end to end by driving a scripted host session and
 * checking its log. Each test starts a fresh session with HostRun.QuantumFarm, feeds Run a list of
 * console-style commands, and then asserts on Output or on the lines that Lines picks out by their
 * leading text. Commands run in the order given, so each script first sets up money, items,
 * players or buildings and only then triggers the behaviour under test and dumps state with
 * commands such as buildings, crops, player or horses. Lines prefixed "as Bob" act as a joined
 * farmhand, and that farmhand's log lines carry a "[Bob]" prefix.
 */
namespace QuantumFarm.Tests;

/// <summary>QuantumFarm's world jobs: the repeating day, the admin wand, stables, the rug, building policy, relocation and slimes.</summary>
public class QuantumFarmWorldTests
{
    /// <summary>
    /// Command that puts the admin wand into the host's hand; the tests that use it send it right
    /// after "press F8".
    /// </summary>
    private const string Wand = "hold (T)dortatro.QuantumFarm_HomesteadAdmin";

    /// <summary>
    /// The two "answer Coop" sites at 40,30 and 48,30 each create a coop. "answer Farm:1" aimed at
    /// 41,31 then sends the first coop to the second homestead, and the wand is gone after the
    /// night.
    /// </summary>
    [Fact]
    public void AdminWandMovesAnimalsAndBuildingsFillsTheGreenhouseBuildsACoopAndExpires()
    {
        var host = HostRun.QuantumFarm();
        host.Run("ticks 10", "press F8", Wand, "hs_warp 1",
            "usetool 26 12", "answer Strawberries", "crops Greenhouse",
            "usetool 30 30", "answer Coop", "clicktile 40 30", "usetool 30 30", "answer Coop", "clicktile 48 30",
            "warp Coop 3 3", "usetool 0 0", "answer Farm:0", "answer Building:1",
            "hs_warp 1", "usetool 41 31", "answer Farm:1", "usetool 60 12", "buildings", "endday", "player");
        // "answer Strawberries" aimed at 26,12 fills the greenhouse, and every one of the 100
        // planted crops must already be harvestable.
        Assert.Contains("[Crops] Greenhouse: 100 crops, 100 ready", host.Output);
        // Exactly two creation messages, one per coop site, and each coop comes with three grown
        // chickens.
        Assert.Equal(2, host.Lines("[HUD] Created a coop with 3 full-grown chickens on Host's Homestead.").Length);
        Assert.Contains("[HUD] Moved White Chicken to Coop.", host.Output);
        // Only the coop at 40,30 is hit by "usetool 41 31", so it is the one that leaves
        // Homestead1 (see the next two checks).
        Assert.Contains("[HUD] Moved Coop to Homestead 2's Homestead", host.Output);
        // The wand refuses to move the building aimed at by "usetool 60 12" and shows this message
        // instead.
        Assert.Contains("[HUD] Homes, greenhouses, shipping bins, and pet bowls stay attached to their farm.", host.Output);
        Assert.Single(host.Lines("[Building] Coop at Homestead1 48,30"));
        Assert.Empty(host.Lines("[Building] Coop at Homestead1 40,30"));
        // An empty result means the wand no longer shows up in the player listing printed after
        // "endday".
        Assert.Empty(host.Lines("[Player]   item (T)dortatro.QuantumFarm_HomesteadAdmin"));
    }

    /// <summary>
    /// Three coops go onto Homestead1 by wand, so the carpenter then refuses a fourth there while a
    /// barn is still offered. Bob, a visitor on that homestead, is refused building, moving and
    /// demolishing.
    /// </summary>
    [Fact]
    public void MainFarmBuildsUtilitiesOnlyAFourthCoopIsRefusedAndVisitorsCantChangeAHomestead()
    {
        var host = HostRun.QuantumFarm();
        host.Run("ticks 10", "money 100000", "carpenter", "cancel", "farmhand Bob", "ticks 10", "press F8", Wand, "hs_warp 1",
            "usetool 30 40", "answer Coop", "clicktile 30 30", "usetool 30 40", "answer Coop", "clicktile 38 30", "usetool 30 40", "answer Coop", "clicktile 46 30",
            "give (O)388 400", "give (O)390 150", "carpenterat Homestead1", "blueprint Coop", "blueprint Barn", "cancel", "cancel",
            "as Bob money 100000", "as Bob give (O)388 300", "as Bob give (O)390 100", "as Bob hs_warp 1", "as Bob carpenterat Homestead1", "as Bob blueprint Coop",
            "as Bob carpentermode Move", "as Bob clicktile 31 31", "as Bob carpentermode Demolish", "as Bob clicktile 31 31", "buildings");
        // "[Menu]   " is nine characters long, so l[9..IndexOf(':')] strips it and keeps the name
        // before the colon, e.g. "[Menu]   Stable: …" gives "Stable". These are the main farm's
        // carpenter entries, in this order.
        Assert.Equal(new[] { "Stable", "Silo", "Pet Bowl", "Shipping Bin" }, host.Lines("[Menu]   ").Select(l => l[9..l.IndexOf(':')]));
        // Single: only the host's blueprint request counts here; Bob's own refusal carries the
        // "[Bob]" prefix and is checked separately.
        Assert.Single(host.Lines("[HUD] Coop can't be built here."));
        Assert.Contains("[Menu] Choose a site for the Barn.", host.Output);
        Assert.Contains("[Bob] [HUD] Coop can't be built here.", host.Output);
        Assert.Contains("[Bob] [HUD] You don't have permission to move this building.", host.Output);
        Assert.Contains("[Bob] [HUD] You can't demolish this building.", host.Output);
        // Three coops remain after Bob's refused move and demolish.
        Assert.Equal(3, host.Lines("[Building] Coop at Homestead1").Length);
    }

    /// <summary>
    /// The host places a stable on the main farm at 30,12 and, after a cancel, its linked partner
    /// at 50,20 on the homestead. Bob later cancels before placing his linked stable.
    /// </summary>
    [Fact]
    public void PairedStablesShareOneHorseThatFollowsThePlayerAndACancelledSecondPlacementIsReported()
    {
        var host = HostRun.QuantumFarm();
        host.Run("ticks 10", "money 30000", "give (O)709 200", "give (O)335 10", "carpenter", "blueprint Stable", "clicktile 30 12", "cancel", "ticks 5",
            "clicktile 50 20", "player", "ticks 5", "endday", "endday", "warp Farm 30 10", "hs_warp 1", "ticks 5", "horses", "warp Farm 30 10", "ticks 5", "horses",
            "farmhand Bob", "as Bob money 30000", "as Bob give (O)709 200", "as Bob give (O)335 10", "as Bob carpenter", "as Bob blueprint Stable",
            "as Bob clicktile 28 3", "as Bob cancel", "ticks 5", "as Bob cancel", "ticks 5");
        Assert.Contains("[HUD] Now place the linked stable on Host's Homestead.", host.Output);
        Assert.Contains("[HUD] Robin started both linked stables. They share one horse.", host.Output);
        // The host started with 30000g, so 20000g is expected to be left after both stables are
        // placed.
        Assert.Contains("[Player] Host (id 1) at FarmHouse 9,9; money 20000g", host.Output);
        string[] horses = host.Lines("[Horse]");
        // One horse and the same stable pair appear in both dumps; the horse sits beside wherever
        // the host last went: Homestead1 after hs_warp 1, then Farm.
        Assert.Equal(new[] { "[Horse] Horse at Homestead1 51,22; stables Farm 30,12, Homestead1 50,20", "[Horse] Horse at Farm 31,14; stables Farm 30,12, Homestead1 50,20" }, horses);
        Assert.Contains("[Bob] [HUD] Now place the linked stable on Bob's Homestead.", host.Output);
        // Bob's second cancel comes after the first stable was placed, so he gets this message
        // while his first stable stays under construction.
        Assert.Contains("[Bob] [HUD] Linked stable placement was cancelled; the first stable remains under construction.", host.Output);
    }

    /// <summary>
    /// The hutch is built and three nights pass, then five slimes are spawned. The first "objects
    /// SlimeHutch" runs before any trough is watered, and the second runs after "troughs 1" and
    /// another night.
    /// </summary>
    [Fact]
    public void PairedSlimesWithWateredTroughsLayEggsByTheRuleAndNoneWithoutWater()
    {
        var host = HostRun.QuantumFarm();
        // Because the final assert expects exactly two objects, the first dump must have produced
        // no "[Object]" line: no eggs are laid without water.
        host.Run("ticks 10", "money 20000", "give (O)390 500", "give (O)338 10", "give (O)337 1", "carpenterat Homestead1", "blueprint \"Slime Hutch\"", "clicktile 30 30", "cancel",
            "endday", "endday", "endday", "warp SlimeHutch 5 5", "slime 0 255 0 male", "slime 0 255 0 female",
            "slime 60 60 220 male \"Blue Slime\"", "slime 60 60 220 female \"Blue Slime\"", "slime 60 60 220 female \"Blue Slime\"",
            "endday", "objects SlimeHutch", "warp SlimeHutch 5 5", "troughs 1", "endday", "objects SlimeHutch");
        // one trough carries two pairs: blue with blue, green with the spare blue (the lower tier)
        Assert.Equal(new[] { "[Object] Green Slime Egg at SlimeHutch 1,4", "[Object] Blue Slime Egg at SlimeHutch 2,4" }, host.Lines("[Object]"));
    }

    [Fact]
    public void WithSveTheNexusPadIsGrantedOnceAndStepsIntoTheEnchantedGroveAndBack()
    {
        const string Rug = "(F)dortatro.QuantumFarm_EnchantedGroveRug";
        // The extra arguments mark a mod id as installed, which switches on the Nexus Pad grant.
        var host = HostRun.QuantumFarm("--installed", "FlashShifter.StardewValleyExpandedCP");
        // Stepping on 5,5 before "eventseen" leaves the player in place. After the event is marked
        // seen, stepping off and back onto the pad warps into the grove, and stepping on 30,14
        // there returns home. The second "ticks 70" after a night checks that no second pad is
        // granted.
        host.Run("ticks 70", $"iteminfo {Rug}", $"place {Rug} 5 5", "ticks 2", "step 5 5", "player", "eventseen 908074", "step 5 6", "step 5 5", "player",
            "step 30 14", "player", "endday", "ticks 70");
        Assert.Single(host.Lines("[HUD] You received a Nexus Pad for your farmhouse. Its magic has not awakened yet."));
        // All four flags are false, so the pad cannot be trashed, dropped, shipped or sold.
        Assert.Contains("trash False, drop False, ship False, sell False", host.Output);
        // Split(' ')[5..7] keeps the sixth and seventh words, e.g. "[Player] Host (id 1) at
        // FarmHouse 9,9; money …" gives "FarmHouse 9,9" once the semicolon is trimmed.
        Assert.Equal(new[] { "FarmHouse 5,5", "Custom_EnchantedGrove 30,15", "FarmHouse 5,6" }, host.Lines("[Player] Host").Select(l => string.Join(' ', l.Split(' ')[5..7]).TrimEnd(';')));
    }

    [Fact]
    public void TheSlimeHutchRegisterOpensTheResidentMatrixForItsOwnerOnly()
    {
        var host = HostRun.QuantumFarm();
        // The register is the tile right-clicked at 14,3 inside the hutch. The host opens it and
        // closes it, then Bob tries the same tile.
        host.Run("ticks 10", "money 20000", "give (O)390 500", "give (O)338 10", "give (O)337 1", "carpenterat Homestead1", "blueprint \"Slime Hutch\"", "clicktile 30 30", "cancel",
            "endday", "endday", "endday", "warp SlimeHutch 5 5", "slime 0 255 0 male", "rightclick 14 3", "menu", "closemenu",
            "farmhand Bob", "as Bob warp SlimeHutch 5 5", "as Bob rightclick 14 3", "as Bob menu");
        Assert.Contains("[Menu] QuantumFarm.AnimalHomeMatrixMenu", host.Output);
        Assert.Contains("[Bob] [Red] Only the Homestead owner can use this resident register.", host.Output);
        // "none" shows that no menu stayed open for Bob after his refusal.
        Assert.Contains("[Bob] [Menu] none", host.Output);
    }

    [Fact]
    public void RepeatingDayRewindsToASunnyDayAndOnlyOnlineOwnersPropertyAdvances()
    {
        const string Api = "api dortatro.QuantumFarm";
        var host = HostRun.QuantumFarm();
        // Rain plus one night puts the game on spring 2 in rain. After four crops are planted on
        // each homestead and one on each of two main-farm spots, F9 with "Yes" starts the
        // repeating day.
        host.Run("ticks 10", "qf_test setup confirm", "qf_test assign", "weather Rain", "endday", "hs_warp 1", "plant 745 30 30 2 2 1", "hs_warp 2", "plant 745 30 30 2 2 1",
            "warp Farm 30 30", "plant 745 30 12 1 1 1", "plant 745 30 30 1 1 1", "player", "press F9", "answer Yes", "player",
            $"{Api} IsHostSoloModeActive", $"{Api} ShouldAutomateLocation Homestead1", $"{Api} ShouldAutomateLocation Homestead2",
            "endday", "endday", "crops Homestead1", "crops Homestead2", "crops Farm");
        // days[0] is the player dump taken before F9, days[1] the one taken after it.
        string[] days = host.Lines("[Player] Host");
        Assert.Contains("day spring 2 Y1 600; raining True", days[0]);
        // The rewind lands on spring 1 without rain even though the day before was rainy.
        Assert.Contains("day spring 1 Y1 600; raining False", days[1]);
        // Homestead1 belongs to the online host and is automated; Homestead2's owner is offline
        // and is not.
        Assert.Equal(new[] { "[API] IsHostSoloModeActive returned True", "[API] ShouldAutomateLocation returned True", "[API] ShouldAutomateLocation returned False" }, host.Lines("[API]"));
        // the host's homestead and plot 1 grew two nights; the offline QF Test 2's homestead and plot 2 stayed as they were
        Assert.Equal(new[] { "[Crops] Homestead1: 4 crops, 0 ready; phase 1 day 2: 4", "[Crops] Homestead2: 4 crops, 0 ready; phase 1 day 0: 4", "[Crops] Farm: 2 crops, 0 ready; phase 1 day 0: 1; phase 1 day 2: 1" }, host.Lines("[Crops]"));
    }

    [Fact]
    public void TheAnimalMenuMoveButtonOpensTheMatrixThatMovesAndRenamesAnimalsForTheOwnerOnly()
    {
        var host = HostRun.QuantumFarm();
        // the matrix's first row at y 210, its home columns at x 450 and 574, its rename button at 400,620
        host.Run("ticks 10", "press F8", Wand, "hs_warp 1", "usetool 30 30", "answer Coop", "clicktile 40 30", "usetool 30 30", "answer Coop", "clicktile 48 30",
            "animalmenu White Chicken", "movebutton", "menu", "menuclick 574 210", "menuclick 100 210", "type Clucky", "menuclick 400 620",
            "menuclick 100 258", "type Clucky", "menuclick 400 620",
            "farmhand Bob", "as Bob hs_warp 1", "as Bob animalmenu White Chicken", "as Bob movebutton", "as Bob menuclick 450 210", "as Bob menuclick 100 258", "as Bob type Bobby", "as Bob menuclick 400 620");
        // The matrix rows step 48 pixels (210, 258, 306), so the second row's rename click at
        // 100,258 targets another animal and the second "Clucky" collides.
        Assert.Contains("[Menu] QuantumFarm.AnimalHomeMatrixMenu", host.Output);
        Assert.Contains("[HUD] Moved White Chicken to Coop.", host.Output);
        Assert.Contains("[HUD] Renamed White Chicken to Clucky.", host.Output);
        Assert.Contains("[HUD] Another animal already has that name.", host.Output);
        Assert.Contains("[Bob] [HUD] Only the homestead owner can move this animal.", host.Output);
        // Bob's column click and his rename are both refused: the move and the rename checks are
        // separate.
        Assert.Contains("[Bob] [HUD] Only the Homestead owner can rename this animal.", host.Output);
    }

    /// <summary>
    /// Setting Homestead1's owner id to 99 leaves the host without a homestead before F9 is
    /// pressed.
    /// </summary>
    [Fact]
    public void F9IsRefusedWhileTheHostHasNoHomestead()
    {
        var host = HostRun.QuantumFarm();
        host.Run("ticks 10", "endday", "locationdata Homestead1 dortatro.QuantumFarm/OwnerId 99", "press F9", "player");
        Assert.Contains("[HUD] The host doesn't have an assigned homestead to advance.", host.Output);
        // The date is still spring 2 after F9, so no rewind took place.
        Assert.Contains("day spring 2 Y1 600", host.Lines("[Player] Host")[0]);
    }

    [Fact]
    public void AnimalRelocationAndRenamePoliciesRefuseAFullHomeABuildingSiteAnEmptyNameAndALongOne()
    {
        var host = HostRun.QuantumFarm();
        // A third coop is ordered from the carpenter at 56,30 and is still a construction site
        // when the matrix opens. The two name attempts are an empty string and
        // "Abcdefghijklmnopqrstuvwxy", 25 letters, one over the limit.
        host.Run("ticks 10", "money 100000", "give (O)388 400", "give (O)390 150", "press F8", Wand, "hs_warp 1",
            "usetool 30 30", "answer Coop", "clicktile 40 30", "usetool 30 30", "answer Coop", "clicktile 48 30", "carpenterat Homestead1", "blueprint Coop", "clicktile 56 30", "cancel",
            "animalmenu White Chicken", "movebutton", "menuclick 574 210", "menuclick 574 258", "menuclick 706 306",
            "menuclick 100 210", "type", "menuclick 400 620", "type Abcdefghijklmnopqrstuvwxy", "menuclick 400 620");
        // The four refusals must appear in exactly this order and no other red message may appear.
        Assert.Equal(new[] { "[Red] That destination is full.", "[Red] That building is still under construction.", "[Red] Enter a name for the animal.", "[Red] Animal names can have at most 24 characters." }, host.Lines("[Red]"));
    }

    [Fact]
    public void RepeatingConstructionPolicyAdvancesAHomesteadBuildingOverAFestivalNightOnlyInRepeatingDayMode()
    {
        var host = HostRun.QuantumFarm();
        // From spring 1, eleven nights reach spring 12. The coop is ordered and one more night
        // passes, then F9 repeats the day and a further night follows, with a buildings dump after
        // each night.
        host.Run(new[] { "ticks 10", "money 100000", "give (O)388 400", "give (O)390 150" }.Concat(Enumerable.Repeat("endday", 11))
            .Concat(new[] { "carpenterat Homestead1", "blueprint Coop", "clicktile 56 30", "cancel", "endday", "hs_warp 1", "buildings", "press F9", "answer Yes", "endday", "hs_warp 1", "buildings" }).ToArray());
        // Robin rests on the Egg Festival (spring 13): the coop waits, until the repeating day's festival night advances it
        Assert.Equal(new[] { "[Building] Coop at Homestead1 56,30 (6x3), construction 3 days", "[Building] Coop at Homestead1 56,30 (6x3), construction 2 days" }, host.Lines("[Building] Coop"));
    }

    [Fact]
    public void TheAquariumRegisterMovesAndSwapsFishPopulationsBetweenTanks()
    {
        // The "FjordAquarium" argument is handed to the session. Two 3x3 aquariums go at 50,30 and
        // 54,30, and their first two tanks are stocked with different populations before the board
        // is opened at 7,3.
        var host = HostRun.QuantumFarm("FjordAquarium");
        // two boards: the first Aquarium's tanks 1 and 2 at x 440 and 541, the second's tank 1 at x 852, all on row y 220
        host.Run("ticks 10", "hs_warp 1", "build garnovex.HomesteadFarmhands_Aquarium 50 30 3 3", "build garnovex.HomesteadFarmhands_Aquarium 54 30 3 3",
            "aquarium_stock 0 699 3 5", "aquarium_stock 1 700 2 4", "warp Aquarium50_30 5 5", "rightclick 7 3",
            "menuclick 541 220", "menuclick 852 220", "menuclick 440 220", "menuclick 541 220", "aquarium_tanks");
        // Picking a destination tank that already holds a population produces this red message.
        Assert.Contains("[Red] Bullhead ×2 already lives there.", host.Output);
        Assert.Contains("[HUD] Moved the fish population to Aquarium (54,30), tank 1.", host.Output);
        Assert.Contains("[HUD] Swapped fish populations with Aquarium (50,30), tank 1.", host.Output);
        Assert.Contains("[HUD] Moved the fish population to Aquarium (50,30), tank 2.", host.Output);
        // Empty tanks are filtered out; each surviving population keeps its own count and capacity
        // (3/5 and 2/4) through the moves and the swap.
        Assert.Equal(new[] { "[Aquarium] tank 1: 700 2/4, output none, request 0 ", "[Aquarium] tank 0: 699 3/5, output none, request 0 " }, host.Lines("[Aquarium]").Where(l => !l.Contains("empty")));
    }

    [Fact]
    public void ARealOnlineFarmhandsHomesteadAdvancesWhileAFarmhandWhoLeftStaysFrozen()
    {
        const string Api = "api dortatro.QuantumFarm";
        var host = HostRun.QuantumFarm();
        // Bob owns Homestead2 and Carol owns Homestead3. Both plant before F9, and Carol leaves
        // after the repeating day starts.
        host.Run("ticks 10", "farmhand Bob", "farmhand Carol", "ticks 10", "endday", "hs_warp 2", "plant 745 30 30 2 2 1", "hs_warp 3", "plant 745 30 30 2 2 1",
            "warp Farm 30 30", "press F9", "answer Yes", "leave Carol", $"{Api} IsHostSoloModeActive", $"as Bob {Api} IsHostSoloModeActive",
            $"{Api} ShouldAutomateLocation Homestead2", $"{Api} ShouldAutomateLocation Homestead3", "endday", "endday", "crops Homestead2", "crops Homestead3");
        // Every online player, Bob included, is told that repeating-day mode has started.
        Assert.Contains("[Bob] [HUD] Repeating-day mode is active. Online players' homesteads and Main Farm plots will advance; offline players' property remains frozen.", host.Output);
        Assert.Contains("[HUD] A player left repeating-day mode; their homestead is now frozen.", host.Output);
        // Output is split directly so that Bob's prefixed "[API]" lines count too; TrimEnd('\r')
        // removes the carriage return left by CRLF line endings.
        Assert.Equal(new[] { "[API] IsHostSoloModeActive returned True", "[Bob] [API] IsHostSoloModeActive returned True", "[API] ShouldAutomateLocation returned True", "[API] ShouldAutomateLocation returned False" },
            host.Output.Split('\n').Where(l => l.Contains("[API]")).Select(l => l.TrimEnd('\r')));
        // Bob's homestead grew two nights; Carol, offline since she left, finds hers as she left it
        Assert.Equal(new[] { "[Crops] Homestead2: 4 crops, 0 ready; phase 1 day 2: 4", "[Crops] Homestead3: 4 crops, 0 ready; phase 1 day 0: 4" }, host.Lines("[Crops]"));
    }

    [Fact]
    public void RepeatingConstructionRecoveryAdvancesAConstructionThatStalledOverAnOrdinaryNightOnlyInRepeatingDayMode()
    {
        var host = HostRun.QuantumFarm();
        // The coop and Robin's record are both seeded with 3 days left. "skipdayupdate Homestead1"
        // makes the next night skip that homestead, first on an ordinary night and then on a
        // repeating-day night.
        host.Run("ticks 10", "endday", "hs_warp 1", "build Coop 56 30 6 3 3", "builder Robin Coop 56 30 3", "skipdayupdate Homestead1", "endday", "hs_warp 1", "buildings",
            "press F9", "answer Yes", "skipdayupdate Homestead1", "endday", "hs_warp 1", "buildings");
        // the night's day update misses the homestead both times: an ordinary night leaves the coop as it was; a repeating day's night repairs it and Robin's record
        Assert.Equal(new[] { "[Building] Coop at Homestead1 56,30 (6x3), construction 3 days", "[Building] Coop at Homestead1 56,30 (6x3), construction 2 days" }, host.Lines("[Building] Coop"));
        // Robin's record must fall in step with the building: 3 days after the ordinary night, 2
        // after the repeating one.
        Assert.Equal(new[] { "[Builder] Robin: Coop at 56,30, 3 days", "[Builder] Robin: Coop at 56,30, 2 days" }, host.Lines("[Builder]"));
        // Exactly one recovery is logged, for the repeating-day night only, and it happens before
        // saving.
        Assert.Single(host.Lines("[INFO QuantumFarm] Recovered stalled repeating-day construction for Coop at Homestead1 (56, 30) before saving."));
    }
}
