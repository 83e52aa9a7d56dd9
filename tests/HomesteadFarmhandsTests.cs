/*
 * Loads the mod alone on a fresh game and types its status and trace commands. It checks that the
 * mod reports no worker farmhouses, no active jobs and an idle movement trace, and that no error
 * line is printed.
 */
namespace QuantumFarm.Tests;

public class HomesteadFarmhandsTests
{
    [Fact]
    public void StartsThroughTheHostAndReportsTheEmptyStateOfANewSave()
    {
        var host = new HostRun("HomesteadFarmhands");
        host.Run("farmhands_status", "farmhands_trace status", "ticks 5");
        Assert.Contains("[SMAPI] Loaded HomesteadFarmhands 1.0.0 (dtorgo.HomesteadFarmhands)", host.Output);
        Assert.Contains("No Worker Farmhouses were found.", host.Output);
        Assert.Contains("no active rancher, grower, gardener, or crabber jobs.", host.Output);
        Assert.Contains("Farmhand movement trace: stopped, 0 sample(s), 0 dropped.", host.Output);
        Assert.DoesNotContain("[ERROR", host.Output);
    }
}
