// The host program's console: mod commands go to the handler the mod registered; host commands stand in for the player and the clock; the action button on a building's human door runs its door action.
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewModdingAPI.Framework;
using StardewValley;
using StardewValley.Characters;

namespace StardewHost
{
    public partial class Commands
    {
        private readonly Dictionary<string, (string Usage, Action<string[]> Run)> host = new(StringComparer.OrdinalIgnoreCase);

        public Commands()
        {
            this.host["help"] = ("help: lists the host and mod commands", _ => this.Help());
            this.host["press"] = ("press <button>: presses and releases a button (PageUp, F9, MouseLeft...)", a => Press(Enum.Parse<SButton>(a[0], true)));
            this.host["ticks"] = ("ticks <count>: passes game ticks (60 a second)", a => World.PassTicks(int.Parse(a[0])));
            this.host["time"] = ("time <HHMM>: passes time to a clock time", a => World.PassTimeTo(int.Parse(a[0])));
            this.host["endday"] = ("endday: ends the day and starts the next one", _ => World.EndDay());
            this.host["warp"] = ("warp <location> <x> <y>: warps the player", a => Game1.warpFarmer(a[0], int.Parse(a[1]), int.Parse(a[2]), false));
            this.host["weather"] = ("weather <Sun|Rain|Storm>: sets tomorrow's weather", a => Game1.weatherForTomorrow = a[0]);
            this.host["player"] = ("player: shows the player's state", _ => ShowPlayer());
            this.host["pets"] = ("pets: shows every pet", _ => ShowPets());
            this.host["hud"] = ("hud: shows the HUD messages of the session", _ => Game1.hudMessages.ForEach(m => HostOutput.Print("HUD", m.message)));
            this.host["adoptpet"] = ("adoptpet <Cat|Dog> <name> <bowlX> <bowlY>: adopts a pet with its own bowl on the farm", a => World.AddPet(Game1.getFarm(), a[0], a[1], new Vector2(int.Parse(a[2]), int.Parse(a[3]))));

            // each other file of this class adds its commands in a private Add…Commands method, called in this order (as help lists them)
            this.AddCarpentryCommands(); this.AddObelisksAndFarmMoverCommands(); this.AddQuantumFarmApiCommands(); this.AddFarmhandsCommands(); this.AddTravelCommands(); this.AddQuantumFarmWorldCommands();
            this.AddMorningCommands(); this.AddDrawingCommands(); this.AddAnimalMenuCommands(); this.AddEndOfNightScreenCommands(); this.AddLeavingCommands(); this.AddScreenshotCommands();
        }

        private void Add(string name, string usage, Action<string[]> run) => this.host[name] = (usage, run);

        public void Run(string line)
        {
            string[] words = Split(line);
            string name = words[0];
            string[] args = words.Skip(1).ToArray();
            try
            {
                if (this.host.TryGetValue(name, out var command))
                    command.Run(args);
                else if (CommandHelper.Commands.TryGetValue(name, out var modCommand))
                    modCommand.Callback(name, args);
                else
                    HostOutput.Print("SMAPI", $"Unknown command '{name}'; type 'help' for a list.");
            }
            catch (Exception ex) when (ex is IndexOutOfRangeException or FormatException or ArgumentException && !CommandHelper.Commands.ContainsKey(name))
            {
                HostOutput.Print("SMAPI", $"Usage: {this.host[name].Usage}");
            }
            catch (Exception ex)
            {
                HostOutput.Print("SMAPI", $"The '{name}' command failed:\n{ex}");
            }
        }

        /// <summary>Splits a command line on spaces, keeping quoted words together, as SMAPI's console does.</summary>
        public static string[] Split(string line)
            => System.Text.RegularExpressions.Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToArray();

        /// <summary>
        /// Only ButtonPressed is raised here. Letting the button go raises no ButtonReleased, and
        /// neither step raises ButtonsChanged, where SMAPI raises both as a button goes up and
        /// down.
        /// </summary>
        public static void Press(SButton button)
        {
            InputHelper.Down.Add(button);
            InputHelper.Suppressed.Clear();
            ModEvents.Raise(new ButtonPressedEventArgs(button, InputHelper.Cursor()));
            InputHelper.Down.Remove(button);
        }

        private void Help()
        {
            foreach (var pair in this.host)
                HostOutput.Print("Help", pair.Value.Usage);
            foreach (var pair in CommandHelper.Commands)
                HostOutput.Print("Help", $"{pair.Key} ({pair.Value.Mod}): {pair.Value.Documentation.Split('\n')[0]}");
        }

        private static void ShowPlayer()
        {
            Farmer who = Game1.player;
            HostOutput.Print("Player", $"{who.Name} (id {who.UniqueMultiplayerID}) at {who.currentLocation?.NameOrUniqueName} {who.Tile.X},{who.Tile.Y}; money {who.Money}g; day {Game1.currentSeason} {Game1.dayOfMonth} Y{Game1.year} {Game1.timeOfDay}; raining {Game1.isRaining}");
            foreach (Item? item in who.Items.Where(i => i != null))
                HostOutput.Print("Player", $"  item {item}");
        }

        private static void ShowPets()
        {
            var pets = new List<Pet>();
            Utility.ForEachLocation(location =>
            {
                pets.AddRange(location.characters.OfType<Pet>());
                return true;
            });
            foreach (Pet pet in pets)
                HostOutput.Print("Pet", $"{pet.Name} ({pet.petType.Value}) at {pet.currentLocation?.NameOrUniqueName} {pet.Tile.X},{pet.Tile.Y}; player walks through {pet.farmerPassesThrough}; collides {pet.collidesWithOtherCharacters.Value}");
        }

        private static void UseDoor()
        {
            if (!InputHelper.Suppressed.Contains(SButton.MouseRight))
                Game1.player.currentLocation?.buildings.FirstOrDefault(b => b.getPointForHumanDoor() == InputHelper.CursorTile.ToPoint())?.doAction(InputHelper.CursorTile, Game1.player);
        }
    }
}
