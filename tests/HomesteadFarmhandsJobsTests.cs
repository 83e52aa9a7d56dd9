namespace QuantumFarm.Tests;

/// <summary>HomesteadFarmhands' jobs on a QuantumFarm homestead, with the part loaded as QuantumFarm's module.</summary>
public class HomesteadFarmhandsJobsTests
{
    private static readonly string[] BuildLodge =
    {
        "ticks 10", "give 388 300", "give 390 100", "give 428 5", "money 30000",
        "carpenterat Homestead1", "blueprint garnovex.HomesteadFarmhands_WorkerLodge", "clicktile 40 20", "endday", "endday", "endday",
    };

    private static HostRun Run(params string[] lines)
    {
        var host = HostRun.QuantumFarm();
        host.Run(BuildLodge.Concat(lines).ToArray());
        return host;
    }

    [Fact]
    public void H2_WorkerFarmhouseOncePerHomesteadNeverOnTheMainFarm_Silo999_NoAutoGrabber()
    {
        var host = Run("give 388 300", "give 390 100", "give 428 5", "money 30000",
            "carpenterat Homestead1", "blueprint garnovex.HomesteadFarmhands_WorkerLodge", "carpenterat Farm",
            "hs_warp 1", "buildings", "build Silo 30 30 3 3", "hay Homestead1", "shop AnimalShop");
        Assert.Single(host.Lines("[Menu] Choose a site for the Worker Farmhouse."));
        Assert.Contains("[Building] garnovex.HomesteadFarmhands_WorkerLodge at Homestead1 40,20 (7x3), construction 0 days", host.Output);
        Assert.DoesNotContain("WorkerLodge", host.Lines("[Menu] Carpenter menu (Robin) for Farm:")[0]);
        Assert.Contains("[Hay] Homestead1: 0/999", host.Output);
        Assert.Equal("[Shop] AnimalShop: Hay", host.Lines("[Shop]")[0]);
    }
}
