namespace QuantumFarm.Tests;

/// <summary>QuantumFarm's rules under the world and API jobs, through the host program.</summary>
public class QuantumFarmRuleTests
{
    private const string Api = "api dortatro.QuantumFarm";

    [Fact]
    public void Q24_PairedStableHelpersBuildLinkValidateAndRouteTheFixturePair()
    {
        var host = HostRun.QuantumFarm();
        host.Run("ticks 10", $"{Api} RoutePairedStableHorseForValidation 1 Farm", $"{Api} EnsurePairedStableFixturesForValidation 1",
            $"{Api} ValidatePairedStableFixturePlacement 1", "apiat dortatro.QuantumFarm ConfigurePairedStablesForValidation Farm@5,10 Homestead1@55,14 1",
            $"{Api} ValidatePairedStableFixturePlacement 1", $"{Api} RoutePairedStableHorseForValidation 1 Homestead1", "horses");
        // the fixtures stand beside each farmhouse's porch; only once linked do they validate and share a horse
        Assert.Equal(new[] { "False", "StardewValley.Buildings.Stable[]", "False", "True", "True", "True" }, host.Lines("[API]").Select(l => l[(l.IndexOf("returned ") + 9)..]));
        Assert.Contains("[Horse] Horse at Homestead1 56,16; stables Farm 5,10, Homestead1 55,14", host.Output);
    }
}
