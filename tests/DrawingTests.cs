namespace QuantumFarm.Tests;

/// <summary>Drawing jobs, rendered by the host's screenshot under a display (xvfb-run in CI).</summary>
public class DrawingTests
{
    private static readonly (byte, byte, byte) White = (255, 255, 255);

    [Fact]
    public void HouseLabelIsDrawnOverTheOwnersFarmhouse()
    {
        // The host's farmhouse on plot 1 stands at tiles 9,6 (9x6); the view is centred on the player at 11,12,
        // so the house covers screen pixels x 480..1056, y -56..328.
        var shown = HostRun.QuantumFarm();
        shown.Run("warp Farm 11 12", $"screenshot {shown.GamePath}/shot.png");
        var hidden = HostRun.QuantumFarm();
        Directory.CreateDirectory(Path.Combine(hidden.GamePath, "ConfigFiles-v2"));
        File.WriteAllText(Path.Combine(hidden.GamePath, "ConfigFiles-v2", "QuantumFarm.json"), "{ \"ShowHouseLabels\": false }");
        hidden.Run("warp Farm 11 12", $"screenshot {hidden.GamePath}/shot.png");

        Assert.True(new Png(Path.Combine(shown.GamePath, "shot.png")).Count(480, 0, 1056, 328, White) > 50, shown.Output);
        Assert.Equal(0, new Png(Path.Combine(hidden.GamePath, "shot.png")).Count(480, 0, 1056, 328, White));
    }

    [Fact]
    public void IngredientPanelShowsWhatIsMissingInRed()
    {
        // the panel's ingredient lines stand at screen x 520..640, y 340..450 beside the blueprint
        var lacking = new HostRun("QuantumCarpentry");
        lacking.Run("chest FarmHouse 3 3 (O)388 150", "give (O)388 100", "carpenter", $"screenshot {lacking.GamePath}/shot.png");
        var enough = new HostRun("QuantumCarpentry");
        enough.Run("chest FarmHouse 3 3 (O)388 200 (O)390 100", "give (O)388 100", "carpenter", $"screenshot {enough.GamePath}/shot.png");

        Assert.True(new Png(Path.Combine(lacking.GamePath, "shot.png")).Count(520, 340, 640, 450, (255, 0, 0)) > 50, lacking.Output);
        Assert.Equal(0, new Png(Path.Combine(enough.GamePath, "shot.png")).Count(520, 340, 640, 450, (255, 0, 0)));
    }

    [Fact]
    public void FundsLabelIsDrawnAboveTheWorkerFarmhouse()
    {
        // the lodge stands at tiles 40,20 (7x3); with the view centred on the player at 43,24 its top edge is at screen y 60
        var host = HostRun.QuantumFarm();
        host.Run("ticks 10", "give 388 300", "give 390 100", "give 428 5", "money 30000", "carpenterat Homestead1",
            "blueprint garnovex.HomesteadFarmhands_WorkerLodge", "clicktile 40 20", "endday", "endday", "endday", "warp Homestead1 43 24",
            $"screenshot {host.GamePath}/shot.png");
        var shot = new Png(Path.Combine(host.GamePath, "shot.png"));
        Assert.True(shot.Count(448, 20, 832, 62, White) > 50, host.Output);
        Assert.Equal(0, shot.Count(680, 62, 1280, 720, White)); // nothing white below the label, right of Robin's open menu
    }

    [Fact]
    public void SkillsPageDrawsTheLuckRowBelowTheFiveSkills()
    {
        // the page opens at 0,0; its rows' names stand at screen x 212..360, 68 pixels apart, the sixth (Luck) at y 394
        var host = HostRun.QuantumFarm();
        host.Run("skillsmenu", $"screenshot {host.GamePath}/shot.png");
        var shot = new Png(Path.Combine(host.GamePath, "shot.png"));
        Assert.True(shot.Count(212, 394, 360, 430, White) > 1000, host.Output);
        Assert.Equal(0, shot.Count(212, 440, 360, 720, White));
    }

    [Fact]
    public void ReadyRosterLinesAreDrawnInTheReadyCheckDialog()
    {
        // the dialog sized to its three lines is centred; its text starts at screen 588,256, one line each 16 pixels
        var host = HostRun.QuantumFarm();
        host.Run("farmhand Bob", "readycheck festivalStart", "ticks 120", $"screenshot {host.GamePath}/shot.png");
        var shot = new Png(Path.Combine(host.GamePath, "shot.png"));
        Assert.True(shot.Count(588, 272, 700, 304, (34, 17, 34)) > 300, host.Output); // the roster's two player lines
        Assert.Equal(0, shot.Count(0, 304, 1280, 720, (34, 17, 34)));
    }

    [Fact]
    public void WorkAreaSelectionIsOutlinedFromTheFirstCornerToTheCursor()
    {
        // corner 40,26 and cursor 45,28 with the view centred on the player at 43,24: the outline spans screen x 416..800, y 456..648
        var host = HostRun.QuantumFarm();
        string[] worker = { "rightclick 44 22", "answer Worker1Menu", "dialogue" };
        host.Run(new[] { "ticks 10", "give 388 300", "give 390 100", "give 428 5", "money 30000", "carpenterat Homestead1",
            "blueprint garnovex.HomesteadFarmhands_WorkerLodge", "clicktile 40 20", "endday", "endday", "endday", "warp Homestead1 43 24",
            "money 3000", "rightclick 44 22", "answer Fund5000" }.Concat(worker).Append("answer Hire:Worker1").Concat(worker)
            .Concat(new[] { "answer AssignArea", "leftclick 40 26", "cursor 45 28", $"screenshot {host.GamePath}/shot.png" }).ToArray());
        var shot = new Png(Path.Combine(host.GamePath, "shot.png"));
        (byte, byte, byte) lime = (50, 205, 50);
        Assert.True(shot.Count(416, 456, 800, 460, lime) > 1000, host.Output); // the top edge
        Assert.True(shot.Count(796, 456, 800, 648, lime) > 500); // the right edge, at the cursor's tile
        Assert.Equal(0, shot.Count(0, 0, 1280, 450, lime) + shot.Count(804, 0, 1280, 720, lime));
    }

    [Fact]
    public void ResidentMatrixDrawsTheSlimeRowInItsTierColour()
    {
        // the menu's first resident row stands at screen x 72.., y 192..224, left of the destination grid
        var host = HostRun.QuantumFarm();
        host.Run("ticks 10", "money 20000", "give (O)390 500", "give (O)338 10", "give (O)337 1", "carpenterat Homestead1", "blueprint \"Slime Hutch\"", "clicktile 30 30", "cancel",
            "endday", "endday", "endday", "warp SlimeHutch 5 5", "slime 0 255 0 male", "rightclick 14 3", $"screenshot {host.GamePath}/shot.png");
        var shot = new Png(Path.Combine(host.GamePath, "shot.png"));
        (byte, byte, byte) green = (46, 228, 27);
        Assert.True(shot.Count(64, 192, 300, 224, green) > 300, host.Output);
        Assert.Equal(0, shot.Count(0, 224, 1280, 720, green) + shot.Count(300, 0, 1280, 224, green));
    }

    [Fact]
    public void NexusPadGlowsOverItsTile()
    {
        // the pad at tile 5,5 with the view centred on the player at 9,9 covers screen x 352..416, y 72..136
        var host = HostRun.QuantumFarm("--installed", "FlashShifter.StardewValleyExpandedCP");
        host.Run("ticks 70", "place (F)dortatro.QuantumFarm_EnchantedGroveRug 5 5", "ticks 2", $"screenshot {host.GamePath}/shot.png");
        var shot = new Png(Path.Combine(host.GamePath, "shot.png"));
        (byte, byte, byte) floor = (96, 128, 72);
        Assert.Equal(0, shot.Count(360, 80, 408, 128, floor)); // brightened by the glow
        Assert.True(shot.Count(296, 80, 344, 128, floor) > 2000, host.Output); // the plain tile beside it
    }

    [Fact]
    public void RobinStandsAtThePendingDoorwaySite()
    {
        // the plot-1 doorway site is at tile 21.5,5; with the view centred on the player at 21,6 Robin covers screen x 608..672, y 136..264
        var host = HostRun.QuantumFarm();
        host.Run("money 30000", "give 388 450", "houseupgrade", "endday", "endday", "endday", "warp Farm 21 6", $"screenshot {host.GamePath}/before.png",
            "mapaction Carpenter", "answer Upgrade", "answer Quantum", "answer Yes", "warp Farm 21 6", $"screenshot {host.GamePath}/after.png");
        Assert.Equal(0, new Png(Path.Combine(host.GamePath, "before.png")).Count(608, 136, 672, 264, White));
        Assert.True(new Png(Path.Combine(host.GamePath, "after.png")).Count(608, 136, 672, 264, White) > 5000, host.Output);
    }

    [Fact]
    public void AWalkingWorkerIsDrawnAtItsTile()
    {
        // with the view centred on the player at 34,26, a worker at tile x,y is drawn 64x128 from screen x*64-1568, y*64-1368
        var host = HostRun.QuantumFarm();
        host.Run("ticks 10", "give 388 300", "give 390 100", "give 428 5", "money 30000", "carpenterat Homestead1",
            "blueprint garnovex.HomesteadFarmhands_WorkerLodge", "clicktile 40 20", "endday", "endday", "endday", "warp Homestead1 34 26",
            "crop 30 30 472 ripe", "money 1000", "rightclick 44 22", "answer Fund1000", "rightclick 44 22", "answer Worker1Menu", "dialogue", "answer Hire:Worker1",
            "time 0700", "ticks 100", "farmhands_status", $"screenshot {host.GamePath}/first.png", "ticks 60", "farmhands_status", $"screenshot {host.GamePath}/second.png");
        var at = host.Lines("[INFO QuantumFarm] Farmhand avatar").Select(l => System.Text.RegularExpressions.Regex.Match(l, @"position=([\d.]+),([\d.]+)"))
            .Select(m => ((int)(float.Parse(m.Groups[1].Value) * 64) - 1568, (int)(float.Parse(m.Groups[2].Value) * 64) - 1368)).ToArray();
        var first = new Png(Path.Combine(host.GamePath, "first.png"));
        var second = new Png(Path.Combine(host.GamePath, "second.png"));
        Assert.True(first.Count(at[0].Item1 + 2, at[0].Item2 + 2, at[0].Item1 + 62, at[0].Item2 + 126, White) > 7000, host.Output);
        Assert.True(second.Count(at[1].Item1 + 2, at[1].Item2 + 2, at[1].Item1 + 62, at[1].Item2 + 126, White) > 7000);
        Assert.Equal(0, second.Count(at[0].Item1 + 2, at[0].Item2 + 2, at[0].Item1 + 62, at[0].Item2 + 126, White)); // it walked on
    }

    [Fact]
    public void MorningCountdownIsDrawnOverTheSaveScreen()
    {
        // one player and a one-line joke: the joke panel spans screen x 184..1096, y 327..415, the player's green "Ready" (at the save screen) starts at 656,435
        var host = HostRun.QuantumFarm();
        host.Run("morning 1", $"screenshot {host.GamePath}/shipping.png", "nightnext", "nightnext", "nightnext", "ticks 60", $"screenshot {host.GamePath}/save.png");
        var shot = new Png(Path.Combine(host.GamePath, "save.png"));
        (byte, byte, byte) border = (222, 169, 96);
        Assert.Equal(4 * 88, shot.Count(184, 327, 188, 415, border)); // the panel's left edge
        Assert.Equal(0, shot.Count(0, 0, 1280, 327, border) + shot.Count(0, 415, 1280, 720, border));
        Assert.True(shot.Count(656, 435, 720, 451, (34, 139, 34)) > 300, host.Output);
        Assert.Equal(0, new Png(Path.Combine(host.GamePath, "shipping.png")).Count(0, 0, 1280, 720, border)); // only over the save screen
    }
}
