/*
 * Exercises the FinallyObelisks part, which lets Mini-Obelisks stand on any farm and links them
 * through the text of a sign beside each, its channel. Channel sets up three obelisks whose signs
 * all read "home", two on the farm and one on Homestead1. The tests use the one at 20,20 and read
 * the player's position or the red error lines. A trip only lands after ticks pass, so a warp or a
 * day end in between can stop it.
 */
namespace QuantumFarm.Tests;

public class FinallyObelisksTests
{
    // Obelisk 20,20 on the farm (sign "home"), 12,12 on Homestead1 (sign "home"), 50,50 on the farm (sign "home", farther away).
    private static readonly string[] Channel =
    {
        "give (BC)238 9", "give (BC)TextSign 9", "addfarm Homestead1",
        "warp Homestead1 10 10", "place (BC)238 12 12", "place (BC)TextSign 13 12", "sign 13 12 home",
        "warp Farm 19 20", "place (BC)238 50 50", "place (BC)TextSign 50 51", "sign 50 51 home",
        "place (BC)238 20 20", "place (BC)TextSign 21 20", "sign 21 20 home",
    };

    [Fact]
    public void PlacesManyObelisksOnFarmsOnly()
    {
        var host = new HostRun("FinallyObelisks");
        // Only the first placement, made before any warp to a farm, is refused. Three obelisks on
        // the farm and one on Homestead1 all stand.
        host.Run("give (BC)238 9", "place (BC)238 3 3", "addfarm Homestead1", "warp Farm 30 30", "place (BC)238 20 20", "place (BC)238 25 20",
            "place (BC)238 40 40", "warp Homestead1 10 10", "place (BC)238 12 12", "objects Farm", "objects Homestead1");
        Assert.Equal(new[] { "[Red] This can only be placed on a farm." }, host.Lines("[Red]"));
        Assert.Equal(new[] { "[Object] Mini-Obelisk at Farm 20,20", "[Object] Mini-Obelisk at Farm 25,20", "[Object] Mini-Obelisk at Farm 40,40", "[Object] Mini-Obelisk at Homestead1 12,12" }, host.Lines("[Object]"));
    }

    [Fact]
    public void TravelsToTheNearestObeliskOnTheChannelWithItsErrors()
    {
        var host = new HostRun("FinallyObelisks");
        host.Run(Channel.Concat(new[]
        {
            "use 20 20", "ticks 5", "player",
            "warp Farm 19 20", "sign 21 20 lonely", "use 20 20",
            "warp Homestead1 5 5", "place (BC)238 0 0", "place (BC)TextSign 1 0", "sign 1 0 lonely", "place (BC)TextSign 2 0", "build Shed 0 1 3 2",
            "warp Farm 19 20", "use 20 20",
        }).ToArray());
        // The first trip lands at 11,12, one tile left of Homestead1's obelisk. Renaming the farm
        // sign leaves 'lonely' with no partner. The new 'lonely' obelisk at 0,0 has its in-map
        // neighbours covered by the sign at 1,0 and the shed over 0,1, so the last use finds no
        // space.
        Assert.Contains("[Player] Host (id 1) at Homestead1 11,12;", host.Output);
        Assert.Equal(new[] { "[Red] No other Mini-Obelisk found on channel 'lonely'", "[Red] No valid space near target obelisk" }, host.Lines("[Red]"));
    }

    [Fact]
    public void WarpOrNewDayCancelsAPendingTrip()
    {
        var host = new HostRun("FinallyObelisks");
        // Each trip is interrupted before its ticks run. The warp leaves the player at Farm 5,5,
        // and the day end puts them at FarmHouse 9,9 instead of Homestead1.
        host.Run(Channel.Concat(new[] { "use 20 20", "warp Farm 5 5", "ticks 5", "player", "use 20 20", "endday", "ticks 5", "player" }).ToArray());
        string[] player = host.Lines("[Player] Host");
        Assert.StartsWith("[Player] Host (id 1) at Farm 5,5;", player[0]);
        Assert.StartsWith("[Player] Host (id 1) at FarmHouse 9,9;", player[1]);
    }

    [Fact]
    public void AFarmhandTravelsOnTheirOwnScreen()
    {
        var host = new HostRun("FinallyObelisks");
        host.Run(new[] { "farmhand Alex", "screen Alex" }.Concat(Channel).Concat(new[] { "use 20 20", "ticks 5", "player" }).ToArray());
        // Output from Alex's screen carries the [Alex] prefix, and Alex lands on the same tile the
        // host does in the channel trip above.
        Assert.Contains("[Alex] [Player] Alex (id 2) at Homestead1 11,12;", host.Output);
    }
}
