namespace QuantumFarm.Tests;

/// <summary>QuantumFarm's rules under the world and API jobs, through the host program.</summary>
public class QuantumFarmRuleTests
{
    private const string Api = "api dortatro.QuantumFarm";

    [Fact]
    public void PairedStableHelpersBuildLinkValidateAndRouteTheFixturePair()
    {
        var host = HostRun.QuantumFarm();
        host.Run("ticks 10", $"{Api} RoutePairedStableHorseForValidation 1 Farm", $"{Api} EnsurePairedStableFixturesForValidation 1",
            $"{Api} ValidatePairedStableFixturePlacement 1", $"{Api} ConfigurePairedStablesForValidation Farm@5,10 Homestead1@55,14 1",
            $"{Api} ValidatePairedStableFixturePlacement 1", $"{Api} RoutePairedStableHorseForValidation 1 Homestead1", "horses");
        // the fixtures stand beside each farmhouse's porch; only once linked do they validate and share a horse
        Assert.Equal(new[] { "False", "StardewValley.Buildings.Stable[]", "False", "True", "True", "True" }, host.Lines("[API]").Select(l => l[(l.IndexOf("returned ") + 9)..]));
        Assert.Contains("[Horse] Horse at Homestead1 56,16; stables Farm 5,10, Homestead1 55,14", host.Output);
    }

    [Fact]
    public void MorningWakeCycleShowsTheNextJokeEverySevenSecondsAndRestartsEachNight()
    {
        var host = HostRun.QuantumFarm();
        host.Run("drawntext", "morning 31", $"screenshot {host.GamePath}/a.png", "morning 7", $"screenshot {host.GamePath}/b.png", "endday", "ticks 2", "morning 2");
        var jokes = System.Text.Json.JsonSerializer.Deserialize<string[]>(File.ReadAllText(Path.Combine(HostRun.Root, "006_QuantumFarm", "assets", "dad-jokes.json")))!.ToList();
        int[] shown = host.Lines("[Drawn] ").Select(l => jokes.IndexOf(l["[Drawn] ".Length..])).Where(i => i >= 0).Distinct().ToArray();
        Assert.Equal(2, shown.Length);
        Assert.Equal((shown[0] + 1) % jokes.Count, shown[1]); // seven seconds later, the catalogue's next joke
        // the first night's countdown ran out, so the second night's screens advanced at once; a new night starts its own 30 seconds
        Assert.Equal(new[] { "ShippingMenu at 0s", "LevelUpMenu at 30s", "LevelUpMenu at 30s", "SaveGameMenu at 30s", "ShippingMenu at 0s", "LevelUpMenu at 0s", "LevelUpMenu at 0s", "SaveGameMenu at 0s", "ShippingMenu at 0s" },
            host.Lines("[Menu] night screen ").Select(l => l["[Menu] night screen ".Length..]));
    }

    [Fact]
    public void MainFarmProgressionScopeRestoresFrozenPlotsAndOvernightWeedsNeitherLandOnACropNorStayOnAFrozenPlot()
    {
        var host = HostRun.QuantumFarm();
        // the host's whole homestead is a field, and so are main-farm plots 1 (the host's, played) and 2 (an offline fixture player's, frozen)
        host.Run("ticks 10", "qf_test setup confirm", "qf_test assign", "hs_warp 1", "plant 745 0 0 80 65 1", "warp Farm 30 30", "plant 745 0 0 39 36 1", "endday", "objects Farm", "terrain Farm",
            "press F9", "answer Yes", "endday", "endday", "objects Farm", "terrain Farm", "terrain Homestead1", $"{Api} Verify world");
        string[] objects = host.Lines("[Object]");
        Assert.True(objects.Length > 100);
        Assert.Equal(objects[..(objects.Length / 2)].Order(), objects[(objects.Length / 2)..].Order()); // the frozen plots' objects come back
        string[] terrain = host.Lines("[Terrain]");
        Assert.Equal(terrain[0], terrain[1]); // no overnight weed left on a frozen plot
        Assert.Equal("[Terrain] HoeDirt 5200", terrain[2]); // nor on a crop
        Assert.DoesNotContain("night update failed", host.Output); // a night that threw on a taken tile
        Assert.DoesNotContain("[FAIL] Main Farm object, terrain, and animal net dictionaries retain complete reassignment metadata", host.Output);
        Assert.Contains("[HUD] Repeating-day mode: spring 1, Year 1.", host.Output);
    }

    [Fact]
    public void BuildingPlacementPolicyCountsUpgradeFamiliesAndEveryFarmPerPlayerButLetsUpgradesThrough()
    {
        const string Bin = "blueprint \"Shipping Bin\"";
        var host = HostRun.QuantumFarm();
        host.Run("ticks 10", "money 100000", "give (O)388 1500", "give (O)390 999", "press F8", "hold (T)dortatro.QuantumFarm_HomesteadAdmin", "hs_warp 1",
            "usetool 30 40", "answer Coop", "clicktile 30 30", "usetool 30 40", "answer Coop", "clicktile 38 30", "usetool 30 40", "answer Coop", "clicktile 46 30",
            "carpenterat Homestead1", "blueprint \"Big Coop\"", "clicktile 31 31", "cancel", "endday", "endday", "endday",
            "carpenterat Homestead1", "blueprint Coop", Bin, "clicktile 40 36", "cancel", "endday", "carpenterat Homestead1", Bin, "clicktile 44 36", "cancel", "endday",
            "carpenter", Bin, "clicktile 30 12", "cancel", "endday", "carpenterat Homestead1", Bin, "cancel",
            "farmhand Bob", "as Bob money 100000", "as Bob give (O)388 999", "as Bob give (O)390 999", "as Bob carpenterat Homestead2", "as Bob blueprint Coop");
        Assert.Contains("[Menu] Choose a Coop to upgrade to Big Coop.", host.Output); // an upgrade adds no building of the family
        // two coops and a Big Coop make three of the Coop family; two bins on the homestead and one on the main farm make three bins
        Assert.Equal(new[] { "[HUD] Coop can't be built here.", "[HUD] Shipping Bin can't be built here." }, host.Lines("[HUD]").Where(l => l.Contains("can't")));
        Assert.Contains("[Bob] [Menu] Choose a site for the Coop.", host.Output); // the host's buildings don't count for Bob
    }

    [Fact]
    public void PairedStablePlacementWaitsForTheOpenMenuIsCancelledWhenItsMenuClosesAndIsOfferedFreeAfterReloading()
    {
        var host = HostRun.QuantumFarm();
        host.Run("ticks 10", "money 30000", "give (O)709 200", "give (O)335 10", "carpenter", "blueprint Stable", "clicktile 30 12", "ticks 5", "menu",
            "cancel", "ticks 5", "closemenu", "ticks 5", "reload", "ticks 5", "clicktile 50 20", "player");
        Assert.Contains("[Menu] CarpenterMenu: None on Farm", host.Output); // Robin's first menu stays until the player closes it
        Assert.Equal(new[] { "[HUD] Now place the linked stable on Host's Homestead.", "[HUD] Linked stable placement was cancelled; the first stable remains under construction.",
            "[HUD] Your earlier stable is missing its linked counterpart. Finish placing it after the current menu closes; no second payment is required.",
            "[HUD] Now place the linked stable on Host's Homestead.", "[HUD] Robin started both linked stables. They share one horse." }, host.Lines("[HUD]"));
        Assert.Contains("money 20000g", host.Lines("[Player] Host")[0]);
    }

    [Fact]
    public void StableFixturePlacementTakesTheNearestClearSiteBesideTheHouseOrRefuses()
    {
        var host = HostRun.QuantumFarm();
        // Homestead1's house stands at 59,10 (9x6) with its porch at 64,16; the host's main-farm house at 9,6 (9x6)
        host.Run("ticks 10", "chest Homestead1 56 14 388 1", "chest Homestead1 69 14 388 1", "chest Farm 8 10 388 1", "chest Farm 18 10 388 1",
            $"{Api} EnsurePairedStableFixturesForValidation 1", "horses", "farmhand Bob", "chest Homestead2 64 16 388 1",
            $"{Api} EnsurePairedStableFixturesForValidation 2", $"{Api} EnsurePairedStableFixturesForValidation 99");
        // chests block the sites nearest each side, and the main farm keeps its west edge (x < 5) clear
        Assert.Equal(new[] { "[Stable] at Farm 19,10, owner 1, construction 0 days, horse none", "[Stable] at Homestead1 70,14, owner 1, construction 0 days, horse none" }, host.Lines("[Stable]"));
        Assert.Contains("[API] EnsurePairedStableFixturesForValidation failed: No safe stable site beside Bob's house on Homestead2;", host.Output); // a chest on the porch
        Assert.Contains("[API] EnsurePairedStableFixturesForValidation failed: The stable fixture owner does not exist in this save.", host.Output);
    }

    [Fact]
    public void EnchantedGroveRugWaitsForRoomWakesOnAnyPlayersEventAndReturnsBesideABlockedTile()
    {
        const string Rug = "(F)dortatro.QuantumFarm_EnchantedGroveRug";
        var host = HostRun.QuantumFarm("--installed", "FlashShifter.StardewValleyExpandedCP");
        // a full inventory of 36 stacks, the last a lightning rod
        host.Run(Enumerable.Range(100, 35).Select(i => $"give (O){i}").Concat(new[] { "give (BC)9", "ticks 130", "farmhand Bob", "as Bob eventseen 908074",
            "place (BC)9 5 6", "ticks 70", $"place {Rug} 5 5", "ticks 2", "step 5 5", "player", "step 30 14", "player" }).ToArray());
        Assert.Equal(new[] { "[HUD] Make room in your inventory to receive the Nexus Pad.", "[HUD] The farm warp has become a movable Nexus Pad for your farmhouse." }, host.Lines("[HUD]"));
        // Bob's event wakes the host's pad; the rod on the pad's south tile sends the host back to its north tile
        Assert.Equal(new[] { "Custom_EnchantedGrove 30,15;", "FarmHouse 5,4;" }, host.Lines("[Player] Host").Select(l => string.Join(' ', l.Split(' ')[5..7])));
    }

    [Fact]
    public void SlimeBreedingClassifiesEveryTierPairsTheHighestFirstAndTwoTroughsCarryFivePairs()
    {
        var host = HostRun.QuantumFarm();
        string[] slimes = { "150 0 200", "220 40 40", "60 60 220", "60 60 220", "0 255 0" }; // purple, red, blue, blue, green
        host.Run(new[] { "ticks 10", "money 20000", "give (O)390 500", "give (O)338 10", "give (O)337 1", "carpenterat Homestead1", "blueprint \"Slime Hutch\"", "clicktile 30 30", "cancel",
            "endday", "endday", "endday", "warp SlimeHutch 5 5", "slime 255 165 0 male \"Tiger Slime\"", "slime 255 165 0 female \"Tiger Slime\"" }
            .Concat(slimes.SelectMany(c => new[] { $"slime {c} male", $"slime {c} female" })).Concat(new[] { "troughs 2", "endday", "objects SlimeHutch" }).ToArray());
        // six like pairs, five carried: the green pair lays nothing; the two blue pairs share one stack
        Assert.Equal(new[] { "Blue", "Red", "Purple", "Tiger" }, host.Lines("[Object]").Select(l => l.Split(' ')[1]));
    }
}
