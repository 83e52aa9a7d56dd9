/*
 * Runs the carpentry mod through the host. The tests check its config menu options, its per-player
 * builder records, paying for buildings and house upgrades partly from chests, moving animals off
 * a new site, and premium coop and barn upgrades onto larger sites. Each test builds a script from
 * console commands and, where a building is placed, a three-step menu sequence. Results are read
 * back from HUD, menu, chest, player, building and builder lines. A private copy of the mod folder
 * keeps each test's saved config apart from the others.
 */
namespace QuantumFarm.Tests;

public class QuantumCarpentryTests
{
    private const string PremiumCoop = "FlashShifter.StardewValleyExpandedCP_PremiumCoop";

    /// <summary>A host run with its own copy of the mod folder, since the mod writes its config.json there.</summary>
    private static HostRun Host(params string[] otherMods)
    {
        // Every file but config.json is copied, so each test starts from the mod's defaults and
        // its saved settings land in this temporary copy instead of the shared build folder.
        string copy = Directory.CreateTempSubdirectory("qc-mod-").FullName;
        foreach (string file in Directory.GetFiles(HostRun.Mod("QuantumCarpentry")).Where(f => !f.EndsWith("config.json")))
            File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));
        // The copy is added last, so with one other mod given, the tests find it at Mods[1].
        return new HostRun(otherMods.Append(copy).ToArray());
    }

    /// <summary>Opens Robin's menu and builds a blueprint at a farm tile.</summary>
    private static string[] Build(string blueprint, int x, int y) => new[] { "carpenter", $"blueprint {blueprint}", $"clicktile {x} {y}" };

    [Fact]
    public void StartAppliesPatchesAndRegistersOptionsWithTheConfigMenu()
    {
        var host = Host("GenericModConfigMenu");
        // The first set changes a real option and saves it to config.json; the second names no
        // option and must only print a menu message, with no error line.
        host.Run("gmcm_list", "gmcm_set YourName.QuantumCarpentry \"Use Chest Materials\" false", "gmcm_set YourName.QuantumCarpentry \"No Such Option\" true");
        Assert.Contains("[DEBUG Quantum Carpentry] Harmony patches applied.", host.Output);
        Assert.DoesNotContain("[ERROR", host.Output);
        Assert.Contains("[Menu]   Enable Testing Mode: False", host.Output);
        Assert.Contains("[Menu]   Use Chest Materials: True", host.Output);
        Assert.Contains("[Menu] Quantum Carpentry: Use Chest Materials = False (saved)", host.Output);
        Assert.Contains("[Menu] No option 'No Such Option'", host.Output);
        Assert.Contains("\"UseChestMaterials\": false", File.ReadAllText(Path.Combine(host.Mods[1], "config.json")));
    }

    [Fact]
    public void CommandsShowBuilderRecordsAndConstructions()
    {
        var host = Host();
        // Money and materials are given before the build, so the Coop is paid in full, and qc_test
        // then lists the new builder record with its three days.
        host.Run(new[] { "qc_status", "money 4000", "give (O)388 300", "give (O)390 100" }.Concat(Build("Coop", 20, 20)).Concat(new[] { "qc_test", "qc_status" }).ToArray());
        Assert.Contains("No buildings currently under construction", host.Output);
        Assert.Contains("[INFO Quantum Carpentry]   - Robin: Coop (3 days left)", host.Output);
        Assert.Contains("Building under construction: Coop at (20, 20) - 3 days left", host.Output);
    }

    [Fact]
    public void EachPlayerGetsOwnBuilderOneBuildingEachAndStaleRecordsGoOvernight()
    {
        var host = Host();
        // Alex is a second player with his own money and materials. The host picks the Coop
        // blueprint again while his builder is busy, then cancels. The added Robin_7 record has no
        // building at 5,5.
        host.Run(new[] { "farmhand Alex", "money 20000", "give (O)388 600", "give (O)390 200", "as Alex money 6000", "as Alex give (O)388 350", "as Alex give (O)390 150" }
            .Concat(Build("Coop", 20, 20)).Concat(new[] { "blueprint Coop", "cancel", "as Alex carpenter", "as Alex blueprint Barn", "as Alex clicktile 30 20",
                "warp Farm 1 1", "builder Robin_7 Silo 5 5 2", "qc_test", "endday", "qc_test" }).ToArray());
        Assert.Contains("[Chat] Host started building Coop", host.Output);
        Assert.Contains("[Chat] Alex started building Barn", host.Output);
        Assert.Contains("[HUD] Robin is busy with another building.", host.Output);
        string[] records = host.Lines("[INFO Quantum Carpentry]   - ");
        // Before the night the host's, Alex's and the added Robin_7 records are listed. After it,
        // both real records drop to two days and the Robin_7 record is gone, the one repair
        // counted below.
        Assert.Equal(new[] { "Robin_1: Coop (3 days left)", "Robin_2: Barn (3 days left)", "Robin_7: Silo (2 days left)", "Robin_1: Coop (2 days left)", "Robin_2: Barn (2 days left)" },
            records.Select(l => l["[INFO Quantum Carpentry]   - ".Length..]));
        Assert.Contains("Repaired 1 stale or duplicate construction record(s) for Farm.", host.Output);
    }

    [Fact]
    public void CoopTakesMissingWoodAndStoneFromChests()
    {
        var host = Host();
        // The first build fails because 100 carried wood plus 150 in the chest is 250 of 300.
        // After 100 more go into the chest, 350 are there. The build takes the carried 100 and 200
        // from the chest, which leaves 50 in the chest, no items on the player and 4000g spent.
        host.Run(new[] { "chest FarmHouse 3 3 (O)388 150 (O)390 100", "money 4000", "give (O)388 100" }.Concat(Build("Coop", 20, 20))
            .Concat(new[] { "chest FarmHouse 3 3 (O)388 100", "blueprint Coop", "clicktile 20 20", "player", "chest FarmHouse 3 3", "warp Farm 1 1", "buildings" }).ToArray());
        Assert.Contains("[Menu] Wood 250/300 (red)", host.Output);
        Assert.Contains("[HUD] Not enough money or materials for Coop.", host.Output);
        Assert.Contains("[Menu] Wood 350/300", host.Output);
        Assert.Contains("[Menu] Stone 100/100", host.Output);
        // The material row shows the full 300 needed, red while the chest falls short and plain
        // once it covers the rest.
        Assert.Equal(new[] { "[Menu] Wood x300 (red)", "[Menu] Wood x300" }, host.Lines("[Menu] Wood x"));
        Assert.Contains("[Player] Host (id 1) at FarmHouse 9,9; money 0g", host.Output);
        Assert.DoesNotContain("[Player]   item", host.Output);
        Assert.Equal("[Chest] FarmHouse 3,3: (O)388 Wood x50", host.Lines("[Chest]").Last());
        Assert.Contains("[Building] Coop at Farm 20,20 (6x3), construction 3 days", host.Output);
    }

    [Fact]
    public void HouseUpgradeIsPaidPartlyFromChests()
    {
        var host = Host();
        // The upgrade needs 450 wood, and 300 carried plus 100 in the chest falls short. With a
        // second 100 in the chest, it takes the 300 carried and 150 of the chest's 200, which
        // leaves 50, and it spends 10000g of 12000.
        host.Run("chest FarmHouse 4 4 (O)388 100", "money 12000", "give (O)388 300", "houseupgrade", "chest FarmHouse 4 4 (O)388 100", "houseupgrade", "player", "chest FarmHouse 4 4");
        Assert.Equal(new[] { "[Dialogue] Robin: You don't have enough wood (450).", "[Dialogue] Robin: Okay, I'll start on your house upgrade tomorrow. It'll be ready in 3 days." }, host.Lines("[Dialogue]"));
        Assert.Contains("money 2000g", host.Output);
        Assert.DoesNotContain("[Player]   item", host.Output);
        Assert.Equal("[Chest] FarmHouse 4,4: (O)388 Wood x50", host.Lines("[Chest]").Last());
    }

    [Fact]
    public void DeluxeCoopMovesToLargerSiteForPremiumUpgradeAndCancelRestoresIt()
    {
        var host = Host();
        // A finished 6x3 Deluxe Coop stands at 20,20. Picking the premium blueprint and clicking
        // it shows it there at 8x4, and cancel returns it to 6x3. Clicking it again and then 40,30
        // moves it with a footprint marker, and four nights later it is the premium coop.
        host.Run("warp Farm 1 1", "build \"Deluxe Coop\" 20 20 6 3 0", "money 50000", "give (O)709 200", "give (O)390 300", "carpenter", $"blueprint {PremiumCoop}",
            "clicktile 21 21", "buildings", "cancel", "buildings", "clicktile 21 21", "clicktile 40 30", "buildings", "player", "endday", "endday", "endday", "endday", "warp Farm 1 1", "buildings");
        string[] buildings = host.Lines("[Building] Deluxe Coop").Concat(host.Lines($"[Building] {PremiumCoop}")).ToArray();
        Assert.Equal("[Building] Deluxe Coop at Farm 20,20 (8x4), construction 0 days", buildings[0]);
        Assert.Equal("[Building] Deluxe Coop at Farm 20,20 (6x3), construction 0 days", buildings[1]);
        Assert.Equal($"[Building] Deluxe Coop at Farm 40,30 (8x4), construction 0 days; dortatro.QuantumFarm/PremiumUpgradeFootprint={PremiumCoop}", buildings[2]);
        Assert.Equal($"[Building] {PremiumCoop} at Farm 40,30 (8x4), construction 0 days", buildings[3]);
        Assert.Contains("[Builder] Robin: Deluxe Coop at 40,30, 4 days", host.Output);
        // 50000g less the premium coop's 40000g price listed by the carpenter menu.
        Assert.Contains("money 10000g", host.Output);
    }

    [Fact]
    public void AnimalsOnTheSiteMoveToTheNearestSafeTile()
    {
        var host = Host();
        // The Coop at 20,20 covers x 20..25 and y 20..22, so the first two animals start on the
        // site and the third one row below it. All three are expected on the new tiles listed.
        host.Run(new[] { "addanimal Clucky 22 21", "addanimal Daisy 25 22", "addanimal Door 22 23", "money 4000", "give (O)388 300", "give (O)390 100" }.Concat(Build("Coop", 20, 20)).Append("animals").ToArray());
        Assert.Equal(new[] { "[Animal] Clucky (id 1) at Farm 20,19", "[Animal] Daisy (id 2) at Farm 26,21", "[Animal] Door (id 3) at Farm 23,23" }, host.Lines("[Animal]"));
        Assert.Contains("[Chat] BuildingBuild: Host | aOrAn:Coop", host.Output);
    }

    [Fact]
    public void PremiumCoopAndBarnUpgradeFromTheDeluxeBuildings()
    {
        var host = Host();
        host.Run("carpenter");
        // Each premium blueprint's line gives its price, materials, size, build days and the
        // building it upgrades from.
        Assert.Contains($"[Menu]   {PremiumCoop}: 40000g, 200 Hardwood, 300 Stone; 8x4, 4 days; upgrades Deluxe Coop", host.Output);
        Assert.Contains("[Menu]   FlashShifter.StardewValleyExpandedCP_PremiumBarn: 50000g, 250 Hardwood, 400 Stone; 9x5, 4 days; upgrades Deluxe Barn", host.Output);
    }

    [Fact]
    public void SecondPairedStableIsFreeAndAllowed()
    {
        var host = Host();
        // The first Stable attempt fails on money or materials. After the player data records a
        // second paired placement on Farm, the same blueprint is placed and the player still has
        // 500g.
        host.Run("carpenter", "blueprint Stable", "playerdata dortatro.QuantumFarm/PairedStableSecondPlacement Farm", "blueprint Stable", "clicktile 30 30", "player", "warp Farm 1 1", "buildings");
        Assert.Single(host.Lines("[HUD] Not enough money or materials for Stable."));
        Assert.Contains("[Building] Stable at Farm 30,30 (4x2), construction 2 days", host.Output);
        Assert.Contains("money 500g", host.Output);
    }

    [Fact]
    public void BuilderKeyPolicy_DuplicateRecordsOfOneBuildingMergeIntoThePlayerScopedKey()
    {
        var host = Host();
        // The Coop gets extra records keyed Robin and Robin_2_2, and the Silo one keyed
        // Robin_1_1_1. Overnight, three records are counted as repaired, and each building keeps
        // one record under a key with a single number: the Coop under Robin_2, the Silo under
        // Robin_1.
        host.Run("warp Farm 1 1", "build Coop 20 20 6 3 3", "builder Robin Coop 20 20 3", "builder Robin_2_2 Coop 20 20 3", "builder Robin_1_1_1 Silo 30 30 3", "build Silo 30 30 3 3 3", "endday", "qc_test");
        Assert.Contains("Repaired 3 stale or duplicate construction record(s) for Farm.", host.Output);
        // The lines are sorted, so the check does not depend on the order the records are listed
        // in.
        Assert.Equal(new[] { "[INFO Quantum Carpentry]   - Robin_1: Silo (2 days left)", "[INFO Quantum Carpentry]   - Robin_2: Coop (2 days left)" }, host.Lines("[INFO Quantum Carpentry]   - ").Order());
    }

    [Fact]
    public void HouseUpgradeMaterialPlan_TakesInventoryThenChestsInOrderOrNothing()
    {
        var host = Host();
        // The upgrade needs 450 wood, and 100 are carried, 200 are in the first chest and 300 in
        // the second. It takes the carried 100, all 200 of the first chest and 150 of the second,
        // which leaves 150. The second upgrade then fails for lack of wood.
        host.Run("chest FarmHouse 2 2 (O)388 200", "chest FarmHouse 3 3 (O)388 300", "money 30000", "give (O)388 100", "houseupgrade", "chest FarmHouse 2 2", "chest FarmHouse 3 3",
            "houseupgrade");
        // Skip(2) drops the two [Chest] lines printed when the chests are filled.
        Assert.Equal(new[] { "[Chest] FarmHouse 2,2: ", "[Chest] FarmHouse 3,3: (O)388 Wood x150" }, host.Lines("[Chest]").Skip(2));
        Assert.Equal("[Dialogue] Robin: You don't have enough wood (450).", host.Lines("[Dialogue]").Last());
    }

    [Fact]
    public void PremiumBuildingUpgradePolicy_SiteMustBeClearWithAnOpenDoorTile()
    {
        var host = Host();
        // After the first click selects the Deluxe Coop, the 8x4 site is refused at 22,21, at
        // 45,28 and at 40,30, and accepted at 40,40. At 45,28 the site spans x 45..52 and y
        // 28..31, overlapping the shed at 50,30. At 40,30, the chest at 43,34 is one row below the
        // site.
        host.Run("warp Farm 1 1", "build \"Deluxe Coop\" 20 20 6 3 0", "build Shed 50 30 7 3 0", "chest Farm 43 34", "money 50000", "give (O)709 200", "give (O)390 300", "carpenter", $"blueprint {PremiumCoop}",
            "clicktile 21 21", "clicktile 22 21", "clicktile 45 28", "clicktile 40 30", "clicktile 40 40", "buildings");
        Assert.Equal(3, host.Lines("[HUD] The upgraded building needs more clear space at that location.").Length);
        Assert.Contains($"[Building] Deluxe Coop at Farm 40,40 (8x4), construction 0 days; dortatro.QuantumFarm/PremiumUpgradeFootprint={PremiumCoop}", host.Output);
    }
}
