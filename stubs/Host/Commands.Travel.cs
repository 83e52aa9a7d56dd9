// The host program's commands for the player's own actions that QuantumFarm's travel jobs need: answer a question, step on a tile, use a map action.
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewModdingAPI.Framework;
using StardewValley;

namespace StardewHost
{
    public partial class Commands
    {
        private void AddTravelCommands()
        {
            this.Add("answer", "answer <key>: chooses the answer with that key (shown in brackets) in the open question", a => Answer(string.Join(' ', a)));
            this.Add("step", "step <x> <y>: the player walks onto a tile of their location, running its TouchAction", a => Step(int.Parse(a[0]), int.Parse(a[1])));
            this.Add("useitem", "useitem: uses the held item (a totem, the return scepter)", _ => UseHeldItem());
            this.Add("festival", "festival <location> <x> <y>: the player is at a festival there (the festival's exit tile)", a => { Game1.warpFarmer(a[0], int.Parse(a[1]), int.Parse(a[2]), false); Game1.CurrentEvent = new Event { isFestival = true }; Game1.CurrentEvent.setExitLocation(a[0], int.Parse(a[1]), int.Parse(a[2])); });
            this.Add("leavefestival", "leavefestival: the festival ends and the player leaves it (pass ticks for the fade)", _ => Game1.CurrentEvent?.exitEvent());
            this.Add("reload", "reload: saves, returns to the title and loads the save again, each player where they stand (the world stays in memory)", _ => Reload());
            this.Add("eventseen", "eventseen <id>: the player has seen an event (such as 65, the farm cave's)", a => Game1.player.eventsSeen.Add(a[0]));
            this.Add("namepet", "namepet <name>: the player names the pet of their adoption event; the host receives the request", a => NamePet(a[0]));
            this.Add("marry", "marry <name>: the player marries a villager, who moves into the player's home", a => MarryVillager(a[0]));
            this.Add("patio", "patio <name>: the spouse spends the morning on the patio, then shows where they are", a => { NPC spouse = Game1.getCharacterFromName(a[0])!; spouse.setUpForOutdoorPatioActivity(); HostOutput.Print("NPC", $"{spouse.Name} at {spouse.currentLocation?.NameOrUniqueName} {spouse.Tile.X},{spouse.Tile.Y}"); });
            this.Add("mapaction", "mapaction <words...>: the player uses a map Action (such as Carpenter) on their tile", a => Game1.currentLocation.performAction(a, Game1.player, new xTile.Dimensions.Location(Game1.player.TilePoint.X, Game1.player.TilePoint.Y)));
        }

        /// <summary>Answers the open question, then closes the dialogue, running what waits for it.</summary>
        private static void Answer(string key)
        {
            GameLocation location = Game1.currentLocation;
            if (location.afterQuestion is not { } behavior)
            {
                HostOutput.Print("SMAPI", "No question is open.");
                return;
            }
            location.afterQuestion = null;
            behavior(Game1.player, key);
            while (Game1.afterDialogues is { } after)
            {
                Game1.afterDialogues = null;
                after();
            }
        }

        private static void UseHeldItem()
        {
            if (Game1.player.CurrentItem is StardewValley.Tools.Wand wand)
                wand.wandWarpForReal();
            else if (Game1.player.CurrentItem is StardewValley.Object item)
                item.totemWarpForReal(Game1.player);
        }

        private static void NamePet(string name)
        {
            var stream = new MemoryStream();
            new BinaryWriter(stream).Write(name);
            stream.Position = 0;
            typeof(Event).GetMethod("hostActionNamePet", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(Game1.CurrentEvent ?? new Event(), new object[] { Game1.player, new BinaryReader(stream) });
        }

        private static void MarryVillager(string name)
        {
            GameLocation home = Utility.getHomeOfFarmer(Game1.player);
            // Only the villager is put in the home and the player's spouse name is set. The
            // player's friendship with that villager stays as it was, whereas a wedding in the
            // game also marks that friendship as married.
            home.characters.Add(new NPC(null, new Vector2(5, 5) * 64, home.NameOrUniqueName, 2, name));
            Game1.player.spouse = name;
        }

        private static void Reload()
        {
            // Only the mod events around a save and a reload are raised here. No save file is
            // written or read, so every object of the world stays as it is. In the game under
            // SMAPI, loading a save builds the world anew from the file.
            ModEvents.Raise(new SavingEventArgs());
            ModEvents.Raise(new SavedEventArgs());
            Context.IsWorldReady = false;
            World.OnEachScreen(() => ModEvents.Raise(new ReturnedToTitleEventArgs()));
            Context.IsWorldReady = true;
            World.OnEachScreen(() => ModEvents.Raise(new SaveLoadedEventArgs()));
            World.OnEachScreen(() => ModEvents.Raise(new DayStartedEventArgs()));
        }

        /// <summary>The player walks onto a tile: a warp there takes them through it, else its TouchAction runs.</summary>
        private static void Step(int x, int y)
        {
            Game1.player.setTileLocation(new Vector2(x, y));
            _ = Game1.currentLocation.Map; // its warps load with it
            if (Game1.currentLocation.warps.FirstOrDefault(w => w.X == x && w.Y == y) is { } warp)
            {
                Game1.player.warpFarmer(warp);
                return;
            }
            if (Game1.currentLocation.doesTileHaveProperty(x, y, "TouchAction", "Back") is { } touchAction)
                Game1.currentLocation.performTouchAction(touchAction, new Vector2(x, y));
        }
    }
}
