// Host commands for QuantumFarm's admin wand, repeating day, stables, rug and animal jobs: using the held tool, answering a question.
using Microsoft.Xna.Framework;
using StardewModdingAPI.Framework;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.Characters;
using StardewValley.Menus;
using StardewValley.Monsters;
using StardewValley.TerrainFeatures;
using StardewValley.Tools;

namespace StardewHost
{
    public partial class Commands
    {
        private void AddQuantumFarmWorldCommands()
        {
            this.Add("usetool", "usetool <x> <y>: uses the held tool on a tile of the player's location", a => UseHeldTool(int.Parse(a[0]), int.Parse(a[1])));
            this.Add("hold", "hold <itemId>: holds an item from the player's inventory", a => Game1.player.CurrentToolIndex = Game1.player.Items.IndexOf(Game1.player.Items.First(i => i?.QualifiedItemId == a[0] || i?.ItemId == a[0])));
            this.Add("crops", "crops [location]: counts the crops of a location and those ready to harvest", a => ShowCrops(a.Length > 0 ? Game1.getLocationFromName(a[0])! : Game1.currentLocation));
            this.Add("carpentermode", "carpentermode <Move|Demolish>: chooses moving or demolishing in the open carpenter menu; then clicktile a building", a => ChooseCarpentryAction(Enum.Parse<CarpenterMenu.CarpentryAction>(a[0], true)));
            this.Add("slime", "slime <r> <g> <b> <male|female> [name]: puts a grown slime of that colour in the player's location", a => AddSlime(new Color(int.Parse(a[0]), int.Parse(a[1]), int.Parse(a[2])), a[3] == "male", a.Length > 4 ? string.Join(' ', a.Skip(4)) : "Green Slime"));
            this.Add("troughs", "troughs <count>: fills that many water troughs of the slime hutch the player is in", a => { var hutch = (SlimeHutch)Game1.currentLocation; for (int i = 0; i < hutch.waterSpots.Length; i++) hutch.waterSpots[i] = i < int.Parse(a[0]); });
            this.Add("iteminfo", "iteminfo <itemId>: shows whether an item of the player's inventory can be trashed, dropped, shipped or sold", a => ShowItemInfo(a[0]));
            this.Add("horses", "horses: shows every horse and the stables it belongs to", _ => ShowHorses());
        }

        private static void ChooseCarpentryAction(CarpenterMenu.CarpentryAction action)
        {
            if (Game1.activeClickableMenu is not CarpenterMenu menu)
            {
                HostOutput.Print("SMAPI", "No carpenter menu is open.");
                return;
            }
            menu.Action = action;
            menu.onFarm = true;
            HostOutput.Print("Menu", $"{action}: choose a building.");
        }

        private static void AddSlime(Color color, bool male, string name)
        {
            var slime = new GreenSlime { Name = name, currentLocation = Game1.currentLocation };
            slime.color.Value = color;
            slime.cute.Value = male;
            slime.setTileLocation(new Vector2(3 + Game1.currentLocation.characters.Count, 3));
            Game1.currentLocation.characters.Add(slime);
            HostOutput.Print("World", $"added a {(male ? "male" : "female")} {name} ({color.R},{color.G},{color.B}) to {Game1.currentLocation.NameOrUniqueName}");
        }

        private static void ShowItemInfo(string itemId)
        {
            Item item = Game1.player.Items.First(i => i?.QualifiedItemId == itemId || i?.ItemId == itemId)!;
            var shop = (ShopMenu)System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(typeof(ShopMenu));
            HostOutput.Print("Item", $"{item.DisplayName}: trash {item.canBeTrashed()}, drop {item.canBeDropped()}, ship {item.canBeShipped()}, sell {shop.highlightItemToSell(item)}");
        }

        private static void ShowHorses()
        {
            var stables = Game1.locations.SelectMany(l => l.buildings).OfType<Stable>().ToList();
            foreach (Horse horse in Game1.locations.SelectMany(l => l.characters).OfType<Horse>())
                HostOutput.Print("Horse", $"{horse.Name} at {horse.currentLocation?.NameOrUniqueName} {horse.Tile.X},{horse.Tile.Y}; stables {string.Join(", ", stables.Where(s => s.HorseId == horse.HorseId).Select(s => $"{s.parentLocationName.Value} {s.tileX.Value},{s.tileY.Value}"))}");
            foreach (Stable stable in stables)
                HostOutput.Print("Stable", $"at {stable.parentLocationName.Value} {stable.tileX.Value},{stable.tileY.Value}, owner {stable.owner.Value}, construction {stable.daysOfConstructionLeft.Value} days, horse {(stable.HorseId == Guid.Empty ? "none" : stable.HorseId.ToString()[..8])}");
        }

        private static void ShowCrops(GameLocation location)
        {
            var crops = location.terrainFeatures.Values.OfType<HoeDirt>().Select(d => d.crop).Where(c => c != null).ToList();
            HostOutput.Print("Crops", $"{location.NameOrUniqueName}: {crops.Count} crops, {crops.Count(c => c!.currentPhase.Value >= c.phaseDays.Count - 1)} ready{string.Concat(crops.GroupBy(c => (c!.currentPhase.Value, c.dayOfCurrentPhase.Value)).OrderBy(g => g.Key).Select(g => $"; phase {g.Key.Item1} day {g.Key.Item2}: {g.Count()}"))}");
        }

        private static void UseHeldTool(int x, int y)
        {
            if (Game1.player.CurrentTool is not Tool tool)
            {
                HostOutput.Print("Player", $"holds no usable tool ({Game1.player.CurrentItem?.ToString() ?? "nothing"})");
                return;
            }
            HostOutput.Print("Player", $"uses the {tool.Name} at {Game1.currentLocation.NameOrUniqueName} {x},{y}");
            tool.DoFunction(Game1.currentLocation, x * 64 + 32, y * 64 + 32, 1, Game1.player);
        }
    }
}
