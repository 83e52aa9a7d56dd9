/*
 * Drives the FarmMover part through HostRun with console-style command lines and checks the lines
 * it prints, either anywhere in the output or picked by prefix. The Homestead fixture sets up a
 * second farm with buildings, a grower zone stored as mod data on the lodge, and builder records
 * for the shed, one of them a duplicate. Suite puts any extra lines after that fixture, then the
 * API's five construction steps in order, then a building dump.
 */
namespace QuantumFarm.Tests;

public class FarmMoverTests
{
    private const string Api = "api org.draronex.farmmoever";

    // A homestead with its farmhouse, a lodge whose grower zone holds the greenhouse and shed, and the shed under construction with a duplicate record.
    private static readonly string[] Homestead =
    {
        "addfarm Homestead1", "warp Homestead1 10 10",
        "build Farmhouse 60 10 9 6", "build Lodge 10 10 5 3", "build Greenhouse 20 10 7 6", "build Shed 30 10 7 3 2", "build Coop 40 10 6 3",
        "moddata 10 10 garnovex.HomesteadFarmhands/Zone/Grower 20,10;30,10", "builder Robin_1 Shed 30 10 2", "builder Robin_1_1 Shed 30 10 2",
    };

    /// <summary>
    /// Extra lines go between the fixture and the API steps, so a record such as Robin_2's Barn
    /// already exists when Preflight runs.
    /// </summary>
    private static string[] Suite(params string[] before)
        => Homestead.Concat(before).Concat(new[] { $"{Api} Preflight construction", $"{Api} Setup construction", $"{Api} Update construction", $"{Api} Verify construction", $"{Api} Cleanup construction", "buildings" }).ToArray();

    [Fact]
    public void ItemTextureAndApiExist()
    {
        var host = new HostRun("FarmMover");
        host.Run("give (BC)org.draronex.farmmoever_FarmMover", "texture LooseSprites/org.draronex.farmmoever", $"{Api} Preflight construction");
        Assert.Contains("[Player] received and holds (BC)org.draronex.farmmoever_FarmMover Farm Mover x1", host.Output);
        Assert.Contains("[Texture] LooseSprites/org.draronex.farmmoever 16x32", host.Output);
        Assert.Contains("[API] State=READY", host.Output);
    }

    [Fact]
    public void UsingTheFarmMoverOpensTheMoveMenuForThatFarm()
    {
        var host = new HostRun("FarmMover");
        host.Run("give (BC)org.draronex.farmmoever_FarmMover", "press MouseRight", "menu", "addfarm Homestead1", "warp Homestead1 10 10",
            "build Shed 30 10 7 3", "build Coop 40 10 6 3", "press MouseRight", "menu", "clicktile 31 11", "clicktile 50 20", "buildings");
        // The first right-click comes before any homestead exists and opens no menu. The second
        // comes on Homestead1 and opens the move menu, where 31,11 picks the shed (7x3 from 30,10)
        // and 50,20 is its new site.
        Assert.Equal(new[] { "[Menu] none", "[Menu] CarpenterMenu: Move on Homestead1" }, host.Lines("[Menu]"));
        Assert.Contains("[Building] Shed at Homestead1 50,20", host.Output);
    }

    [Fact]
    public void SuitePassesOnAHomesteadAndRefusesTheMainFarm()
    {
        var host = new HostRun("FarmMover");
        // Setup is run once on the main farm first and its refusal is expected, yet the later
        // suite on Homestead1 still ends PASSED.
        host.Run(new[] { "warp Farm 30 30", $"{Api} Setup construction" }.Concat(Suite()).ToArray());
        Assert.Contains("[API] Setup failed: FarmMover validation refuses to move buildings on the main farm.", host.Output);
        Assert.Contains("[API] State=PASSED", host.Output);
    }

    [Fact]
    public void Verify_GrowerPointsFollow_DuplicateRecordsGo_MissingBuildingFails()
    {
        var host = new HostRun("FarmMover");
        // Robin_2's record points at a Barn that was never built, so the suite ends FAILED.
        host.Run(Suite("builder Robin_2 Barn 50 30 3"));
        // Update places the lodge at 30,4 and rewrites its grower points from 20,10;30,10 to
        // 4,4;13,4. Robin_1's record follows the shed to 13,4, and Robin_1_1's duplicate is gone.
        Assert.Contains("[Building] Lodge at Homestead1 30,4 (5x3), construction 0 days; garnovex.HomesteadFarmhands/Zone/Grower=4,4;13,4", host.Output);
        Assert.Equal(new[] { "[Builder] Robin_1: Shed at 13,4, 2 days", "[Builder] Robin_2: Barn at 50,30, 3 days" }, host.Lines("[Builder]"));
        Assert.Contains("[API] State=FAILED", host.Output);
        Assert.Contains("[API] BuilderRecordsHealthy=False", host.Output);
        Assert.Contains("[API] FarmhandsGrowerAssignmentsValid=True", host.Output);
    }
}
