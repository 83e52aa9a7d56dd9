// The host program: loads mod folders as SMAPI does, starts a new stand-in save and reads the player's commands from standard input.
using StardewModdingAPI;
using StardewModdingAPI.Framework;

namespace StardewHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var folders = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--game")
                    Constants.GamePath = Path.GetFullPath(args[++i]);
                else if (args[i] == "--farm-type")
                    World.FarmType = args[++i];
                else if (args[i] == "--installed")
                    ModLoader.ReportInstalled(args[++i]);
                else
                    folders.Add(args[i]);
            }
            Directory.CreateDirectory(Constants.GamePath);

            BaseContent.Register();
            ModLoader.LoadAll(folders.Select(Path.GetFullPath));
            // Launch and the new save follow each other straight after loading, with no title
            // screen between them as in the game.
            World.Launch();
            World.StartNewSave();

            var commands = new Commands();
            string? line;
            while ((line = Console.ReadLine()) != null)
            {
                if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith('#'))
                    continue;
                HostOutput.Print("Input", line.Trim());
                commands.Run(line.Trim());
            }
            return 0;
        }
    }
}
