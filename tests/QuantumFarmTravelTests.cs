namespace QuantumFarm.Tests;

public class QuantumFarmTravelTests
{
    [Fact]
    public void Q5_WarpCommandsAndTheirErrors()
    {
        var host = HostRun.QuantumFarm();
        host.Run("hs_warp 3", "player", "hs_warp 13", "hs_home", "player", "farmhand Alex", "ts_warp Alex homestead", "ts_warp Alex tome", "ts_warp Alex toplayer Host", "as Alex player", "ts_warp nobody farm");
        string[] player = host.Lines("[Player] Host");
        Assert.StartsWith("[Player] Host (id 1) at Homestead3 ", player[0]);
        Assert.StartsWith("[Player] Host (id 1) at Farm ", player[1]);
        Assert.Contains("[ERROR QuantumFarm] Usage: hs_warp <number from 1 to 12>", host.Output);
        Assert.Contains("[INFO QuantumFarm] Alex: Warped Alex to Homestead2.", host.Output);
        Assert.Equal(2, host.Lines("[INFO QuantumFarm] Alex: Warped Alex near Host in Farm.").Length);
        Assert.Contains("[Alex] [Player] Alex (id 2) at Farm ", host.Output);
        Assert.Contains("[ERROR QuantumFarm] No online target player is named 'nobody'.", host.Output);
    }

    [Fact]
    public void Q7_AuditEndsWithItsSummaryCountingItsFailures()
    {
        var host = HostRun.QuantumFarm();
        host.Run("hs_audit");
        string summary = host.Lines("[ERROR QuantumFarm] Homestead audit complete:").Concat(host.Lines("[INFO QuantumFarm] Homestead audit complete:")).Single();
        Assert.Contains($"complete: {host.Lines("[ERROR QuantumFarm] [FAIL]").Length} error(s), 0 warning(s), 1 assigned player(s).", summary);
        Assert.Contains("[PASS] Homestead1: owner=Host", host.Output);
        Assert.DoesNotContain("threw an error", host.Output);
    }

    [Fact]
    public void Q9_ClearPlotWarnsThenRemovesNaturalGrowthFromThatPlotOnly()
    {
        var host = HostRun.QuantumFarm();
        host.Run("warp Farm 10 10", "give 674 1", "place 674 5 5", "qf_clearplot current", "objects Farm", "qf_clearplot current confirm", "objects Farm");
        Assert.Contains("[WARN QuantumFarm] This permanently removes natural debris, trees, fruit trees, stumps, logs, and rocks from main-farm area 1. Run: qf_clearplot 1 confirm", host.Output);
        Assert.Contains("[INFO QuantumFarm] Cleared main-farm area 1: 48 tree(s), 97 debris object(s), and 9 stump/log/rock clump(s) removed.", host.Output);
        string after = host.Output[host.Output.LastIndexOf("[Input] objects Farm")..];
        Assert.Contains("[Object] Weeds at Farm 5,5", host.Output);
        Assert.DoesNotContain(after.Split('\n'), l => l.StartsWith("[Object]") && int.Parse(l.TrimEnd('\r').Split(',')[^1]) < 18);
        Assert.Contains("[Object] Stone at Farm", after);
    }
}
