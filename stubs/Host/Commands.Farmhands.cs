// Host commands for HomesteadFarmhands' jobs: Robin's menu for any farm, a shop's stock, a farm's hay.
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewModdingAPI.Framework;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.GameData.Shops;
using StardewValley.Menus;
using StardewValley.Objects;
using StardewValley.TerrainFeatures;
using Object = StardewValley.Object;

namespace StardewHost
{
    public partial class Commands
    {
        private void AddFarmhandsCommands()
        {
            this.Add("carpenterat", "carpenterat <location>: opens Robin's carpenter menu for a farm (as answering Robin's 'where?' question)", a => OpenCarpenterAt(Game1.getLocationFromName(a[0]) ?? throw new ArgumentException($"no location {a[0]}")));
            this.Add("shop", "shop <id>: shows a shop's stock from Data/Shops", a => HostOutput.Print("Shop", $"{a[0]}: {string.Join(", ", Game1.content.Load<Dictionary<string, ShopData>>("Data/Shops")[a[0]].Items.Select(i => ItemRegistry.Create(i.ItemId!).DisplayName))}"));
            this.Add("rightclick", "rightclick <x> <y>: presses the action button (MouseRight) on a tile of the player's location", a => { InputHelper.CursorPixels = default; InputHelper.CursorTile = new Vector2(int.Parse(a[0]), int.Parse(a[1])); Press(SButton.MouseRight); UseDoor(); });
            this.Add("leftclick", "leftclick <x> <y>: presses the use-tool button (MouseLeft) on a tile of the player's location", a => { InputHelper.CursorPixels = default; InputHelper.CursorTile = new Vector2(int.Parse(a[0]), int.Parse(a[1])); Press(SButton.MouseLeft); });
            this.Add("deposit", "deposit <itemId>: clicks an item of the player's inventory in the open chest menu", a => Deposit(a[0]));
            this.Add("closemenu", "closemenu: closes the open menu", _ => { IClickableMenu? menu = Game1.activeClickableMenu; menu?.exitThisMenu(); menu?.exitFunction?.Invoke(); });
            this.Add("dialogue", "dialogue: closes the open dialogue box, running what waits for it", _ => { Game1.afterFadeFunction? after = Game1.afterDialogues; Game1.afterDialogues = null; after?.Invoke(); });
            this.Add("animalin", "animalin <bx> <by> <name> [type]: an animal (a White Chicken by default) moves into the building at a tile of the player's location, its home", a => AnimalIn(Indoors(a), a[2], a.Length > 3 ? string.Join(' ', a.Skip(3)) : "White Chicken"));
            this.Add("grabber", "grabber <bx> <by> <itemId> <count>: an Auto-Grabber holding items stands inside the building at a tile", a => Indoors(a).objects[new Vector2(3, 3)] = Grabber(a[2], int.Parse(a[3])));
            this.Add("feedall", "feedall <bx> <by>: the animal house's auto-feeder feeds its animals; shows each animal's fullness", a => { AnimalHouse house = (AnimalHouse)Indoors(a); house.feedAllAnimals(); foreach (FarmAnimal animal in house.animals.Values) HostOutput.Print("Animal", $"{animal.Name}: fullness {animal.fullness.Value}"); });
            this.Add("animalsin", "animalsin <bx> <by>: shows the animals of the building at a tile: fullness, petting, friendship, produce", a => { foreach (FarmAnimal animal in Indoors(a).animals.Values) HostOutput.Print("Animal", $"{animal.Name}: fullness {animal.fullness.Value}, pet {animal.wasPet.Value}, friendship {animal.friendshipTowardFarmer.Value}, produce {animal.currentProduce.Value ?? "none"}"); });
            this.Add("putin", "putin <bx> <by> <x> <y> <itemId>: an item lies on a tile inside the building at a tile", a => { Object item = ItemRegistry.Create<Object>(a[4]); item.TileLocation = new Vector2(int.Parse(a[2]), int.Parse(a[3])); Indoors(a).objects[item.TileLocation] = item; });
            this.Add("indoorobjects", "indoorobjects <bx> <by>: shows the objects inside the building at a tile, with what they hold", a => { foreach (var pair in Indoors(a).objects.Pairs) HostOutput.Print("Object", $"{pair.Value.Name} at {pair.Key.X},{pair.Key.Y}{(pair.Value is Chest c ? ": " + string.Join(", ", c.Items.Where(i => i != null)) : pair.Value.heldObject.Value is Chest h ? " holding " + string.Join(", ", h.Items.Where(i => i != null)) : "")}"); });
            this.Add("crabpot", "crabpot <x> <y> [catchId]: puts the player's crab pot without bait (holding a catch, if given) on a tile of the player's location and shows whether it needs bait", a => { var pot = new CrabPot { TileLocation = new Vector2(int.Parse(a[0]), int.Parse(a[1])) }; pot.owner.Value = Game1.player.UniqueMultiplayerID; pot.heldObject.Value = a.Length > 2 ? ItemRegistry.Create<Object>(a[2]) : null!; Game1.currentLocation.objects[pot.TileLocation] = pot; HostOutput.Print("Object", $"Crab Pot at {a[0]},{a[1]}: needs bait {pot.NeedsBait(Game1.player)}"); });
            this.Add("profession", "profession <id>: the player gains a profession (such as 11, Luremaster)", a => Game1.player.professions.Add(int.Parse(a[0])));
            this.Add("crabpots", "crabpots [location]: shows the crab pots of a location: bait and catch", a => { GameLocation l = a.Length > 0 ? Game1.getLocationFromName(a[0])! : Game1.currentLocation; foreach (CrabPot pot in l.objects.Values.OfType<CrabPot>()) HostOutput.Print("Object", $"Crab Pot at {pot.TileLocation.X},{pot.TileLocation.Y}: bait {pot.bait.Value?.Name ?? "none"}, catch {pot.heldObject.Value?.Name ?? "none"}"); });
            this.Add("crop", "crop <x> <y> <seedId> <young|ripe|dead> [wet]: hoe dirt with a crop on a tile of the player's location", a => PlantCrop(new Vector2(int.Parse(a[0]), int.Parse(a[1])), a[2], a[3], a.Length > 4));
            this.Add("dirt", "dirt [location]: shows the hoe dirt of a location: watering, crop phase and fertilizer", a => { GameLocation l = a.Length > 0 ? Game1.getLocationFromName(a[0])! : Game1.currentLocation; foreach (var p in l.terrainFeatures.Pairs.Where(p => p.Value is HoeDirt)) { var d = (HoeDirt)p.Value; HostOutput.Print("Dirt", $"{p.Key.X},{p.Key.Y}: {(d.state.Value == HoeDirt.watered ? "wet" : "dry")}, {(d.crop == null ? "no crop" : $"crop {d.crop.netSeedIndex.Value} phase {d.crop.currentPhase.Value}{(d.crop.dead.Value ? " dead" : "")}")}{(string.IsNullOrEmpty(d.fertilizer.Value) ? "" : $", fertilizer {d.fertilizer.Value}")}"); } });
            this.Add("drop", "drop <x> <y> <itemId> [spawned]: an item lies on a tile of the player's location (spawned: as forage the game spawned)", a => { Object item = ItemRegistry.Create<Object>(a[2]); item.TileLocation = new Vector2(int.Parse(a[0]), int.Parse(a[1])); item.IsSpawnedObject = a.Length > 3; Game1.currentLocation.objects[item.TileLocation] = item; });
            this.Add("hay", "hay <location> [pieces]: sets a farm's hay (if given) and shows it with its silos' capacity", a => HostOutput.Print("Hay", $"{a[0]}: {(a.Length > 1 ? (Game1.getLocationFromName(a[0]) as Farm)!.piecesOfHay.Value = int.Parse(a[1]) : (Game1.getLocationFromName(a[0]) as Farm)!.piecesOfHay.Value)}/{(Game1.getLocationFromName(a[0]) as Farm)!.GetHayCapacity()}"));
        }

        /// <summary>A click on an inventory item in a chest menu: a greyed-out item can't be picked; else the menu's behaviour moves it.</summary>
        private static void Deposit(string itemId)
        {
            if (Game1.activeClickableMenu is not ItemGrabMenu menu || menu.context is not Chest chest)
                throw new ArgumentException("no chest menu is open");
            Item item = Game1.player.Items.FirstOrDefault(i => i != null && (i.QualifiedItemId == itemId || i.ItemId == itemId)) ?? throw new ArgumentException($"the player has no {itemId}");
            if (menu.inventory.highlightMethod?.Invoke(item) == false || menu.behaviorFunction == null)
                HostOutput.Print("Menu", $"{item.DisplayName} is greyed out; it can't be put in.");
            else
                menu.behaviorFunction(item, Game1.player);
            HostOutput.Print("Chest", $"{chest.DisplayName}: {string.Join(", ", chest.Items.Where(i => i != null))}");
        }

        private static void PlantCrop(Vector2 tile, string seedId, string stage, bool wet)
        {
            GameLocation location = Game1.currentLocation;
            var dirt = new HoeDirt(wet ? HoeDirt.watered : HoeDirt.dry, location);
            location.terrainFeatures[tile] = dirt;
            dirt.Tile = tile;
            dirt.plant(seedId, Game1.player, false);
            if (stage == "ripe")
                dirt.crop!.growCompletely();
            dirt.crop!.dead.Value = stage == "dead";
        }

        private static GameLocation Indoors(string[] args)
        {
            Building building = Game1.currentLocation.getBuildingAt(new Vector2(int.Parse(args[0]), int.Parse(args[1]))) ?? throw new ArgumentException("no building there");
            building.load();
            return building.GetIndoors() ?? throw new ArgumentException("the building has no inside");
        }

        private static void AnimalIn(GameLocation house, string name, string type)
            => ((AnimalHouse)house).adoptAnimal(new FarmAnimal(type, Game1.getAllFarmers().Max(f => f.UniqueMultiplayerID) * 1000 + house.animals.Length + 1, Game1.player.UniqueMultiplayerID) { Name = name });

        private static Object Grabber(string itemId, int count)
        {
            Object grabber = ItemRegistry.Create<Object>("(BC)165");
            var chest = new Chest(false);
            chest.Items.Add(ItemRegistry.Create(itemId, count));
            grabber.heldObject.Value = chest;
            return grabber;
        }

        private static void OpenCarpenterAt(GameLocation location)
        {
            var menu = new CarpenterMenu("Robin", location);
            Game1.activeClickableMenu = menu;
            HostOutput.Print("Menu", $"Carpenter menu (Robin) for {location.NameOrUniqueName}: {string.Join(", ", menu.Blueprints.Select(b => b.Id))}");
        }
    }
}
