/*
 * Exercises the pet spawn mod through the host: its settings file, and the console command that
 * records, renames, resets and lists each pet's normal and rain spawn. It also covers the
 * day-start warp to those spawns and the two key toggles with their messages. Some tests run the
 * host twice on one game folder, or read the files a run left, to check that settings persist
 * between runs.
 */
namespace QuantumFarm.Tests;

public class PetSpawnLocationTests
{
    [Fact]
    public void StartWritesDefaultSettingsAndReadsThemBack()
    {
        var host = new HostRun("PetSpawnLocation");
        host.Run();
        Assert.Contains("\"Player_Walk_Through_Allowed\": true", host.File("ConfigFiles-v2/PetSpawnLocation.json"));

        // The second run starts from a file that names only the toggle key. PageUp then does
        // nothing and F5 toggles, so exactly one HUD line appears.
        System.IO.File.WriteAllText(Path.Combine(host.GamePath, "ConfigFiles-v2/PetSpawnLocation.json"), "{ \"Player_Walk_Through_ToggleKey\": \"F5\" }");
        host.Run("press PageUp", "press F5");
        Assert.Equal(new[] { "[HUD] You can no longer walk through pets." }, host.Lines("[HUD]"));
    }

    [Fact]
    public void CommandsSetResetAndRenameSpawns()
    {
        var host = new HostRun("PetSpawnLocation");
        // With only a name, the command records the player's tile as the pet's spawn, and with
        // "rain" as its rain spawn. The misspelt name takes the not-found path, and reset returns
        // both spawns to 0,0.
        host.Run("warp Farm 30 30", "petspawnlocation Whiskers", "warp FarmHouse 5 5", "petspawnlocation Whiskers rain",
            "petspawnlocation Whiskers rename Tom", "petspawnlocation Whisker", "petspawnlocation list", "petspawnlocation Tom reset", "petspawnlocation list");
        Assert.Contains("Whiskers updated!\nLocation:Farm\nPosition X:30\nPosition Y:30", host.Output);
        Assert.Contains("Rain Location:FarmHouse\nPosition X:5", host.Output);
        Assert.Contains("Whisker not found!", host.Output);
        Assert.Contains("Tom (Cat | Farm | X:30 Y:30 || Rain: FarmHouse | X:5 Y:5)", host.Output);
        Assert.Contains("Tom (Cat | Farm | X:0 Y:0 || Rain: FarmHouse | X:0 Y:0)", host.Output);
        Assert.Contains("\"Pet_Name\": \"Tom\"", host.File("ConfigFiles-v2/PetSpawnLocation/pets.json"));
    }

    [Fact]
    public void DayStartWarpsPetsToBowlCustomAndRainSpawns()
    {
        var host = new HostRun("PetSpawnLocation");
        host.Run("adoptpet Dog Rex 60 7", "endday", "warp Farm 31 31", "petspawnlocation Rex", "warp FarmHouse 5 5", "petspawnlocation Rex rain",
            "endday", "pets", "weather Rain", "endday", "pets");
        // The [Pet] lines of both listings are read by index. The first listing, after a clear
        // day, shows Whiskers at the bowl and Rex on his custom spawn. In the second listing,
        // after a day set to rain, Rex is at index 3 on his rain spawn.
        string[] pets = host.Lines("[Pet]");
        Assert.Contains("[Pet] Whiskers (Cat) at Farm 53,5;", pets[0]);
        Assert.Contains("[Pet] Rex (Dog) at Farm 31,31;", pets[1]);
        Assert.Contains("[Pet] Rex (Dog) at FarmHouse 5,5;", pets[3]);
    }

    [Fact]
    public void WarpAppliesThePetFlagsInThePlayersLocation()
    {
        var host = new HostRun("PetSpawnLocation");
        host.Run("adoptpet Dog Rex 60 7", "press PageUp", "warp Farm 10 10", "pets");
        // After PageUp turns walk-through off, the warp applies the flag again, so every pet
        // listed in the new location reports it off.
        Assert.All(host.Lines("[Pet]"), line => Assert.Contains("player walks through False", line));
    }

    [Fact]
    public void TogglesShowTranslatedMessagesAndSaveTheSetting()
    {
        var host = new HostRun("PetSpawnLocation");
        host.Run("press PageUp", "press PageDown");
        Assert.Equal(new[] { "[HUD] You can no longer walk through pets.", "[HUD] Pets now collide with others." }, host.Lines("[HUD]"));
        string settings = host.File("ConfigFiles-v2/PetSpawnLocation.json");
        Assert.Contains("\"Player_Walk_Through_Allowed\": false", settings);
        Assert.Contains("\"Pets_Collide_With_Others_Allowed\": true", settings);
    }
}
