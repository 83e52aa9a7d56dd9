/*
 * Checks the rules beneath the farmhand jobs one at a time: payroll, the SUPPLIES allow list,
 * work-area selection, queue classification, crab-pot trip batching and role acquisition. Each
 * test builds the same lodge as the jobs tests, hires with Hire and reads HUD lines, log lines or
 * the exported movement trace. TraceEvents parses that JSON, keeping only samples that carry an
 * Event name. Hud replaces a hired worker's name with W.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace QuantumFarm.Tests;

/// <summary>The rules HomesteadFarmhands' jobs rest on, run through the host program on a homestead with a Worker Farmhouse.</summary>
public class HomesteadFarmhandsRuleTests
{
    private static readonly string[] BuildLodge =
    {
        "ticks 10", "give 388 300", "give 390 100", "give 428 5", "money 30000",
        "carpenterat Homestead1", "blueprint garnovex.HomesteadFarmhands_WorkerLodge", "clicktile 40 20", "endday", "endday", "endday", "hs_warp 1",
    };

    private static string[] Hire(int worker) => new[] { "rightclick 44 22", $"answer Worker{worker}Menu", "dialogue", $"answer Hire:Worker{worker}" };

    private static HostRun Run(params string[] lines)
    {
        var host = HostRun.QuantumFarm();
        host.Run(BuildLodge.Concat(lines).ToArray());
        return host;
    }

    /// <summary>The exported movement trace's work and assignment events, as (event name, sample).</summary>
    private static IEnumerable<(string Event, JsonElement Sample)> TraceEvents(HostRun host)
        => JsonDocument.Parse(File.ReadAllText(host.Lines("[INFO QuantumFarm] Farmhand movement trace exported to ")[0].Split(" exported to ")[1])).RootElement
            .GetProperty("Samples").EnumerateArray().Where(e => e.TryGetProperty("Event", out _)).Select(e => (e.GetProperty("Event").GetString() ?? "", e));

    private static string[] Hud(HostRun host) => host.Lines("[HUD]").Select(l => Regex.Replace(l, @"^\[HUD\] [A-Z][a-z]+ was", "[HUD] W was")).ToArray();

    [Fact]
    public void Payroll_PaysAWageOnlyWhenTheBankCoversItOncePerDayAndCapsDeposits()
    {
        // 499g pays worker 1's 250g shift but leaves 249g, too little for worker 2, who is hired
        // unpaid. The later 1g deposit makes 250g, which pays worker 2 at once and shows 0g. With
        // the balance set to 27,600g, a 1,000g request takes only 400g and reaches the 28,000g
        // cap.
        var host = Run(new[] { "money 499", "rightclick 44 22", "answer Fund1000" }.Concat(Hire(1)).Concat(Hire(2))
            .Concat(new[] { "money 1", "rightclick 44 22", "answer Fund1000", "moddata 40 20 garnovex.HomesteadFarmhands/PayrollBalance 27600",
                "money 40000", "rightclick 44 22", "answer Fund1000", "endday", "hs_warp 1", "ticks 100", "rightclick 44 22", "answer Status", "dialogue" }).ToArray());
        Assert.Equal(new[]
        {
            "[HUD] Deposited 499g. Payroll balance: 499g / 28,000g.",
            "[HUD] W was hired and paid 250g for today's shift.",
            "[HUD] W was hired. Deposit at least 250g to start today's shift.",
            "[HUD] Deposited 1g. Payroll balance: 0g / 28,000g.",
            "[HUD] Deposited 400g. Payroll balance: 28,000g / 28,000g.",
        }, Hud(host));
        // The second day start takes two 250g wages, so 28,000g becomes 27,500g.
        Assert.Equal(new[]
        {
            "[INFO QuantumFarm] Reconciled 1:spring:4 payroll for 1 worker at Homestead1|40,20: 250g -> 0g.",
            "[INFO QuantumFarm] Reconciled 1:spring:5 payroll for 2 workers at Homestead1|40,20: 28,000g -> 27,500g.",
        }, host.Lines("[INFO QuantumFarm] Reconciled"));
        Assert.StartsWith("[Dialogue] Payroll: 27,500g / 28,000g.", host.Lines("[Dialogue] Payroll")[0]);
    }

    [Fact]
    public void SupplyAllowList_TakesToolsFencesBaitFertilizerAndSaplingsButNotProduce()
    {
        // Tools, fences, bait, fertilizer and saplings are accepted, while the produce item (O)24
        // is greyed out.
        var host = Run("give (T)Hoe", "give 322 5", "give 685 5", "give 368 5", "give 628 1", "give 24 2", "rightclick 40 22",
            "deposit (T)Hoe", "deposit 322", "deposit 685", "deposit 368", "deposit 628", "deposit 24");
        Assert.Equal("[Chest] Farmhand Supply Locker: (T)Hoe Hoe x1, (O)322 Wood Fence x5, (O)685 Bait x5, (O)368 Basic Fertilizer x5, (O)628 Cherry Sapling x1",
            host.Lines("[Chest]").Last());
        Assert.Equal(new[] { "[Menu] Parsnip is greyed out; it can't be put in." }, host.Lines("[Menu] Parsnip"));
    }

    [Fact]
    public void WorkArea_RefusesTooWideAndUnworkableAreasAndCountsOnlyFreeFieldTiles()
    {
        // Every second click pairs with the first corner at 41,20. 10,21 makes a span 32 wide
        // (41−10+1), over the 25 limit. 42,21 gives a 2x2 area with nothing to till. 39,19 gives 3
        // by 2, six tiles, and the count of 3 matches the three young crops inside.
        var host = Run(new[] { "money 1000", "rightclick 44 22", "answer Fund1000" }.Concat(Hire(1)).Concat(new[] { "drop 39 19 294", "crop 40 19 472 young", "crop 41 19 472 young",
            "crop 39 20 472 young", "rightclick 44 22", "answer Worker1Menu", "dialogue", "answer AssignArea", "leftclick 41 20", "leftclick 10 21", "leftclick 42 21", "leftclick 39 19", "buildings" }).ToArray());
        Assert.Equal(new[]
        {
            "[HUD] First corner selected. Move to the opposite corner and click to confirm.",
            "[HUD] The work area can be at most 25 by 25 tiles.",
            "[HUD] The selected area contains no tilled or tillable field tiles.",
            "[HUD] Assigned 6 tiles to Farmer, including 3 current field tiles.",
        }, host.Lines("[HUD]").TakeLast(4));
        Assert.Contains("FieldZone=39,19;40,19;41,19;39,20;40,20;41,20;", host.Output);
    }

    [Fact]
    public void WorkQueueLogic_ClassifiesEachKindOfWorkIntoItsQueueAndRole()
    {
        var host = HostRun.QuantumFarm("FjordAquarium");
        host.Run(BuildLodge.Concat(new[] { "build garnovex.HomesteadFarmhands_Aquarium 50 30 3 3", "endday", "aquarium_stock 0 698 3 5", "endday", "hs_warp 1",
            "crop 30 30 472 ripe", "crop 31 30 472 young", "drop 32 30 294", "drop 33 30 16 spawned", "crabpot 20 40 715", "crabpot 22 40", "build Coop 20 26 6 3",
            "animalin 20 26 Clucky", "putin 20 26 3 4 176", "warp Greenhouse 5 5", "crop 20 5 472 ripe", "hs_warp 1", "farmhands_work" }).ToArray());
        // The regex strips the queue prefix and any trip number, so each line compares as
        // priority, work kind, role, block reason and job.
        string[] queue = host.Lines("[INFO QuantumFarm]     Queue ").Select(l => Regex.Replace(l, @"^.*?Queue \d+: | trip \d+", "")).ToArray();
        // Each priority pairs a kind of work with one role. Both replenishing jobs are blocked
        // because SUPPLIES holds neither bait nor (O)698.
        foreach (string expected in new[]
        {
            "priority 1 greenhouse gathering, Grower — [Greenhouses] Harvest greenhouse crop at Greenhouse (20,5) — (O)24",
            "priority 2 timed machine gathering, Crabber — [Aquariums] Collect aquarium output at Aquarium50_30 (2,2) — (O)812",
            "priority 3 barn and coop gathering, Rancher — [Animal care] Gather indoor animal product at Coop (3,4) — (O)176",
            "priority 4 animal care, Rancher — [Animal care] Pet animal at Coop (0,0) — Clucky",
            "priority 4 animal care, Rancher — [Animal care] Feed animal at Coop (0,0) — Clucky",
            "priority 5 crab-pot gathering, Crabber — [Crab pots] Harvest crab pot at Homestead1 (20,40) — (O)715",
            "priority 6 other gathering, Farmer — [Crops] Harvest crop at Homestead1 (30,30) — (O)24",
            "priority 6 other gathering, Gardener — [Forage and grounds] Gather forage at Homestead1 (33,30) — (O)16",
            "priority 7 crab-pot replenishing, Crabber, BLOCKED: waiting for bait in SUPPLIES — [Crab pots] Replenish bait at Homestead1 (22,40)",
            "priority 8 Aquarium replenishing, Crabber, BLOCKED: waiting for (O)698 in SUPPLIES — [Aquariums] Fulfill aquarium request at Aquarium50_30 (2,2) — (O)698",
            "priority 9 greenhouse planting, Grower, BLOCKED: waiting for crop seeds in SUPPLIES — [Greenhouses] Plant empty bed at Greenhouse (0,0)",
            "priority 10 maintenance, Farmer — [Crops] Water crop at Homestead1 (31,30) — 24",
            "priority 10 maintenance, Gardener — [Forage and grounds] Clear debris at Homestead1 (32,30) — (O)294",
        })
            Assert.Contains(expected, queue);
    }

    [Fact]
    public void CrabPotBatching_ATripCarriesAtMostTwoCatchTypesAndTakesEveryPotOfThoseTypes()
    {
        // The pots at 20, 22 and 26 hold only (O)715 and (O)716, two catch types, so one trip
        // takes all three, including the second (O)715 pot beyond 24. The (O)717 at 24 waits for
        // the next trip.
        var host = Run(new[] { "crabpot 20 30 715", "crabpot 22 30 716", "crabpot 24 30 717", "crabpot 26 30 715", "money 1000", "rightclick 44 22", "answer Fund1000" }
            .Concat(Hire(1)).Concat(new[] { "farmhands_trace start", "time 0700", "ticks 4000", "farmhands_trace stop" }).ToArray());
        // Each harvest adds "x:item " and each deposit adds "| ", so the string reads trip by
        // trip.
        string trips = string.Concat(TraceEvents(host).Select(e => e.Event switch
        {
            "crab-pot-harvested" => $"{e.Sample.GetProperty("TaskTile").GetProperty("X")}:{e.Sample.GetProperty("ItemId").GetString()} ",
            "cargo-deposited" => "| ",
            _ => "",
        }));
        Assert.Equal("20:(O)715 22:(O)716 26:(O)715 | 24:(O)717 | ", trips);
    }

    [Fact]
    public void TryAcquire_OneWorkerPerRoleAndADeferredItemWaitsForTheClock()
    {
        // The young crop needs water and the forage needs gathering, and two workers are hired so
        // both roles can be held at once.
        var host = Run(new[] { "crop 31 30 472 young", "drop 33 30 16 spawned", "money 1000", "rightclick 44 22", "answer Fund1000" }.Concat(Hire(1)).Concat(Hire(2))
            .Concat(new[] { "farmhands_trace start", "time 0700", "ticks 30", "farmhands_work", "give (T)WateringCan", "rightclick 40 22", "deposit (T)WateringCan", "closemenu",
                "ticks 30", "farmhands_work", "ticks 1500", "dirt", "farmhands_trace stop" }).ToArray());
        // Both scans, before and after the watering can goes in, show the Farmer's water job
        // blocked, yet the crop ends up watered.
        Assert.Equal(2, host.Lines("[INFO QuantumFarm]     Queue").Count(l => l.Contains("Farmer trip 1, BLOCKED: The SUPPLIES chest needs a hoe. — [Crops] Water crop at Homestead1 (31,30)")));
        Assert.Equal("[Dirt] 31,30: wet, crop 472 phase 0", host.Lines("[Dirt]").Single());
        // [^7..] keeps the key's last seven characters, the worker slot.
        string[] events = TraceEvents(host).Where(e => e.Event.StartsWith("assignment-")).Select(e =>
            $"{e.Sample.GetProperty("GameTime")} {e.Sample.GetProperty("WorkerKey").GetString()![^7..]} {e.Sample.GetProperty("Capability").GetString()} {(e.Event == "assignment-acquired" ? "+" : "-")}").ToArray();
        // the Gardener's forage tops the queue; while it is held, the Farmer skips it, takes the other worker, defers its water job and waits for 7:10
        Assert.Equal(new[] { "700 Worker1 Gardener +", "700 Worker2 Farmer +", "700 Worker2 Farmer -", "710 Worker2 Farmer +" }, events.Take(4));
        Assert.True(events.Count(e => e.EndsWith("Gardener +")) > 1, "a released role is acquired again");
        // Replays every acquire and release. A release must free a held role, and an acquire needs
        // a free role and a worker holding none, so each role has at most one worker and each
        // worker at most one role.
        var holders = new Dictionary<string, string>();
        foreach (string[] e in events.Select(e => e.Split(' ')))
        {
            if (e[3] == "-")
                Assert.True(holders.Remove(e[2]));
            else
                Assert.True(!holders.ContainsValue(e[1]) && holders.TryAdd(e[2], e[1]), string.Join(" ", e));
        }
    }
}
