/*
 * Tests QuantumFarm's startup, its homestead locations, its main-farm plots and its module loading
 * by running a fresh simulated game host for each test. Each test feeds the host console commands
 * in order and then checks the captured output, the log lines and the files written. The checks
 * cover the Harmony patches, the console commands, the config options, the twelve homesteads with
 * their buildings and caves, the twelve main-farm plots, and which bundled modules load and which
 * are reported as failed.
 */
namespace QuantumFarm.Tests;

public class QuantumFarmTests
{
    [Fact]
    public void StartAppliesPatchesRegistersCommandsAndConfigOptions()
    {
        var host = HostRun.QuantumFarm();
        // help lists the registered console commands and gmcm_list prints each config option, so
        // patching, command and option registration can all be checked from one run.
        host.Run("help", "gmcm_list");
        Assert.Contains("[DEBUG QuantumFarm] Harmony patches applied.", host.Output);
        Assert.Contains("[Help] hs_audit (QuantumFarm)", host.Output);
        Assert.Contains("[Menu]   Show house labels: True", host.Output);
        // Reading the written config file shows the option is saved to disk, not only shown in the
        // menu.
        Assert.Contains("\"ShowHouseLabels\": true", host.File("ConfigFiles-v2/QuantumFarm.json"));
        // A message containing "failed in the" marks an event handler that threw, so none may
        // appear.
        Assert.DoesNotContain("failed in the", host.Output);
    }

    [Fact]
    public void TwelveHomesteadsAndTheHostsOwnOne()
    {
        var host = HostRun.QuantumFarm();
        host.Run("hs_warp 1", "player", "buildings", "warp HomesteadCave1 8 10", "player");
        // Exactly twelve creation lines: one per homestead, with none created twice.
        Assert.Equal(12, host.Lines("[INFO QuantumFarm] Created Homestead").Length);
        Assert.Contains("[Player] Host (id 1) at Homestead1", host.Output);
        string[] buildings = host.Lines("[Building]");
        // The homestead farmhouse links back to its owner through HomeProxyOwnerId, here the
        // host's id 1.
        Assert.Contains(buildings, b => b.StartsWith("[Building] Farmhouse at Homestead1") && b.Contains("HomeProxyOwnerId=1"));
        Assert.Contains(buildings, b => b.StartsWith("[Building] Greenhouse at Homestead1"));
        Assert.Contains(buildings, b => b.StartsWith("[Building] Pet Bowl at Homestead1"));
        // The cave takes its homestead's number in its name, and the warp lands on the exact tile
        // requested.
        Assert.Contains("[Player] Host (id 1) at HomesteadCave1 8,10", host.Output);
    }

    [Fact]
    public void MainFarmHasTwelvePlotsWithHomesBinsAndDebris()
    {
        var host = HostRun.QuantumFarm();
        host.Run("warp Farm 10 10", "buildings", "objects Farm");
        Assert.Contains("Initialized all 12 main-farm plots with progression obstacles, debris, and mixed trees.", host.Output);
        Assert.Equal(12, host.Lines("[Building] Farmhouse at Farm").Length);
        Assert.Equal(12, host.Lines("[Building] Shipping Bin at Farm").Length);
        // Plots are seeded with debris and trees, so a fresh farm lists well over a hundred
        // objects.
        Assert.True(host.Lines("[Object]").Length > 100);
    }

    [Fact]
    public void ModulesLoadIntoTheirOwnFoldersAndMissingOnesAreReported()
    {
        var host = HostRun.QuantumFarm();
        host.Run("gmcm_list", "hs_audit");
        foreach (string module in new[] { "HomesteadFarmhands", "QuantumCarpentry", "FarmMover", "PetSpawnLocation", "FinallyObelisks" })
            Assert.Contains($"Loaded {module} as a QuantumFarm module.", host.Output);
        foreach (string module in new[] { "CabinStyles", "MoveGreenhousePlot", "WarpToCabin", "LevelUpTogether", "AllProfessions", "CentralStation" })
            Assert.Contains($"Couldn't load QuantumFarm module {module}:", host.Output);
        // each module's helper: its own config folder and its own page in the config menu
        Assert.True(File.Exists(Path.Combine(HostRun.Mod("QuantumFarm"), "modules", "QuantumCarpentry", "config.json")));
        // The config menu page title carries both the module name and its full id.
        Assert.Contains("[Menu] QuantumFarm — QuantumCarpentry (dortatro.QuantumFarm.Module.QuantumCarpentry)", host.Output);
        // the morning wake cycle, as the audit checks it
        Assert.Contains("the 30-second/7-second morning cycle are valid; 0 active check(s), 500 jokes.", host.Output);
    }
}
