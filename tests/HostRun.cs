/*
 * Runs the stub game host as a child process for each test. Each instance gets a fresh temporary
 * game folder and the listed mods, and a run types every script line into standard input, closes
 * it and waits. Everything printed on both output streams is kept for the test's assertions. One
 * instance can run several scripts against the same game folder, so files a run wrote, such as
 * configs, are seen by the next run and by File.
 */
using System.Diagnostics;

namespace QuantumFarm.Tests;

/// <summary>Starts the host program with mod folders and a typed script, and returns what it printed.</summary>
public sealed class HostRun
{
    public static readonly string Root = FindRoot();

    public HostRun(params string[] mods)
    {
        this.GamePath = Directory.CreateTempSubdirectory("qf-game-").FullName;
        this.Mods = mods;
    }

    public string GamePath { get; }
    public string[] Mods { get; }
    public string Output { get; private set; } = "";

    public static string Mod(string name) => Path.Combine(Root, "build", "mods", name);

    /// <summary>QuantumFarm as a player starts it: with its content pack, the frameworks it uses and a new save on its farm type.</summary>
    public static HostRun QuantumFarm(params string[] more)
        => new(new[] { "--farm-type", "FrontierFarm", "ContentPatcher", "GenericModConfigMenu", "QuantumFarm.Content", "QuantumFarm" }.Concat(more).ToArray());

    public string Run(params string[] lines)
    {
        // The build configuration's name is taken from the folder above the output folder, so
        // bin/Debug/net10.0 gives Debug, and the host built in that same configuration is started.
        string configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(Root, "stubs", "Host", "bin", configuration, "net10.0", "StardewHost.dll"));
        start.ArgumentList.Add("--game");
        start.ArgumentList.Add(this.GamePath);
        foreach (string mod in this.Mods)
            start.ArgumentList.Add(mod.Contains('/') || mod.StartsWith("--") || !Directory.Exists(Mod(mod)) ? mod : Mod(mod));
        using Process process = Process.Start(start)!;
        // Both streams are read before any input is written, so a host that fills an output pipe
        // cannot block while the test is still typing.
        Task<string> stdout = process.StandardOutput.ReadToEndAsync();
        Task<string> stderr = process.StandardError.ReadToEndAsync();
        foreach (string line in lines)
            process.StandardInput.WriteLine(line);
        // Closing input ends the script, and the host is then expected to exit; the test fails if
        // it runs past two minutes.
        process.StandardInput.Close();
        Assert.True(process.WaitForExit(120_000), "the host program did not end");
        this.Output = stdout.Result + stderr.Result;
        return this.Output;
    }

    /// <summary>
    /// Splits on \n and trims \r, so prefixes match with either line ending.
    /// </summary>
    public string[] Lines(string prefix) => this.Output.Split('\n').Where(l => l.StartsWith(prefix)).Select(l => l.TrimEnd('\r')).ToArray();

    public string File(string relativePath) => System.IO.File.ReadAllText(Path.Combine(this.GamePath, relativePath));

    /// <summary>
    /// Walks up from the test binaries one folder at a time until it reaches the folder holding
    /// QuantumFarm.sln.
    /// </summary>
    private static string FindRoot()
    {
        string dir = AppContext.BaseDirectory;
        while (!System.IO.File.Exists(Path.Combine(dir, "QuantumFarm.sln")))
            dir = Path.GetDirectoryName(dir)!;
        return dir;
    }
}
