/*
 * Registers a portal big craftable, twelve legacy numbered teleporter entries and an optional
 * upgrade entry in game data, and removes two entries from the carpenter shop stock. Clicking a
 * portal opens a question dialogue that lists homesteads. The chosen warp is deferred until that
 * dialogue has closed, and the farmer lands on a walkable tile found by searching outward from the
 * homestead's door. After the local player arrives in a homestead, OnWarped waits 50 ms and
 * re-enables movement if nothing else has taken over. SetHomeTravelManager must be called before
 * the asset edit runs, or the upgrade entry is not added.
 */
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewModdingAPI.Utilities;
using StardewValley;
using StardewValley.Objects;
using StardewValley.GameData.BigCraftables;
using StardewValley.GameData.Shops;
using Microsoft.Xna.Framework;
using StardewValley.Inventories;
using System;
using System.Linq;
using System.Collections.Generic;
using Object = StardewValley.Object;

namespace QuantumFarm
{
    public class TeleporterManager
    {
        private readonly IModHelper helper;
        private readonly IMonitor monitor;
        private readonly HomesteadManager homesteadManager;
        private readonly ModConfig config;
        /// <summary>
        /// Set later through SetHomeTravelManager. Every use is null-conditional, so without it the
        /// upgrade entry is skipped and warps do not clear the remembered entrance.
        /// </summary>
        private HomeTravelManager? homeTravelManager;
        /// <summary>
        /// Per-screen counter bumped on each local warp. A deferred restore captures the value and
        /// aborts if it has changed, so only the latest arrival restores control, and split-screen
        /// players keep separate counters.
        /// </summary>
        private readonly PerScreen<long> arrivalGeneration = new(() => 0L);
        
        public TeleporterManager(IModHelper helper, IMonitor monitor, HomesteadManager homesteadManager, ModConfig config)
        {
            this.helper = helper;
            this.monitor = monitor;
            this.homesteadManager = homesteadManager;
            this.config = config;
        }
        
        internal void SetHomeTravelManager(HomeTravelManager manager) => homeTravelManager = manager;
        /// <summary>
        /// Unqualified id made from the mod ID plus a suffix and used as the Data/BigCraftables
        /// key. The qualified form adds the "(BC)" type prefix, which is what placed big craftables
        /// report as QualifiedItemId and what ItemRegistry.Create expects.
        /// </summary>
        private string PortalItemId => helper.ModRegistry.ModID + "_Homestead_Portal";
        internal string PortalQualifiedItemId => "(BC)" + PortalItemId;
        
        public void LoadAssets()
        {
            // Teleporters are created through their BigCraftable definitions and placed by the player.
            monitor.Log("Loading teleporter assets...", LogLevel.Debug);
        }
        
        /// <summary>
        /// Called for every asset request. The two independent checks each edit only their own
        /// asset.
        /// </summary>
        public void InjectAssets(AssetRequestedEventArgs e)
        {
            if (e.NameWithoutLocale.IsEquivalentTo("Data/BigCraftables")) {
                e.Edit(asset => {
                    var data = asset.AsDictionary<string, BigCraftableData>().Data;
                    data[PortalItemId] = CreatePortalData("Homestead Portal", "A magical portal connected to every player's homestead.");
                    if (homeTravelManager is not null) data[homeTravelManager.UpgradeItemId] = CreateUpgradeData();
                    // Each of the twelve keys gets the same portal data, e.g. i=3 gives
                    // "<ModID>_Homestead_3_Teleporter" named "Homestead 3 Teleporter", which the
                    // name test in IsHomesteadPortal accepts.
                    for (int i = 1; i <= 12; i++) {
                        string key = $"{helper.ModRegistry.ModID}_Homestead_{i}_Teleporter";
                        data[key] = CreatePortalData($"Homestead {i} Teleporter", $"A legacy portal connected to every player's homestead.");
                    }
                });
            }
            
            if (e.NameWithoutLocale.IsEquivalentTo("Data/Shops")) {
                e.Edit(asset => {
                    var data = asset.AsDictionary<string, ShopData>().Data;
                    
                    if (data.TryGetValue("Carpenter", out ShopData? carpenter)) {
                        // Removes by exact id. If neither entry is present, RemoveAll changes
                        // nothing.
                        carpenter.Items.RemoveAll(item => item.Id == "QuantumFarm_HomesteadPortal" || item.Id == "QuantumFarm_DoorwayUpgrade");
                        monitor.Log("The outdoor Homestead entrance is available through Robin's Upgrade House menu, not her shop stock.", LogLevel.Debug);
                    } else {
                        monitor.Log("Could not find Carpenter shop data", LogLevel.Error);
                        monitor.Log("Available shops: " + string.Join(", ", data.Keys), LogLevel.Info);
                    }
                });
            }
        }
        
        /// <summary>
        /// Builds the shared definition with the sprite index from config, placement allowed both
        /// indoors and outdoors, and the tags "teleporter_item" and "homestead_portal".
        /// </summary>
        private BigCraftableData CreatePortalData(string name, string description)
        {
            return new BigCraftableData {
                Name = name,
                DisplayName = name,
                Description = description,
                Texture = @"TileSheets\Craftables",
                SpriteIndex = config.TeleporterSpriteIndex,
                Fragility = 0,
                CanBePlacedOutdoors = true,
                CanBePlacedIndoors = true,
                IsLamp = false,
                ContextTags = new List<string> { "teleporter_item", "homestead_portal" }
            };
        }

        /// <summary>
        /// Unlike the portal, this entry cannot be placed anywhere and carries the "house_upgrade"
        /// tag next to "homestead_portal".
        /// </summary>
        private BigCraftableData CreateUpgradeData() => new() { Name = "Homestead Entrance Upgrade", DisplayName = "Homestead Entrance Upgrade", Description = "Robin cuts a permanent Homestead entrance into the back cliff beside your farmhouse.", Texture = @"TileSheets\Craftables", SpriteIndex = config.TeleporterSpriteIndex, Fragility = 2, CanBePlacedOutdoors = false, CanBePlacedIndoors = false, ContextTags = new List<string> { "house_upgrade", "homestead_portal" } };
        
        /// <summary>
        /// Returns true only after opening the directory for a portal. A null location, an empty
        /// tile or any other object returns false so the caller can fall through.
        /// </summary>
        public bool CheckTeleporterActivation(GameLocation location, Vector2 tile)
        {
            if (location == null || !location.objects.TryGetValue(tile, out var obj))
                return false;
            
            // Check if this is a teleporter
            if (IsHomesteadPortal(obj)) {
                OpenHomesteadDirectory();
                return true;
            }
            
            return false;
        }
        
        /// <summary>
        /// Three tests in order: the object must be a big craftable, then it matches by exact
        /// qualified id or by a name containing "Homestead" plus "Portal" or "Teleporter", and
        /// finally by the mod-data marker that ValidateTeleporterPlacement writes.
        /// </summary>
        private bool IsHomesteadPortal(Object obj)
        {
            if (!obj.bigCraftable.Value)
                return false;

            if (obj.QualifiedItemId == PortalQualifiedItemId ||
                (obj.Name?.Contains("Homestead") == true &&
                 (obj.Name.Contains("Portal") || obj.Name.Contains("Teleporter"))))
                return true;

            return obj.modData.ContainsKey(helper.ModRegistry.ModID + "/Teleporter");
        }

        /// <summary>
        /// beforeWarp runs only when a homestead answer is picked, after the dialogue has closed
        /// and just before WarpToHomestead.
        /// </summary>
        public void OpenHomesteadDirectory(Action? beforeWarp = null)
        {
            // Assignments are refreshed before the menu list is read, so the owner and access
            // labels reflect current players.
            homesteadManager.EnsurePlayerAssignments();
            var homesteads = homesteadManager.GetHomesteadsForMenu(Game1.player);
            if (homesteads.Count == 0) {
                Game1.addHUDMessage(new HUDMessage("No homesteads are available.", HUDMessage.error_type));
                return;
            }

            string ownId = Game1.player.UniqueMultiplayerID.ToString();
            Response[] options = homesteads
                .Select(location => {
                    int index = homesteadManager.GetHomesteadIndex(location);
                    bool own = homesteadManager.GetOwnerId(location) == ownId;
                    // Label pattern: owner name, " (Yours)" when the owner id equals the local
                    // player's id, then " — " and the access level.
                    string label = homesteadManager.GetOwnerName(location) + (own ? " (Yours)" : "") + " — " + homesteadManager.GetAccessLevel(location);
                    // The answer key carries the homestead index, e.g. "Homestead:4", which the
                    // callback parses back into 4.
                    return new Response("Homestead:" + index, label);
                })
                .Concat(new[] { new Response("Cancel", "Cancel") })
                .ToArray();

            Game1.currentLocation.createQuestionDialogue("Choose a homestead", options, (who, answer) => {
                // Cancel and any key whose suffix does not parse as an integer fall through
                // without action.
                if (answer?.StartsWith("Homestead:") == true && int.TryParse(answer["Homestead:".Length..], out int index))
                    // Close this menu first. Warping immediately from the answer callback can
                    // leave player input under an orphaned question dialogue.
                    QueueAfterCurrentDialogue(() => {
                        beforeWarp?.Invoke();
                        WarpToHomestead(index);
                    });
            });
        }

        /// <summary>
        /// Chains onto Game1.afterDialogues instead of replacing it. Any callback already queued
        /// runs first, then the new action.
        /// </summary>
        private static void QueueAfterCurrentDialogue(Action action)
        {
            Game1.afterFadeFunction? previous = Game1.afterDialogues;
            Game1.afterDialogues = () => {
                previous?.Invoke();
                action();
            };
        }
        
        /// <summary>
        /// Tries three sources in priority order and returns -1 when none yields a number: the
        /// saved mod-data index, the display name, then the item id.
        /// </summary>
        private int ExtractHomesteadNumberFromTeleporter(Object teleporter)
        {
            // Check mod data first
            if (teleporter.modData.TryGetValue(helper.ModRegistry.ModID + "/HomesteadIndex", out string? savedIndex))
            {
                if (int.TryParse(savedIndex, out int index))
                    return index;
            }
            
            // Check name
            if (teleporter.Name != null && teleporter.Name.Contains("Homestead") && teleporter.Name.Contains("Teleporter"))
            {
                string name = teleporter.Name;
                // For "Homestead 7 Teleporter", startIdx is 0+9=9 and endIdx is 12, so the
                // substring is " 7 ", which trims to "7".
                int startIdx = name.IndexOf("Homestead") + "Homestead".Length;
                int endIdx = name.IndexOf("Teleporter");
                // Requires "Teleporter" to come after "Homestead"; otherwise the name is skipped.
                if (startIdx > 0 && endIdx > startIdx)
                {
                    string numStr = name.Substring(startIdx, endIdx - startIdx).Trim();
                    if (int.TryParse(numStr, out int index))
                        return index;
                }
            }
            
            // Check item ID
            if (teleporter.ItemId != null && teleporter.ItemId.Contains("Homestead") && teleporter.ItemId.Contains("Teleporter"))
            {
                // For "<ModID>_Homestead_7_Teleporter", the part after "Homestead" is "7".
                var parts = teleporter.ItemId.Split('_');
                for (int i = 0; i < parts.Length; i++)
                {
                    if (parts[i] == "Homestead" && i + 1 < parts.Length && int.TryParse(parts[i + 1], out int index))
                        return index;
                }
            }
            
            return -1;
        }
        
        public void WarpToHomestead(int index)
        {
            // Only indices 1 through 12 map to homestead locations. Others are logged and ignored.
            if (index < 1 || index > 12) {
                monitor.Log($"Invalid homestead index: {index}", LogLevel.Warn);
                return;
            }

            string locationName = $"Homestead{index}";
            var location = Game1.locations.FirstOrDefault(loc => loc.Name == locationName);
            
            // Three outcomes: the location exists and the player may visit, it exists but is
            // private (HUD message only), or it is missing (error log).
            if (location != null && homesteadManager.CanVisit(location, Game1.player)) {
                // The arrival tile is computed first, then the remembered entrance is cleared and
                // menus are closed, all before the warp.
                Point arrival = GetHomesteadArrival(location);
                homeTravelManager?.ClearRememberedEntrance(Game1.player);
                CloseTravelDialogue();
                monitor.Log($"Warping {Game1.player.Name} to {locationName} at safe tile ({arrival.X}, {arrival.Y}).", LogLevel.Debug);
                Game1.warpFarmer(locationName, arrival.X, arrival.Y, false);
            } else if (location != null) {
                Game1.addHUDMessage(new HUDMessage("That homestead is private.", HUDMessage.error_type));
            } else {
                monitor.Log("Could not find location: " + locationName, LogLevel.Error);
            }
        }

        public void WarpToMainFarm()
        {
            // Uses the custom home arrival when the main-farm manager is active, and the vanilla
            // farmhouse entry otherwise.
            Point arrival = MainFarmManager.Instance?.IsActive() == true
                ? MainFarmManager.Instance.GetHomeArrival(Game1.player)
                : Game1.getFarm().GetMainFarmHouseEntry();
            homeTravelManager?.ClearRememberedEntrance(Game1.player);
            CloseTravelDialogue();
            // Custom Main Farm arrivals use the floor tile immediately above the door;
            // vanilla's fallback arrival is the door tile itself.
            Game1.warpFarmer("Farm", arrival.X, MainFarmManager.Instance?.IsActive() == true ? arrival.Y : arrival.Y + 1, false);
        }

        /// <summary>
        /// Clears the active menu, the dialogue flag and frozen controls so the warp does not start
        /// under stale dialogue state.
        /// </summary>
        private static void CloseTravelDialogue()
        {
            Game1.exitActiveMenu();
            Game1.dialogueUp = false;
            Game1.freezeControls = false;
        }

        internal void WarpToLocation(GameLocation location, Point destination)
        {
            homeTravelManager?.ClearRememberedEntrance(Game1.player);
            CloseTravelDialogue();
            // Passes the current facing direction and the isStructure flag, so a location
            // addressed by NameOrUniqueName resolves as a structure when it is one.
            Game1.warpFarmer(location.NameOrUniqueName, destination.X, destination.Y, Game1.player.FacingDirection, location.isStructure.Value);
        }

        public void WarpToOwnedHomestead(Farmer farmer)
        {
            var homestead = homesteadManager.GetOwnedHomestead(farmer);
            if (homestead is null) {
                Game1.addHUDMessage(new HUDMessage("You don't have an assigned homestead.", HUDMessage.error_type));
                return;
            }
            WarpToHomestead(homesteadManager.GetHomesteadIndex(homestead));
        }

        /// <summary>
        /// The preferred tile is one below the home proxy's door, e.g. a building at (50,10) with
        /// door offset (3,4) gives (53,15). Without a building, or with a negative door offset, it
        /// falls back to (64,16).
        /// </summary>
        private Point GetHomesteadArrival(GameLocation homestead)
        {
            var building = homesteadManager.GetHomeProxy(homestead);
            Point preferred = building is not null && building.humanDoor.X >= 0 && building.humanDoor.Y >= 0
                ? new Point(building.tileX.Value + building.humanDoor.X, building.tileY.Value + building.humanDoor.Y + 1)
                : new Point(64, 16);
            return FindSafeArrivalTile(homestead, preferred);
        }

        /// <summary>
        /// Checks square rings of radius 0 to 12 around the preferred tile. Radius 0 is the tile
        /// itself, and ring r has 8r tiles, scanned row by row from the top. If no ring succeeds,
        /// the whole map is scanned from the top-left. If no tile at all is safe, the preferred
        /// tile is returned unchecked.
        /// </summary>
        internal static Point FindSafeArrivalTile(GameLocation location, Point preferred)
        {
            // Search outward from the supplied door/origin for walkable ground.
            for (int radius = 0; radius <= 12; radius++) {
                for (int y = preferred.Y - radius; y <= preferred.Y + radius; y++) {
                    for (int x = preferred.X - radius; x <= preferred.X + radius; x++) {
                        // Interior tiles were already checked at a smaller radius, so only the
                        // ring's border is tested.
                        if (radius > 0 && x != preferred.X - radius && x != preferred.X + radius && y != preferred.Y - radius && y != preferred.Y + radius)
                            continue;
                        var tile = new Vector2(x, y);
                        if (IsSafeArrivalTile(location, tile))
                            return new Point(x, y);
                    }
                }
            }

            // Last resort: any safe tile in the map. This also prevents the wider
            // greenhouse layout from resuming at its old farm-house coordinates.
            for (int y = 0; y < location.Map.Layers[0].LayerHeight; y++)
                for (int x = 0; x < location.Map.Layers[0].LayerWidth; x++)
                    if (IsSafeArrivalTile(location, new Vector2(x, y)))
                        return new Point(x, y);
            return preferred;
        }

        /// <summary>
        /// A tile qualifies only if it is on the map, has no object or terrain feature, lies under
        /// no building footprint, and is passable.
        /// </summary>
        private static bool IsSafeArrivalTile(GameLocation location, Vector2 tile)
        {
            return location.isTileOnMap(tile)
                && !location.objects.ContainsKey(tile)
                && !location.terrainFeatures.ContainsKey(tile)
                && !location.buildings.Any(building => building.occupiesTile(tile))
                && location.isTilePassable(tile);
        }

        /// <summary>
        /// True when the farmer's location resolves to a homestead, the farmer is not the host, and
        /// the homestead's owner id differs from the farmer's id. The host never counts as
        /// visiting.
        /// </summary>
        internal bool IsVisitingAnotherHomestead(Farmer farmer) => homesteadManager.GetAccessHomestead(farmer?.currentLocation, farmer) is { } homestead && !homesteadManager.IsHost(farmer!) && homesteadManager.GetOwnerId(homestead) != farmer?.UniqueMultiplayerID.ToString();

        /// <summary>
        /// Two qualified ids match directly. Otherwise the lowercased name plus display name needs
        /// both a travel word and a magic word, e.g. "warp totem" passes, while "staff" alone
        /// fails.
        /// </summary>
        internal bool IsVisitorEscapeItem(Item? item)
        {
            if (item is null) return false;
            if (item.QualifiedItemId == "(O)688" || item.QualifiedItemId == "(T)ReturnScepter") return true;
            string name = (item.Name + " " + item.DisplayName).ToLowerInvariant();
            bool travel = name.Contains("warp") || name.Contains("travel") || name.Contains("teleport") || name.Contains("return");
            bool magic = name.Contains("totem") || name.Contains("staff") || name.Contains("scepter") || name.Contains("wand");
            return travel && magic;
        }

        /// <summary>
        /// Counts door tiles, portals, and any Action property on the Buildings or Back layer that
        /// mentions Warp, Door or Exit in any letter case.
        /// </summary>
        internal bool IsVisitorTraversalAction(GameLocation? location, Vector2 tile)
        {
            if (location is null) return false;
            if (homesteadManager.IsDoorTile(location, tile)) return true;
            if (location.objects.TryGetValue(tile, out var obj) && IsHomesteadPortal(obj)) return true;
            foreach (string layer in new[] { "Buildings", "Back" }) {
                string action = location.doesTileHaveProperty((int)tile.X, (int)tile.Y, "Action", layer);
                if (!string.IsNullOrWhiteSpace(action) &&
                    (action.Contains("Warp", StringComparison.OrdinalIgnoreCase) || action.Contains("Door", StringComparison.OrdinalIgnoreCase) || action.Contains("Exit", StringComparison.OrdinalIgnoreCase)))
                    return true;
            }
            return false;
        }
        
        /// <summary>
        /// Only portals are touched. Repeated calls rewrite the same marker and display name, so
        /// running this again over the same objects is harmless.
        /// </summary>
        public void ValidateTeleporterPlacement(GameLocation location, IEnumerable<KeyValuePair<Vector2, Object>> added)
        {
            foreach (var pair in added) {
                if (IsHomesteadPortal(pair.Value)) {
                    // Store it as a teleporter in mod data
                    pair.Value.modData[helper.ModRegistry.ModID + "/Teleporter"] = "true";
                    
                    // Update its name to make it clear it's a teleporter
                    pair.Value.displayName = "Homestead Portal (right-click to choose)";
                }
            }
        }
        
        public void RestoreTeleporters()
        {
            // Ensure existing teleporters are marked properly
            foreach (var location in Game1.locations) {
                // Runs the placement pass over every object in each listed location, so portals
                // already in the world get the marker and label.
                ValidateTeleporterPlacement(location, location.objects.Pairs);
            }
        }
        
        public Object CreateTeleporterItem(int destinationIndex = -1)
        {
            // Always creates the single shared portal item by its qualified id.
            return ItemRegistry.Create<Object>(PortalQualifiedItemId);
        }

        public void OnWarped(object? sender, WarpedEventArgs e)
        {
            // Local-player warps are the only world movement this input controller owns.
            if (!e.IsLocalPlayer || e.Player != Game1.player)
                return;

            // A newer warp supersedes any earlier, shorter deferred restoration.
            long generation = ++arrivalGeneration.Value;
            if (!homesteadManager.IsHomestead(e.NewLocation))
                return;

            // Screen, save id and day are captured so the delayed callback aborts if the screen,
            // the loaded game or the day has changed.
            int screen = Context.ScreenId;
            ulong save = Game1.uniqueIDForThisGame; uint day = Game1.stats.DaysPlayed;
            // After 50 ms, control is restored only if the farmer is still in the same location
            // and no event, warp request, menu, dialogue, queued dialogue callback or tool use is
            // active. Otherwise the callback returns without changes.
            DelayedAction.functionAfterDelay(() => {
                // Warp/event setup can still be active at the immediate callback. Retry
                // shortly after the farmer has materialized so normal movement is re-bound.
                if (!Context.IsWorldReady || Context.ScreenId != screen || arrivalGeneration.Value != generation || Game1.player != e.Player || Game1.uniqueIDForThisGame != save || Game1.stats.DaysPlayed != day ||
                    Game1.currentLocation != e.NewLocation || e.Player.currentLocation != e.NewLocation || Game1.locationRequest != null ||
                    Game1.eventUp || Game1.eventOver || Game1.CurrentEvent != null || Game1.farmEvent != null || Game1.warpingForForcedRemoteEvent ||
                    Game1.remoteEventQueue.Count != 0 || Game1.activeClickableMenu != null || Game1.dialogueUp || Game1.afterDialogues != null ||
                    e.Player.UsingTool)
                    return;
                // Warping during events, dialogue, or a quest/prologue presentation can
                // leave the farmer immobile. Re-open normal control at the destination.
                Game1.freezeControls = false;
                Game1.displayFarmer = true;
                e.Player.freezePause = 0;
                e.Player.CanMove = true;
                monitor.Log($"Restored player control after arriving in {e.NewLocation.NameOrUniqueName}: CanMove={e.Player.CanMove}, FreezeControls={Game1.freezeControls}, DialogueUp={Game1.dialogueUp}.", LogLevel.Debug);
                // Visitors also get a reminder of the control that returns them to the main farm.
                if (IsVisitingAnotherHomestead(e.Player))
                    Game1.addHUDMessage(new HUDMessage("Visiting read-only. Use your configured Leave Visited Homestead control to return to the main farm.", HUDMessage.newQuest_type));
            }, 50);
        }
    }
}
