/*
 * Runs HomesteadFarmhands' worker jobs end to end through a QuantumFarm host. BuildLodge buys and
 * places a Worker Farmhouse at Homestead1 40,20, sleeps three nights for its construction and
 * returns to homestead 1. Its supply locker sits at 40,22 and its harvest bin at 46,22, and its
 * ledger is clicked at 44,22. HireOne funds the payroll and hires the first worker. Each test then
 * adds crops, animals, pots or items, usually sets the clock to 7:00 and lets ticks pass. Finally
 * it checks the tiles, animals, chests, HUD lines or log lines that result.
 */
namespace QuantumFarm.Tests;

/// <summary>HomesteadFarmhands' jobs on a QuantumFarm homestead, with the part loaded as QuantumFarm's module.</summary>
public class HomesteadFarmhandsJobsTests
{
    private static readonly string[] BuildLodge =
    {
        "ticks 10", "give 388 300", "give 390 100", "give 428 5", "money 30000",
        "carpenterat Homestead1", "blueprint garnovex.HomesteadFarmhands_WorkerLodge", "clicktile 40 20", "endday", "endday", "endday", "hs_warp 1",
    };

    /// <summary>
    /// Each call makes its own host, and every script starts with the lodge already built.
    /// </summary>
    private static HostRun Run(params string[] lines)
    {
        var host = HostRun.QuantumFarm();
        host.Run(BuildLodge.Concat(lines).ToArray());
        return host;
    }

    [Fact]
    public void WorkerFarmhouseOncePerHomesteadNeverOnTheMainFarm_Silo999_NoAutoGrabber()
    {
        // A second lodge blueprint is tried on Homestead1 and at the farm's carpenter, but only
        // BuildLodge's first one ever shows the site prompt, and the farm's carpenter list leaves
        // the lodge out. The silo on the homestead reports a cap of 999, and the animal shop's
        // first line is Hay alone.
        var host = Run("give 388 300", "give 390 100", "give 428 5", "money 30000",
            "carpenterat Homestead1", "blueprint garnovex.HomesteadFarmhands_WorkerLodge", "carpenterat Farm",
            "buildings", "build Silo 30 30 3 3", "hay Homestead1", "shop AnimalShop");
        Assert.Single(host.Lines("[Menu] Choose a site for the Worker Farmhouse."));
        Assert.Contains("[Building] garnovex.HomesteadFarmhands_WorkerLodge at Homestead1 40,20 (7x3), construction 0 days", host.Output);
        Assert.DoesNotContain("WorkerLodge", host.Lines("[Menu] Carpenter menu (Robin) for Farm:")[0]);
        Assert.Contains("[Hay] Homestead1: 0/999", host.Output);
        Assert.Equal("[Shop] AnimalShop: Hay", host.Lines("[Shop]")[0]);
    }

    [Fact]
    public void SuppliesTakesOnlyFarmhandItemsAndHarvestTakesNothing()
    {
        // Both items go to the locker and only the first is kept. The second is also refused by
        // the bin, each time greyed out as Hay, so the locker's line repeats and the bin stays
        // empty.
        var host = Run("give 472 5", "give 178 3", "rightclick 40 22", "deposit 472", "deposit 178", "closemenu", "rightclick 46 22", "deposit 178",
            "chest Homestead1 30 30", "give (T)Hoe", "usetool 46 22", "usetool 30 30", "objects Homestead1", "player");
        Assert.Equal(new[]
        {
            "[Chest] Farmhand Supply Locker: (O)472 Parsnip Seeds x5",
            "[Chest] Farmhand Supply Locker: (O)472 Parsnip Seeds x5",
            "[Chest] Farmhand Harvest Bin: ",
            "[Chest] Homestead1 30,30: ",
        }, host.Lines("[Chest]"));
        Assert.Equal(2, host.Lines("[Menu] Hay is greyed out").Length);
        // a tool hit leaves the empty HARVEST chest in place, while an ordinary empty chest comes off to the player
        Assert.Equal(new[] { "[Object] Farmhand Supply Locker at Homestead1 40,22", "[Object] Farmhand Harvest Bin at Homestead1 46,22" }, host.Lines("[Object]"));
        Assert.Contains("[Player]   item (BC)130 Chest x1", host.Output);
    }

    [Fact]
    public void LedgerFundsHiresDismissesChecksAssignsAndShowsStatus()
    {
        // Funding starts from 3,000g. 1,000g goes in, the 5,000g request is cut to the 2,000g
        // left, and the last 1,000g request finds no money. The hire takes 250g, leaving the
        // 2,750g the final status shows after the dismissal.
        string[] ledger = { "rightclick 44 22" }, worker = { "rightclick 44 22", "answer Worker1Menu", "dialogue" };
        var host = Run(new[] { "money 3000" }
            .Concat(ledger).Append("answer Fund1000").Concat(ledger).Append("answer Fund5000").Concat(ledger).Append("answer Fund1000")
            .Concat(worker).Append("answer Hire:Worker1").Concat(worker).Append("answer CheckNow").Concat(worker).Append("answer AssignGreenhouses")
            .Concat(worker).Concat(new[] { "answer AssignArea", "leftclick 28 28", "leftclick 33 31" }).Concat(worker).Append("answer Dismiss:Worker1").Concat(ledger).Concat(new[] { "answer Status", "dialogue" }).ToArray());
        // Names and the field-tile count vary, so the regex turns a capitalised name before "
        // was", "'s" or " is" into W and the number before " current" into N. With no time command
        // yet, CheckNow reports off duty. The area corners 28,28 and 33,31 span 6 by 4, which
        // gives the 24 tiles.
        Assert.Equal(new[]
        {
            "[HUD] Deposited 1,000g. Payroll balance: 1,000g / 28,000g.",
            "[HUD] Deposited 2,000g. Payroll balance: 3,000g / 28,000g.",
            "[HUD] No funds were deposited; the bank may be full or the player may not have enough money.",
            "[HUD] W was hired and paid 250g for today's shift.",
            "[HUD] W is off duty. Work hours are 610–2600.",
            "[HUD] Assigned 1 greenhouse to Grower.",
            "[HUD] On the homestead, click one corner of the farmer's work area. Right-click or Escape cancels.",
            "[HUD] First corner selected. Move to the opposite corner and click to confirm.",
            "[HUD] Assigned 24 tiles to Farmer, including N current field tiles.",
            "[HUD] W's employment has ended.",
        }, host.Lines("[HUD]").Select(l => System.Text.RegularExpressions.Regex.Replace(l, @"^\[HUD\] [A-Z][a-z]+(?= was|'s| is)|(?<=including )\d+(?= current)", m => m.Value.StartsWith('[') ? "[HUD] W" : "N")));
        Assert.Contains("[Dialogue] Payroll: 2,750g / 28,000g.^Daily tasks: no scan yet.", host.Output);
    }

    [Fact]
    public void AFarmhandsLedgerRequestsCrossToTheHostAndBack()
    {
        var host = HostRun.QuantumFarm();
        // Bob's lodge goes on Homestead2 through the same script, minus the host's warp to
        // homestead 1, and Bob warps there himself.
        host.Run(new[] { "ticks 10", "farmhand Bob" }.Concat(BuildLodge.Select(l => l.Replace("Homestead1", "Homestead2")).Where(l => l != "hs_warp 1"))
            .Concat(new[] { "as Bob hs_warp 2", "ticks 40", "as Bob money 1000", "as Bob rightclick 44 22", "as Bob answer Fund5000", "as Bob rightclick 44 22", "as Bob answer Fund1000",
                "as Bob rightclick 44 22", "as Bob answer Worker2Menu", "as Bob dialogue", "as Bob answer Hire:Worker2",
                "as Bob rightclick 44 22", "as Bob answer Worker2Menu", "as Bob dialogue", "as Bob answer Dismiss:Worker2" }).ToArray());
        string[] replies = host.Lines("[Bob] [HUD]");
        // Bob's 1,000g all goes in on the 5,000g request, leaving nothing for the next 1,000g one.
        // Replies appear under Bob's [Bob] prefix, while the host's own HUD shows only the lodge's
        // completion.
        Assert.Equal("[Bob] [HUD] Deposited 1,000g. Payroll balance: 1,000g / 28,000g.", replies[0]);
        Assert.Equal("[Bob] [HUD] No funds were deposited; the bank may be full or the player may not have enough money.", replies[1]);
        Assert.EndsWith("was hired and paid 250g for today's shift.", replies[2]);
        Assert.EndsWith("'s employment has ended.", replies[3]);
        Assert.Equal(new[] { "[HUD] Host's garnovex.HomesteadFarmhands_WorkerLodge construction completed!" }, host.Lines("[HUD]"));
    }

    [Fact]
    public void DailyWagesComeFromThePayrollBankUntilItIsShort()
    {
        string[] status = { "hs_warp 1", "rightclick 44 22", "answer Status", "dialogue" };
        // a second lodge on another homestead: each morning's day start runs over both
        var host = Run(new[] { "hs_warp 3", "build garnovex.HomesteadFarmhands_WorkerLodge 40 20 7 3", "hs_warp 1", "money 1000", "rightclick 44 22", "answer Fund1000", "rightclick 44 22", "answer Worker1Menu", "dialogue", "answer Hire:Worker1",
                "rightclick 44 22", "answer Worker2Menu", "dialogue", "answer Hire:Worker2", "endday" }
            .Concat(status).Append("endday").Concat(status).Append("buildings").ToArray());
        // Funding 1,000g and paying two 250g hires leaves 500g, which the next day start spends on
        // both wages. On the following day, with 0g, both workers are unpaid and the lodge records
        // Worker2's shortage.
        Assert.Contains("payroll for 2 workers at Homestead1|40,20: 500g -> 0g.", host.Output);
        Assert.DoesNotContain("failed in the DayStarted event", host.Output);
        string[] dialogues = host.Lines("[Dialogue] Payroll: 0g");
        Assert.Matches(@"Worker 1: \w+ \(paid,.*Worker 2: \w+ \(paid,", dialogues[0]);
        Assert.Matches(@"Worker 1: \w+ \(unpaid,.*Worker 2: \w+ \(unpaid,", dialogues[1]);
        Assert.Contains("Issue/Worker2=Payroll is short; 250g is required for today's shift.", host.Lines("[Building] garnovex.HomesteadFarmhands_WorkerLodge")[0]);
    }

    [Fact]
    public void TheScanQueuesTheHomesteadsAndThePlotsWorkBlockedUntilSuppliesArrive()
    {
        // The first scan runs with nothing in SUPPLIES, so greenhouse planting is blocked. After
        // five seeds go in and 40 ticks pass, the second scan lists the same job unblocked.
        var host = Run("money 1000", "rightclick 44 22", "answer Fund1000", "rightclick 44 22", "answer Worker1Menu", "dialogue", "answer Hire:Worker1",
            "rightclick 44 22", "answer Worker1Menu", "dialogue", "answer AssignGreenhouses", "farmhands_work", "farmhands_status", "give 472 5", "rightclick 40 22", "deposit 472", "closemenu", "ticks 40", "farmhands_work");
        string[] first = host.Lines("[INFO QuantumFarm]     Queue 1:");
        Assert.Equal(2, first.Length);
        Assert.EndsWith("priority 9 greenhouse planting, Grower trip 1, BLOCKED: waiting for crop seeds in SUPPLIES — [Greenhouses] Plant empty bed at Greenhouse (0,0)", first[0]);
        Assert.EndsWith("priority 9 greenhouse planting, Grower trip 1 — [Greenhouses] Plant empty bed at Greenhouse (0,0)", first[1]);
        Assert.Contains(host.Lines("[INFO QuantumFarm]     Queue"), l => l.Contains("maintenance, Gardener trip 1 — [Forage and grounds] Clear debris at Farm"));
        Assert.Contains("[INFO QuantumFarm] Farmhand status [Homestead1|40,20]:", host.Output);
        // The status dump comes before the seeds are deposited, so SUPPLIES still counts 0 of 36
        // slots.
        Assert.Contains("supplies=tile=40,22, locked=False, items=0/36; harvest=tile=46,22, locked=False, items=0/70", host.Output);
    }

    [Fact]
    public void TraceRecordsAWorkersMovesAndExportsThemAsJson()
    {
        // Tracing covers 600 ticks from 7:00. The export path is read off the log line and must
        // lie under the game path.
        var host = Run("money 1000", "rightclick 44 22", "answer Fund1000", "rightclick 44 22", "answer Worker1Menu", "dialogue", "answer Hire:Worker1",
            "farmhands_trace start", "time 0700", "ticks 600", "farmhands_trace stop", "farmhands_trace status");
        string exported = host.Lines("[INFO QuantumFarm] Farmhand movement trace exported to ")[0].Split(" exported to ")[1];
        Assert.StartsWith(host.GamePath, exported);
        var trace = System.Text.Json.JsonDocument.Parse(File.ReadAllText(exported)).RootElement;
        // A lodge key joins the homestead and the lodge tile, and a worker key adds the worker
        // slot to it.
        Assert.Equal("Homestead1|40,20", trace.GetProperty("WorkAtStart")[0].GetProperty("LodgeKey").GetString());
        Assert.Contains(trace.GetProperty("Samples").EnumerateArray(), sample => sample.TryGetProperty("Event", out var e) && e.GetString() == "assignment-acquired"
            && sample.GetProperty("WorkerKey").GetString() == "Homestead1|40,20|Worker1");
        Assert.Matches(@"Farmhand movement trace: stopped, [1-9]\d* sample\(s\), 0 dropped\.", host.Output);
    }

    [Fact]
    public void AutoGrabbersBecomeChestsTheAutoFeederIsOffAndEmptyCrabPotsNeedBait()
    {
        // No lodge is built here. The auto-grabber holding three eggs is replaced after 70 ticks
        // by a storage object with the same eggs, and feeding with 10 hay in the silo leaves the
        // chicken at fullness 0 and the hay still at 10.
        var host = HostRun.QuantumFarm();
        host.Run("ticks 10", "hs_warp 1", "build Silo 30 30 3 3", "build Coop 20 30 6 3", "animalin 20 30 Clucky", "grabber 20 30 176 3",
            "ticks 70", "indoorobjects 20 30", "hay Homestead1 10", "feedall 20 30", "hay Homestead1", "crabpot 10 40", "profession 11", "crabpot 12 40");
        Assert.Equal("[Object] Retired Auto-Grabber Storage at 3,3: (O)176 Egg x3", host.Lines("[Object]")[0]);
        Assert.Equal("[Animal] Clucky: fullness 0", host.Lines("[Animal]")[0]);
        Assert.Equal(new[] { "[Hay] Homestead1: 10/999", "[Hay] Homestead1: 10/999" }, host.Lines("[Hay]"));
        // a Luremaster needs no bait in the game; with HomesteadFarmhands an empty pot needs it all the same
        Assert.Equal(new[] { "[Object] Crab Pot at 10,40: needs bait True", "[Object] Crab Pot at 12,40: needs bait True" }, host.Lines("[Object] Crab Pot"));
    }

    /// <summary>
    /// Funds 1,000g and hires worker 1, whose 250g shift is paid at once, leaving 750g.
    /// </summary>
    private static readonly string[] HireOne =
    {
        "money 1000", "rightclick 44 22", "answer Fund1000", "rightclick 44 22", "answer Worker1Menu", "dialogue", "answer Hire:Worker1",
    };

    [Fact]
    public void TheFarmerHarvestsIntoHarvestClearsDeadCropsAndWatersDryOnes()
    {
        // Of the three crops at 30–32,30, the ripe one is harvested into the bin, the dead one is
        // cleared and the young one is watered, with the hoe and watering can supplied first.
        var host = Run(new[] { "crop 30 30 472 ripe", "crop 31 30 472 dead", "crop 32 30 472 young" }.Concat(HireOne)
            .Concat(new[] { "give (T)Hoe", "give (T)WateringCan", "rightclick 40 22", "deposit (T)Hoe", "deposit (T)WateringCan", "closemenu",
                "time 0700", "ticks 3000", "dirt", "chest Homestead1 46 22" }).ToArray());
        // Sorted so the check does not depend on the dump's order.
        Assert.Equal(new[] { "[Dirt] 30,30: dry, no crop", "[Dirt] 31,30: dry, no crop", "[Dirt] 32,30: wet, crop 472 phase 0" }, host.Lines("[Dirt]").Order());
        Assert.Equal("[Chest] Homestead1 46,22: (O)24 Parsnip x1", host.Lines("[Chest]").Last());
    }

    [Fact]
    public void TheRancherPetsAndFeedsFromTheSiloAndCollectsProducts()
    {
        // The egg placed at 3,4 inside the coop ends up in the bin. The Rancher pets the chicken
        // to friendship 15 and feeds it from the silo, taking the hay from 20 to 19.
        var host = Run(new[] { "build Silo 30 30 3 3", "build Coop 20 26 6 3", "animalin 20 26 Clucky", "hay Homestead1 20", "putin 20 26 3 4 176" }.Concat(HireOne)
            .Concat(new[] { "time 0700", "ticks 3000", "animalsin 20 26", "hay Homestead1", "indoorobjects 20 26", "chest Homestead1 46 22" }).ToArray());
        Assert.Equal("[Animal] Clucky: fullness 255, pet True, friendship 15, produce none", host.Lines("[Animal]")[0]);
        Assert.Equal("[Hay] Homestead1: 19/999", host.Lines("[Hay]")[1]);
        Assert.Empty(host.Lines("[Object]"));
        Assert.Equal("[Chest] Homestead1 46,22: (O)176 Egg x1", host.Lines("[Chest]").Last());
    }

    [Fact]
    public void TheRancherMilksShearsAndCutsSurplusGrassIntoTheSilo()
    {
        // a second worker, as the Gardener's debris comes first in the queue; the iridium scythe cuts a whole tuft into one hay
        var host = Run(new[] { "build Silo 30 30 3 3", "build Barn 20 26 7 4", "animalin 20 26 Bessie White Cow", "animalin 20 26 Dolly Sheep", "hay Homestead1 20" }.Concat(HireOne)
            .Concat(new[] { "rightclick 44 22", "answer Worker2Menu", "dialogue", "answer Hire:Worker2", "give (W)66", "rightclick 40 22", "deposit (W)66", "closemenu",
                "terrain Homestead1", "time 0700", "ticks 3000", "terrain Homestead1", "hay Homestead1", "endday", "hs_warp 1", "animalsin 20 26", "time 0700", "ticks 3000", "animalsin 20 26", "chest Homestead1 46 22" }).ToArray());
        // Grass counts before and after the first day's work come from the two terrain dumps.
        int[] grass = host.Lines("[Terrain]").Select(l => int.Parse(System.Text.RegularExpressions.Regex.Match(l, @"Grass (\d+)").Groups[1].Value)).ToArray();
        Assert.True(grass[1] < grass[0]);
        // Two hay fed leaves 18, and each tuft cut adds one back. For example, with 40 tufts
        // before and 35 after, the silo would read 23.
        Assert.Equal($"[Hay] Homestead1: {20 - 2 + grass[0] - grass[1]}/999", host.Lines("[Hay]")[1]);
        // The first pair is read the next morning: produce is waiting, fullness is 0, pet is
        // False, and friendship is 15 from the first day. On the second day the Rancher milks and
        // shears, so produce is none, friendship reaches 30 and the bin holds one Milk and one
        // Wool.
        Assert.Equal(new[]
        {
            "[Animal] Bessie: fullness 0, pet False, friendship 15, produce 184", "[Animal] Dolly: fullness 0, pet False, friendship 15, produce 440",
            "[Animal] Bessie: fullness 255, pet True, friendship 30, produce none", "[Animal] Dolly: fullness 255, pet True, friendship 30, produce none",
        }, host.Lines("[Animal]"));
        Assert.Equal("[Chest] Homestead1 46,22: (O)184 Milk x1, (O)440 Wool x1", host.Lines("[Chest]").Last());
    }

    [Fact]
    public void TheGrowerHarvestsPlantsAndWatersOnlyAnAssignedGreenhouse()
    {
        string[] assign = { "rightclick 44 22", "answer Worker1Menu", "dialogue", "answer AssignGreenhouses" };
        string[] supplies = { "give (T)Hoe", "give (T)WateringCan", "give 472 10", "give 368 1", "rightclick 40 22", "deposit (T)Hoe", "deposit (T)WateringCan", "deposit 472", "deposit 368", "closemenu" };
        string[] work = { "time 0700", "ticks 6000", "dirt Greenhouse", "chest Homestead1 46 22" };
        string[] ripe = { "warp Greenhouse 5 5", "crop 20 5 472 ripe", "hs_warp 1" };
        // Both hosts run the same script, one with the greenhouse assigned and one without.
        var assigned = Run(ripe.Concat(HireOne).Concat(assign).Concat(supplies).Concat(work).ToArray());
        var unassigned = Run(ripe.Concat(HireOne).Concat(supplies).Concat(work).ToArray());
        // Ten seeds give ten wet, planted beds, and the single fertilizer lands on bed 0,0. The
        // ripe crop at 20,5 is harvested but not replanted.
        Assert.Equal(10, assigned.Lines("[Dirt]").Count(l => l.Contains(": wet, crop 472 phase 0")));
        Assert.Contains("[Dirt] 0,0: wet, crop 472 phase 0, fertilizer (O)368", assigned.Output); // the game's fertilizer checks read the qualified id
        Assert.Contains("[Dirt] 20,5: dry, no crop", assigned.Output);
        Assert.Equal("[Chest] Homestead1 46,22: (O)24 Parsnip x1", assigned.Lines("[Chest]").Last());
        // Without the assignment nothing in the greenhouse is watered, and the ripe crop stays at
        // phase 4.
        Assert.DoesNotContain(unassigned.Lines("[Dirt]"), l => l.Contains(": wet"));
        Assert.Contains("[Dirt] 20,5: dry, crop 472 phase 4", unassigned.Output);
    }

    [Fact]
    public void TheGardenerDoesTheTrackersWorkOnTheHomesteadThenOnThePlot()
    {
        // The debris at 30,30 is cleared, and the acorn and spawned forage both go to the bin, so
        // only the two chests remain as objects.
        var host = Run(new[] { "drop 30 30 294", "drop 31 30 309", "drop 32 30 16 spawned" }.Concat(HireOne)
            .Concat(new[] { "time 0700", "ticks 3000", "farmhands_status", "objects Homestead1", "chest Homestead1 46 22" }).ToArray());
        Assert.Equal(new[] { "[Object] Farmhand Supply Locker at Homestead1 40,22", "[Object] Farmhand Harvest Bin at Homestead1 46,22" }, host.Lines("[Object]"));
        Assert.Equal("[Chest] Homestead1 46,22: (O)16 Wild Horseradish x1, (O)309 Acorn x1", host.Lines("[Chest]").Last());
        Assert.Matches(@"Gardener status \[Farm\|Homestead1\|40,20\]: .*cleared=[1-9].*kind=Debris", host.Output);
    }

    [Fact]
    public void TheCrabberEmptiesAndRebaitsTheOwnersCrabPots()
    {
        // Pot 20,30 holds a catch and 22,30 is empty. With five bait in SUPPLIES both end baited
        // with no catch, and the catch goes to the bin.
        var host = Run(new[] { "crabpot 20 30 715", "crabpot 22 30" }.Concat(HireOne)
            .Concat(new[] { "give 685 5", "rightclick 40 22", "deposit 685", "closemenu", "time 0700", "ticks 4000", "crabpots", "chest Homestead1 46 22" }).ToArray());
        // Only the last two matching lines, from the crabpots dump after the work, are compared.
        Assert.Equal(new[] { "[Object] Crab Pot at 20,30: bait Bait, catch none", "[Object] Crab Pot at 22,30: bait Bait, catch none" }, host.Lines("[Object] Crab Pot at 2").Skip(2));
        Assert.Equal("[Chest] Homestead1 46,22: (O)715 Lobster x1", host.Lines("[Chest]").Last());
    }

    [Fact]
    public void TheCrabberCollectsAquariumOutputAndFillsItsRequestFromSupplies()
    {
        var host = HostRun.QuantumFarm("FjordAquarium");
        // The tank is stocked with three of five (O)698 and asks for it. Two are supplied: one
        // goes into the tank, raising it to 4/5, and one stays in the locker. Meanwhile three
        // (O)812 of output reach the bin.
        host.Run(BuildLodge.Concat(new[] { "build garnovex.HomesteadFarmhands_Aquarium 50 30 3 3", "farmhand Bob" }).Concat(HireOne) // the tank asks once a day, with a farmhand online too
            .Concat(new[] { "endday", "aquarium_stock 0 698 3 5", "endday", "hs_warp 1", "give 698 2", "rightclick 40 22", "deposit 698", "closemenu", "time 0700", "ticks 4000", "aquarium_tanks", "chest Homestead1 46 22", "chest Homestead1 40 22" }).ToArray());
        Assert.Equal("[Aquarium] tank 0: 698 4/5, output none, request 0 (O)698", host.Lines("[Aquarium]")[0]);
        Assert.Equal(new[] { "[Chest] Homestead1 46,22: (O)812 812 x3", "[Chest] Homestead1 40,22: (O)698 698 x1" }, host.Lines("[Chest]").TakeLast(2));
    }
}
