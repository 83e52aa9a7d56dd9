// The host program's commands for Robin's menu, chests, farmhands on split screens and farm animals (QuantumCarpentry's jobs).
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI.Events;
using StardewModdingAPI.Framework;
using StardewValley;
using StardewValley.Locations;
using StardewValley.Menus;
using StardewValley.Objects;

namespace StardewHost
{
    public partial class Commands
    {
        private static SpriteBatch? screen;
        private static readonly List<ScreenState> screens = new();

        private void AddCarpentryCommands()
        {
            screens.Add(new ScreenState { Player = Game1.player });
            ScreenHost.SwitchTo = SwitchScreen;
            this.Add("carpenter", "carpenter [builder]: opens the builder's carpenter menu (Robin's by default) for the farm", a => OpenCarpenter(a.Length > 0 ? a[0] : "Robin"));
            this.Add("blueprint", "blueprint <id>: chooses a blueprint in the open carpenter menu, shows it and presses build", a => ChooseBlueprint(a[0]));
            this.Add("clicktile", "clicktile <x> <y>: clicks a farm tile in the open carpenter menu", a => ClickTile(int.Parse(a[0]), int.Parse(a[1])));
            this.Add("cancel", "cancel: clicks the open carpenter menu's cancel button", _ => Cancel());
            this.Add("houseupgrade", "houseupgrade: accepts Robin's offer to upgrade the house", _ => (Game1.currentLocation ?? Game1.getFarm()).houseUpgradeAccept());
            this.Add("farmhand", "farmhand <name>: a farmhand joins on a new split screen, with a cabin of their own", a => AddFarmhand(a[0]));
            this.Add("as", "as <player> <command...>: runs a command on that player's screen", a => ScreenHost.RunAs(ScreenOf(a[0]), () => this.Run(string.Join(" ", a.Skip(1).Select(w => w.Contains(' ') ? $"\"{w}\"" : w)))));
            this.Add("screen", "screen <player>: typed commands go to that player's screen from now on ('screen Host' to go back)", a => ScreenHost.SwitchTo(ScreenOf(a[0])));
            this.Add("chest", "chest <location> <x> <y> [<item> <count>]...: places a chest (if none), puts items in it and shows it", a => Chest(a[0], int.Parse(a[1]), int.Parse(a[2]), a.Skip(3).ToArray()));
            this.Add("money", "money <amount>: sets the player's money", a => Game1.player.Money = int.Parse(a[0]));
            this.Add("addanimal", "addanimal <name> <x> <y>: puts a farm animal on a farm tile", a => AddAnimal(a[0], int.Parse(a[1]), int.Parse(a[2])));
            this.Add("animals", "animals: shows the farm animals on the farm", _ => ShowAnimals());
            this.Add("playerdata", "playerdata <key> <value>: sets a modData entry on the player", a => Game1.player.modData[a[0]] = a[1]);
        }

        private static CarpenterMenu? Carpenter()
        {
            if (Game1.activeClickableMenu is not CarpenterMenu menu)
                HostOutput.Print("SMAPI", "No carpenter menu is open; type 'carpenter' first.");
            return Game1.activeClickableMenu as CarpenterMenu;
        }

        private static void OpenCarpenter(string builder)
        {
            var menu = new CarpenterMenu(builder, Game1.getFarm());
            Game1.activeClickableMenu = menu;
            HostOutput.Print("Menu", $"Carpenter menu ({builder}):");
            foreach (CarpenterMenu.BlueprintEntry entry in menu.Blueprints)
                HostOutput.Print("Menu", $"  {entry.Id}: {entry.BuildCost}g, {string.Join(", ", (entry.Data.BuildMaterials ?? new()).Select(m => $"{m.Amount} {ItemRegistry.Create(m.ItemId).DisplayName}"))}; {entry.TilesWide}x{entry.TilesHigh}, {entry.BuildDays} days{(entry.IsUpgrade ? $"; upgrades {entry.UpgradeFrom}" : "")}");
        }

        private static void ChooseBlueprint(string id)
        {
            if (Carpenter() is not { } menu)
                return;
            int index = menu.Blueprints.FindIndex(b => string.Equals(b.Id, id, StringComparison.OrdinalIgnoreCase) || string.Equals(b.DisplayName, id, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
            {
                HostOutput.Print("SMAPI", $"The carpenter menu has no blueprint '{id}'.");
                return;
            }
            menu.SetNewActiveBlueprint(index);
            menu.draw(Screen());
            menu.receiveLeftClick(menu.okButton.bounds.Center.X, menu.okButton.bounds.Center.Y);
            if (menu.onFarm)
                HostOutput.Print("Menu", menu.Blueprint.IsUpgrade ? $"Choose a {menu.Blueprint.UpgradeFrom} to upgrade to {menu.Blueprint.DisplayName}." : $"Choose a site for the {menu.Blueprint.DisplayName}.");
        }

        /// <summary>Clicks a tile: the view is centred on it, so the click lands there; then the build animation's 1.5 seconds pass.</summary>
        private static void ClickTile(int x, int y)
        {
            if (Carpenter() is not { } menu)
                return;
            Game1.viewport.X = x * 64 - 640;
            Game1.viewport.Y = y * 64 - 360;
            InputHelper.CursorTile = new Vector2(x, y);
            InputHelper.CursorPixels = new Vector2(672, 392);
            menu.receiveLeftClick(672, 392);
            World.PassTicks(94);
        }

        private static void Cancel()
        {
            if (Carpenter() is not { } menu)
                return;
            menu.receiveLeftClick(menu.cancelButton.bounds.Center.X, menu.cancelButton.bounds.Center.Y);
            HostOutput.Print("Menu", Game1.activeClickableMenu == null ? "The carpenter menu is closed." : menu.onFarm ? "Still on the farm." : "Back in the carpenter menu.");
        }

        /// <summary>The host has no screen: menus draw on a sprite batch whose drawing is skipped, while text drawn through Utility is printed.</summary>
        private static SpriteBatch Screen()
        {
            if (screen == null)
            {
                var harmony = new Harmony("StardewHost.Screen");
                foreach (MethodInfo method in typeof(SpriteBatch).GetMethods().Where(m => m.DeclaringType == typeof(SpriteBatch) && m.Name is "Draw" or "DrawString"))
                    harmony.Patch(method, prefix: new HarmonyMethod(typeof(Commands).GetMethod(nameof(SkipDrawing), BindingFlags.NonPublic | BindingFlags.Static)));
                // The sprite batch is made without running its constructor, so it has no graphics
                // device. MonoGame's constructor throws when it is given no device.
                screen = (SpriteBatch)RuntimeHelpers.GetUninitializedObject(typeof(SpriteBatch));
            }
            return screen;
        }

        /// <summary>
        /// A Harmony prefix that returns false skips the real method. Draw and DrawString therefore
        /// do nothing for the host's batch, where MonoGame would throw because Begin was never
        /// called on it. Any other batch draws as in MonoGame.
        /// </summary>
        private static bool SkipDrawing(SpriteBatch __instance) => __instance != screen;

        private static void AddFarmhand(string name)
        {
            long id = Game1.getOnlineFarmers().Max(f => f.UniqueMultiplayerID) + 1;
            var cabin = new Cabin("Maps/FarmHouse", $"Cabin{id}");
            Game1.locations.Add(cabin);
            var farmhand = new Farmer(name, id, isMainPlayer: false);
            farmhand.isCustomized.Value = true;
            cabin.AssignFarmhand(farmhand);
            Game1.netWorldState.Value.farmhandData[id] = farmhand;
            farmhand.currentLocation = Game1.getFarm();
            farmhand.setTileLocation(new Vector2(64, 16));
            Game1.otherFarmers[id] = farmhand;
            screens.Add(new ScreenState { Player = farmhand });
            ScreenHost.ScreenCount = screens.Count;
            HostOutput.Print("Player", $"{name} (id {id}) joined on screen {screens.Count - 1}, with {cabin.NameOrUniqueName}.");
            ScreenHost.RunAs(0, () => ModEvents.Raise(new PeerConnectedEventArgs(new MultiplayerHelper.Peer(id, false, true, true, screens.Count - 1))));
            ScreenHost.RunAs(screens.Count - 1, () =>
            {
                ModEvents.Raise(new SaveLoadedEventArgs());
                ModEvents.Raise(new DayStartedEventArgs());
            });
        }

        private static int ScreenOf(string name)
        {
            int id = screens.FindIndex(s => string.Equals(s.Player.Name, name, StringComparison.OrdinalIgnoreCase));
            return id >= 0 ? id : throw new InvalidOperationException($"No player named {name} has a screen.");
        }

        /// <summary>Shows another screen: keeps the shown screen's share of the game's static state and puts that screen's in its place.</summary>
        private static void SwitchScreen(int id)
        {
            // Only the fields below are swapped, so every other Game1 static stays shared between
            // screens. In the game, each split screen runs its own Game1 instance, which keeps its
            // per-screen state apart.
            List<Farmer> everyone = Game1.getOnlineFarmers().ToList();
            ScreenState from = screens[ScreenHost.CurrentScreen], to = screens[id];
            from.Menu = Game1.activeClickableMenu;
            from.CurrentEvent = Game1.CurrentEvent;
            from.EventUp = Game1.eventUp;
            from.AfterDialogues = Game1.afterDialogues;
            from.Viewport = Game1.viewport;
            from.HudMessages = Game1.hudMessages.ToList();
            from.DelayedActions = Game1.delayedActions.ToList();

            ScreenHost.CurrentScreen = id;
            Game1.player = to.Player;
            Game1.otherFarmers.Clear();
            foreach (Farmer farmer in everyone.Where(f => f != to.Player))
                Game1.otherFarmers[farmer.UniqueMultiplayerID] = farmer;
            Game1.activeClickableMenu = to.Menu;
            Game1.CurrentEvent = to.CurrentEvent;
            Game1.eventUp = to.EventUp;
            Game1.afterDialogues = to.AfterDialogues;
            Game1.viewport = to.Viewport;
            Game1.hudMessages.Clear();
            Game1.hudMessages.AddRange(to.HudMessages);
            Game1.delayedActions.Clear();
            Game1.delayedActions.AddRange(to.DelayedActions);
        }

        /// <summary>A local screen's share of the game's static state, kept while another screen is shown.</summary>
        private sealed class ScreenState
        {
            public Farmer Player = null!;
            public IClickableMenu? Menu;
            public Event? CurrentEvent;
            public bool EventUp;
            public Game1.afterFadeFunction? AfterDialogues;
            public xTile.Dimensions.Rectangle Viewport = new(0, 0, 1280, 720);
            public List<HUDMessage> HudMessages = new();
            public List<DelayedAction> DelayedActions = new();
        }

        private static void Chest(string locationName, int x, int y, string[] items)
        {
            GameLocation location = Game1.getLocationFromName(locationName) ?? throw new InvalidOperationException($"No location named {locationName}.");
            var tile = new Vector2(x, y);
            if (location.getObjectAtTile(x, y) is not Chest chest)
                location.objects[tile] = chest = new Chest(true, tile);
            for (int i = 0; i + 1 < items.Length; i += 2)
                chest.Items.AddToStacks(ItemRegistry.Create(items[i], int.Parse(items[i + 1])), 36);
            HostOutput.Print("Chest", $"{location.NameOrUniqueName} {x},{y}: {string.Join(", ", chest.Items.Where(i => i != null))}");
        }

        private static void AddAnimal(string name, int x, int y)
        {
            var animal = new FarmAnimal { Name = name };
            animal.myID.Value = Game1.getFarm().animals.Count + 1;
            animal.currentLocation = Game1.getFarm();
            animal.setTileLocation(new Vector2(x, y));
            Game1.getFarm().animals.Add(animal.myID.Value, animal);
        }

        private static void ShowAnimals()
        {
            foreach (FarmAnimal animal in Game1.getFarm().animals.Values)
                HostOutput.Print("Animal", $"{animal.Name} (id {animal.myID.Value}) at Farm {animal.Tile.X},{animal.Tile.Y}");
        }
    }
}
