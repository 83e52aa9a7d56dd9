namespace QuantumFarm.Tests;

/// <summary>QuantumFarm's world jobs: the repeating day, the admin wand, stables, the rug, building policy, relocation and slimes.</summary>
public class QuantumFarmWorldTests
{
    private const string Wand = "hold (T)dortatro.QuantumFarm_HomesteadAdmin";

    [Fact]
    public void Q12_AdminWandMovesAnimalsAndBuildingsFillsTheGreenhouseBuildsACoopAndExpires()
    {
        var host = HostRun.QuantumFarm();
        host.Run("ticks 10", "press F8", Wand, "hs_warp 1",
            "usetool 26 12", "answer Strawberries", "crops Greenhouse",
            "usetool 30 30", "answer Coop", "clicktile 40 30", "usetool 30 30", "answer Coop", "clicktile 48 30",
            "warp Coop 3 3", "usetool 0 0", "answer Farm:0", "answer Building:1",
            "hs_warp 1", "usetool 41 31", "answer Farm:1", "usetool 60 12", "buildings", "endday", "player");
        Assert.Contains("[Crops] Greenhouse: 100 crops, 100 ready", host.Output);
        Assert.Equal(2, host.Lines("[HUD] Created a coop with 3 full-grown chickens on Host's Homestead.").Length);
        Assert.Contains("[HUD] Moved White Chicken to Coop.", host.Output);
        Assert.Contains("[HUD] Moved Coop to Homestead 2's Homestead", host.Output);
        Assert.Contains("[HUD] Homes, greenhouses, shipping bins, and pet bowls stay attached to their farm.", host.Output);
        Assert.Single(host.Lines("[Building] Coop at Homestead1 48,30"));
        Assert.Empty(host.Lines("[Building] Coop at Homestead1 40,30"));
        Assert.Empty(host.Lines("[Player]   item (T)dortatro.QuantumFarm_HomesteadAdmin"));
    }
}
