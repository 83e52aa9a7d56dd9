/*
 * Drives the farmhands validation scenario in two ways: through its own console fixture, and
 * through the QuantumFarm API's Preflight, Setup, Update, Verify and Cleanup calls. It then runs
 * the automation suite on top of a prepared scenario. Each test pins the exact counts and lines
 * the run prints, including the two named checks that end in failure. A change to any role's
 * outcome therefore shows up as a changed count, state or message.
 */
namespace QuantumFarm.Tests;

/// <summary>HomesteadFarmhands' validation: the farmhands_test fixture and the validation API suites through QuantumFarm's API.</summary>
public class HomesteadFarmhandsValidationTests
{
    /// <summary>
    /// Prefix of a console line that calls the mod's API by its unique id; the method name and the
    /// suite id follow it.
    /// </summary>
    private const string Api = "api dortatro.QuantumFarm";
    private const string Hopper = "rancher unloaded and then restored the vanilla hopper";
    // The rancher grazes one tagged tuft once the hay runs out, then cuts that tuft into the silo, so only full tufts are left to see.
    private const string Pasture = "rancher used pasture grass after the hay supply ran out";

    [Fact]
    public void TheFixtureRunsEveryRoleAndVerifyPrintsItsAssertions()
    {
        var host = HostRun.QuantumFarm("FjordAquarium");
        // The 3000 ticks give the workers time to act between setup and verify, and verify comes
        // last because it prints the pass and fail lines read below.
        host.Run("ticks 10", "farmhands_test setup confirm", "ticks 3000", "farmhands_test verify");
        Assert.Contains("[PASS] Farmhands integration scenario created on Homestead1 on Spring 1, Year 2 at 10x worker speed.", host.Output);
        Assert.Contains("[PASS] The greenhouse worker paused for missing seeds", host.Output);
        // No code of the project unloads or restores a hay hopper, or writes a "…ha-hopper-hay" key.
        Assert.Equal(new[] { "[ERROR QuantumFarm] [FAIL] " + Pasture, "[ERROR QuantumFarm] [FAIL] " + Hopper }, host.Lines("[ERROR QuantumFarm] [FAIL]"));
        // 58 assertions in all: the two named failures above plus 56 passes, the same 56/58 the
        // API suite reports.
        Assert.Contains("Farmhands integration result: 56 passed, 2 failed.", host.Output);
        Assert.Contains("Aquarium tanks: 1:698 3/4, 2:162 1/1", host.Output);
    }

    [Fact]
    public void TheFarmhandsSuiteRunsThroughQuantumFarmsApi()
    {
        var host = HostRun.QuantumFarm("FjordAquarium");
        host.Run("ticks 10", $"{Api} Preflight farmhands", $"{Api} Setup farmhands", $"{Api} Update farmhands", "ticks 3000", $"{Api} Update farmhands",
            $"{Api} Verify farmhands", $"{Api} Cleanup farmhands");
        // The six API calls print five State lines here, and the run ends in FAILED while the two
        // assertions named below still fail.
        Assert.Equal(new[] { "[API] State=READY", "[API] State=RUNNING", "[API] State=RUNNING", "[API] State=RUNNING", "[API] State=FAILED" }, host.Lines("[API] State="));
        Assert.Contains("[API] Message=Farmhands phase: running, elapsed=", host.Output);
        Assert.Contains("assertions=56/58; waiting on: " + Pasture + "; " + Hopper + ";", host.Output);
        Assert.Contains("[API] AssertionsPassed=56", host.Output);
        // Carriage returns are removed so the newline right after the second name matches on any
        // platform, which also shows that no third failure follows.
        Assert.Contains("[API] Failures=" + Pasture + "; " + Hopper + "\n", host.Output.Replace("\r", ""));
    }

    [Fact]
    public void TheAutomationSuiteRelaysHarvestIntoTheFarmhouseNetwork()
    {
        var host = HostRun.QuantumFarm("FjordAquarium", "FjordAutomation");
        // The automation suite starts only after a plain farmhands Setup and 3000 ticks have run,
        // so the scenario is already in place when its Preflight is called.
        host.Run("ticks 10", $"{Api} Setup farmhands", "ticks 3000", $"{Api} Preflight farmhands.automation", $"{Api} Setup farmhands.automation",
            $"{Api} Update farmhands.automation", "ticks 30", $"{Api} Update farmhands.automation", $"{Api} Verify farmhands.automation", $"{Api} Cleanup farmhands.automation");
        // The first RUNNING belongs to the plain farmhands Setup; the automation suite's own
        // states follow it and end in PASSED.
        Assert.Equal(new[] { "[API] State=RUNNING", "[API] State=READY", "[API] State=RUNNING", "[API] State=RUNNING", "[API] State=READY", "[API] State=PASSED" }, host.Lines("[API] State="));
        // The first Update reports none of the 12 stacks delivered; after 30 more ticks,
        // DeliveredStacks reaches 12 and the Failures line is empty.
        Assert.Contains("[API] Message=Relay devices: delivered=0/12, remaining=12, localNetworkConnected=True, elapsed=0s.", host.Output);
        Assert.Contains("[API] DeliveredStacks=12", host.Output);
        Assert.Contains("[API] Failures=\n", host.Output.Replace("\r", ""));
    }
}
