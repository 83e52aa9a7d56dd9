/*
 * Keeps up to twelve extra farm locations named Homestead1 to Homestead12, each with its own cave,
 * and tags them in modData with index, owner, owner name and access level. The host builds,
 * reconfigures and, once per save, rebuilds these locations, assigns players, places a farmhouse
 * proxy, greenhouse and pet bowl on each, and broadcasts an ownership snapshot. Other players ask
 * for that snapshot and read ownership from their cached copy instead of their own modData. Access
 * checks map any location back to its homestead, and cave choices travel from a warp prompt or
 * farm-cave event to a host-side write. InitializeHomesteads must run first, because assignment,
 * infrastructure, access and snapshot code iterate the per-screen homestead list it fills.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewModdingAPI.Utilities;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.Characters;
using StardewValley.Locations;
using StardewValley.TerrainFeatures;

namespace QuantumFarm
{
    /// <summary>
    /// Manages all aspects of the homestead system:
    /// - Homestead creation and management
    /// - Player assignments
    /// - Cave locations
    /// - Map warps
    /// </summary>
    public sealed class HomesteadManager : IHomesteadReplayManager
    {
        /// <summary>
        /// Upper bound for every homestead or cave index parsed from a name or modData, and for the
        /// config clamp; a name such as Homestead13 is not treated as a homestead at all.
        /// </summary>
        private const int MaximumSupportedHomesteads = 12;
        private const string HomesteadMapAssetPrefix = "Maps/QuantumFarm_Homestead";
        private const string HomesteadCaveMapAsset = "Maps/QuantumFarm_VanillaFarmCave";
        /// <summary>
        /// Stored on the master player's modData. Whenever the stored value differs from this one,
        /// MigrateHomesteadsToTinyGarden deletes and recreates every homestead and cave, so
        /// changing this string makes the next host load of each save rebuild them.
        /// </summary>
        private const string HomesteadLayoutVersion = "OwnedHomesteadMaps-2";
        /// <summary>
        /// These message type keys are matched in OnModMessageReceived; sender and receiver use the
        /// same constants, so renaming one breaks that exchange between host and other players.
        /// </summary>
        private const string OwnershipRequestType = "HomesteadOwnershipRequest";
        private const string OwnershipSnapshotType = "HomesteadOwnershipSnapshot";
        private const string AccessRequestType = "HomesteadAccessRequest";
        private const string CaveChoiceRequestType = "HomesteadCaveChoiceRequest";

        private readonly IModHelper _helper;
        private readonly IMonitor _monitor;
        private readonly ModConfig _config;

        /// <summary>
        /// Per-screen list of homestead locations, refilled by InitializeHomesteads and by
        /// migration. Assignment, infrastructure, containment and snapshot code walk this list
        /// rather than Game1.locations, so while it is empty those methods do nothing.
        /// </summary>
        private List<GameLocation> _homesteads => _screens.Value.Homesteads;

        /// <summary>
        /// Case-insensitive set of location names whose base patio area has been cached on this
        /// screen, so CacheOffBasePatioArea runs at most once per location while
        /// ReapplyBasePatioArea runs on every configure.
        /// </summary>
        private HashSet<string> spousePatiosCached => _screens.Value.SpousePatiosCached;

        internal void ResetScreen()
        {
            // The pending request is cancelled before the state is replaced because a scheduled
            // ShowCaveChoice holds that request object directly, not the screen state, and would
            // otherwise still see it as live.
            _screens.Value.CaveDialogue.Cancel();
            _screens.Value = new ScreenState();
        }

        /// <summary>
        /// Every modData key is the mod ID plus a slash plus a suffix, so "OwnerId" is stored under
        /// "&lt;mod id&gt;/OwnerId". The same prefix is handed to HomesteadPlayerRoster, so both
        /// sides read and write the same keys.
        /// </summary>
        private string ModDataPrefix => _helper.ModRegistry.ModID + "/";
        private string OwnerIdKey => ModDataPrefix + "OwnerId";
        private string OwnerNameKey => ModDataPrefix + "OwnerName";
        private string AccessLevelKey => ModDataPrefix + "AccessLevel";
        private string HomeProxyOwnerKey => ModDataPrefix + "HomeProxyOwnerId";
        private string CaveChoiceKey => ModDataPrefix + "CaveChoice";
        private string CaveOwnerIdKey => ModDataPrefix + "CaveOwnerId";
        private string CaveHomesteadIndexKey => ModDataPrefix + "CaveHomesteadIndex";
        private string LayoutVersionKey => ModDataPrefix + "HomesteadLayoutVersion";

        /// <summary>
        /// SMAPI's PerScreen creates a separate ScreenState for each split-screen player on first
        /// access, so lists, snapshot caches and pending prompts never leak between local players.
        /// </summary>
        private readonly PerScreen<ScreenState> _screens = new(() => new ScreenState());

        /// <summary>Create manager instance</summary>
        public HomesteadManager(IModHelper helper, IMonitor monitor, ModConfig config)
        {
            _helper = helper;
            _monitor = monitor;
            _config = config;

            // A cave prompt begun on one day is dropped when the next day starts, so it cannot
            // appear after sleeping.
            _helper.Events.GameLoop.DayStarted += (_, _) =>
                    _screens.Value.CaveDialogue.Cancel();
        }

        /// <summary>
        /// Initializes or loads all homesteads
        /// </summary>
        public void InitializeHomesteads()
        {
            try
            {
                if (Game1.locations == null)
                {
                    _monitor.Log("Game1.locations is null, so homesteads can't be initialized yet.", LogLevel.Warn);
                    return;
                }

                // The list is rebuilt from scratch; locations already present in Game1.locations
                // are reused rather than recreated.
                _homesteads.Clear();
                var ownedCount = Math.Clamp(_config.MaxHomesteads, 1, MaximumSupportedHomesteads);
                var highestExistingIndex = Game1.locations
                        .Select(location => TryGetHomesteadIndexFromName(location.Name, out var index) ? index : 0)
                        .DefaultIfEmpty(0)
                        .Max();
                // A lowered config never shrinks an existing save: with MaxHomesteads 4 and
                // Homestead7 already present, targetCount is 7 and Homestead5 and Homestead6 are
                // created if missing. A config of 0 clamps to 1 and 20 clamps to 12.
                var targetCount = Math.Max(ownedCount, highestExistingIndex);

                for (int i = 1; i <= targetCount; i++)
                {
                    var homesteadName = $"Homestead{i}";
                    var existingHomestead = Game1.locations.FirstOrDefault(location => location.Name == homesteadName);

                    if (existingHomestead == null)
                    {
                        existingHomestead = CreateHomestead(homesteadName, i);
                        Game1.locations.Add(existingHomestead);
                        _monitor.Log($"Created {homesteadName}.", LogLevel.Info);
                    }

                    // Runs for reused and new locations alike; for a new one it is a second pass,
                    // which is tolerated because warps are rebuilt from a filtered list and patio
                    // caching is guarded by spousePatiosCached.
                    ConfigureHomesteadLocation(existingHomestead, i);
                    _homesteads.Add(existingHomestead);
                    EnsureHomesteadCave(i);
                }

                // Assignment needs the filled list; infrastructure also re-runs assignment and
                // returns early unless the world is ready, which is why it is only called here in
                // that state.
                EnsurePlayerAssignments();

                if (Context.IsWorldReady)
                    EnsurePlayerInfrastructure();
            }
            catch (Exception ex)
            {
                _monitor.Log($"Error initializing homesteads: {ex}", LogLevel.Error);
            }
        }

        private GameLocation CreateHomestead(string name, int index)
        {
            // The location name and the map asset share the index, e.g. index 3 gives Homestead3
            // on "Maps/QuantumFarm_Homestead3". Buildings and objects the new Farm starts with are
            // cleared so later steps add only their own proxy, greenhouse and bowl.
            var homestead = new Farm(GetHomesteadMapAsset(index), name);
            homestead.buildings.Clear();
            homestead.objects.Clear();
            ConfigureHomesteadLocation(homestead, index);
            return homestead;
        }

        private void ConfigureHomesteadLocation(GameLocation homestead, int index)
        {
            homestead.IsFarm = true;
            homestead.isAlwaysActive.Value = true;
            // These two markers are what IsHomestead and GetHomesteadIndex read first; the name
            // pattern is only their fallback.
            homestead.modData[$"{ModDataPrefix}HomesteadIndex"] = index.ToString();
            homestead.modData[$"{ModDataPrefix}IsHomestead"] = "true";

            // Map properties are only written when a map with properties is loaded; otherwise
            // building placement later falls back to defaults in GetPreferredBuildingTile.
            if (homestead.Map?.Properties != null)
            {
                // GetPreferredBuildingTile reads FarmHouseEntry and GreenhouseLocation back when
                // placing the farmhouse proxy and greenhouse, so these strings must stay two
                // integers separated by a space or comma.
                homestead.Map.Properties["FarmHouseEntry"] = "64 15";
                homestead.Map.Properties["GreenhouseLocation"] = "25 10";
                homestead.Map.Properties["FarmCaveEntry"] = $"{HomesteadCavePorch.X} {HomesteadCavePorch.Y}";
                homestead.Map.Properties.Remove("SpouseAreaLocation");
                homestead.Map.Properties["GrandpaShrineLocation"] =
                    $"{HomesteadGrandpaShrine.X} {HomesteadGrandpaShrine.Y}";
                if (_config.AllowBuildingPlacement)
                {
                    homestead.Map.Properties["CanBuildHere"] = "T";
                    // The build rectangle covers the whole first layer; a layer 80 by 65 tiles
                    // would give "0 0 80 65".
                    homestead.Map.Properties["ValidBuildRect"] =
                        $"0 0 {homestead.Map.Layers[0].LayerWidth} {homestead.Map.Layers[0].LayerHeight}";
                    homestead.Map.Properties["LooserBuildRestrictions"] = "T";
                }
            }

            if (homestead is Farm farm)
            {
                // The spouse corner is set only around the patio cache and reapply calls and
                // cleared right after them, while spousePatioSpot stays at (56, 20); the cache
                // call must come before the reapply call on first configure.
                farm.mapSpouseAreaCorner = new Vector2(
                        HomesteadSpouseArea.X,
                        HomesteadSpouseArea.Y);
                farm.mapGrandpaShrinePosition = HomesteadGrandpaShrine;
                if (spousePatiosCached.Add(homestead.NameOrUniqueName))
                    farm.CacheOffBasePatioArea();
                farm.ReapplyBasePatioArea();
                farm.mapSpouseAreaCorner = null;
                farm.spousePatioSpot = HomesteadSpouseActivitySpot;
            }

            // The display name is set last because it depends on owner modData, which assignment
            // or migration may have written earlier.
            ConfigureHomesteadWarps(homestead, index);
            RemoveCaveYardBushes(homestead);
            UpdateDisplayName(homestead, index);
        }

        /// <summary>Remove overgrown bushes from the small cave yard in existing saves.</summary>
        private void RemoveCaveYardBushes(GameLocation homestead)
        {
            // Only the host edits the shared terrain; other players skip this step entirely.
            if (!Context.IsMainPlayer || homestead?.largeTerrainFeatures == null)
            {
                return;
            }

            var bushes = homestead.largeTerrainFeatures
                .OfType<Bush>()
                .Where(bush => bush.Tile.X >= 61 && bush.Tile.X <= 78 && bush.Tile.Y >= 7 && bush.Tile.Y <= 12)
                .ToList();
            foreach (var bush in bushes)
            {
                homestead.largeTerrainFeatures.Remove(bush);
            }

            if (bushes.Count > 0)
            {
                _monitor.Log($"Removed {bushes.Count} cave-yard bush(es) from {homestead.NameOrUniqueName}.", LogLevel.Debug);
            }
        }

        /// <summary>
        /// Replaces existing Homestead1..12 maps with the smaller shared-porch
        /// layout. Existing ownership is preserved by index, while owned buildings, terrain,
        /// animals, and placed objects are removed with the old maps.
        /// Runs once per save.
        /// </summary>
        public void MigrateHomesteadsToTinyGarden()
        {
            if (!Context.IsMainPlayer || Game1.locations is null || Game1.MasterPlayer is null)
                return;
            // The rebuild runs once per save: after a successful run the master player carries the
            // current layout marker and this check returns early.
            if (Game1.MasterPlayer.modData.TryGetValue(LayoutVersionKey, out var version) && version == HomesteadLayoutVersion)
                return;

            // Ownership is read from the old locations before they are removed, keyed by homestead
            // index, so a player who owned Homestead2 owns the new Homestead2.
            var previous = Game1.locations
                .Where(location => TryGetHomesteadIndexFromName(location.Name, out _))
                .ToDictionary(GetHomesteadIndex, location => new HomesteadOwnership
                {
                    Index = GetHomesteadIndex(location),
                    OwnerId = GetOwnerId(location),
                    OwnerName = GetOwnerName(location),
                    AccessLevel = GetAccessLevel(location).ToString()
                });
            // Same count rule as InitializeHomesteads, using the highest index that existed before
            // removal.
            var count = Math.Max(
                    Math.Clamp(_config.MaxHomesteads, 1, MaximumSupportedHomesteads),
                    previous.Keys.DefaultIfEmpty(0).Max());

            // Both homesteads and caves are removed, caves matched by their index marker or by
            // name; the query is materialised first because Game1.locations is modified in the
            // loop.
            foreach (var old in Game1.locations
                .Where(location => TryGetHomesteadIndexFromName(location.Name, out _)
                        || TryGetHomesteadCaveIndex(location, out _))
                .ToList())
                Game1.locations.Remove(old);
            // The location lookup cache is flushed after removal and again after the additions, so
            // name lookups are rebuilt against the new location objects.
            Game1.flushLocationLookup();
            _homesteads.Clear();

            for (var index = 1; index <= count; index++)
            {
                var replacement = CreateHomestead($"Homestead{index}", index);
                // Ownership is copied only when the old owner ID is non-blank, so unowned
                // homesteads come back without any owner keys and assignment treats them as free.
                if (previous.TryGetValue(index, out var ownership) && !string.IsNullOrWhiteSpace(ownership.OwnerId))
                {
                    replacement.modData[OwnerIdKey] = ownership.OwnerId;
                    replacement.modData[OwnerNameKey] = ownership.OwnerName;
                    replacement.modData[AccessLevelKey] = ownership.AccessLevel;
                }
                Game1.locations.Add(replacement);
                _homesteads.Add(replacement);
                EnsureHomesteadCave(index);
            }

            Game1.flushLocationLookup();
            // The marker is written only after every replacement exists; if an exception escapes
            // the loop, the marker stays old and the rebuild runs again on the next host load.
            Game1.MasterPlayer.modData[LayoutVersionKey] = HomesteadLayoutVersion;
            _monitor.Log($"Recreated {count} homestead(s) with the Tiny Garden layout. " +
                    "Existing homestead terrain, buildings, animals, and placed items were removed as authorized.", LogLevel.Info);
        }

        /// <summary>Mark maps created by this build's initialization as current.</summary>
        public void MarkHomesteadLayoutCurrent()
        {
            // Stamps the marker without rebuilding anything, so homesteads just created fresh are
            // not torn down by a later migration check.
            if (Context.IsMainPlayer && Game1.MasterPlayer is not null)
                Game1.MasterPlayer.modData[LayoutVersionKey] = HomesteadLayoutVersion;
        }

        private void ConfigureHomesteadWarps(GameLocation homestead, int index)
        {
            if (homestead?.warps == null)
            {
                return;
            }

            // Drop farm, backwoods and cave warps so reload and migration cannot
            // duplicate the generated entries.
            var retainedWarps = new List<Warp>();
            // Warps to other destinations are kept unchanged; only Farm, Backwoods and FarmCave
            // targets (any case) and targets starting with "HomesteadCave" (exact case) are
            // dropped before the three generated warps are added again.
            foreach (var oldWarp in homestead.warps)
            {
                if (!string.Equals(oldWarp.TargetName, "Farm", StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(oldWarp.TargetName, "Backwoods", StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(oldWarp.TargetName, "FarmCave", StringComparison.OrdinalIgnoreCase)
                        && oldWarp.TargetName?.StartsWith("HomesteadCave", StringComparison.Ordinal) != true)
                {
                    retainedWarps.Add(oldWarp);
                }
            }

            // The warp list is cleared and refilled rather than edited in place, since removing
            // from it while iterating would throw.
            homestead.warps.Clear();
            foreach (var retainedWarp in retainedWarps)
                homestead.warps.Add(retainedWarp);

            // Two adjacent tiles, (50, 3) and (51, 3), both lead to Backwoods tile (14, 38).
            homestead.warps.Add(new Warp(
                    HomesteadBackwoodsEntrance.X,
                    HomesteadBackwoodsEntrance.Y,
                    "Backwoods",
                    14,
                    38,
                    false));
            homestead.warps.Add(new Warp(
                    HomesteadBackwoodsEntrance.X + 1,
                    HomesteadBackwoodsEntrance.Y,
                    "Backwoods",
                    14,
                    38,
                    false));
            // The cave entrance at (67, 6) leads to tile (8, 11) in this homestead's own cave,
            // e.g. HomesteadCave3 for index 3. The cave's return warp lands on the porch at (67,
            // 7), directly below this entrance.
            homestead.warps.Add(new Warp(
                    HomesteadCaveEntrance.X,
                    HomesteadCaveEntrance.Y,
                    GetCaveName(index),
                    8,
                    11,
                    false));
        }

        /// <summary>
        /// Create or re-home a small cave dedicated to this homestead, with a
        /// warp back to the homestead's cave porch.
        /// </summary>
        private GameLocation EnsureHomesteadCave(int index)
        {
            // Caves are found by name; an existing cave whose map path points elsewhere is
            // switched to the cave asset and its map reloaded.
            var caveName = GetCaveName(index);
            var cave = Game1.locations.FirstOrDefault(location => location.Name == caveName);
            if (cave == null)
            {
                cave = new GameLocation(HomesteadCaveMapAsset, caveName);
                Game1.locations.Add(cave);
            }
            else if (!string.Equals(cave.mapPath.Value, HomesteadCaveMapAsset, StringComparison.OrdinalIgnoreCase))
            {
                cave.mapPath.Value = HomesteadCaveMapAsset;
                cave.reloadMap();
            }

            // The index marker, always-active flag and warps are rewritten on every call, so a
            // cave always ends with exactly one warp, from (8, 12) back to its homestead's porch.
            cave.modData[CaveHomesteadIndexKey] = index.ToString();
            cave.isAlwaysActive.Value = true;
            cave.warps.Clear();
            cave.warps.Add(new Warp(
                    8,
                    12,
                    $"Homestead{index}",
                    HomesteadCavePorch.X,
                    HomesteadCavePorch.Y,
                    false));
            return cave;
        }

        private static string GetCaveName(int index) => $"HomesteadCave{index}";

        /// <summary>
        /// The index marker wins whenever it parses: its range check alone decides, and the name is
        /// not consulted. If the marker is missing or unparsable, the name is used, so
        /// "HomesteadCave12" gives 12 while "HomesteadCave13" and "HomesteadCaveX" give false.
        /// </summary>
        private bool TryGetHomesteadCaveIndex(GameLocation location, out int index)
        {
            index = -1;
            if (location?.modData.TryGetValue(CaveHomesteadIndexKey, out var storedIndex) == true
                && int.TryParse(storedIndex, out index))
                return index is >= 1 and <= MaximumSupportedHomesteads;

            return location?.Name?.StartsWith("HomesteadCave", StringComparison.Ordinal) == true
                    && int.TryParse(location.Name["HomesteadCave".Length..], out index)
                    && index is >= 1 and <= MaximumSupportedHomesteads;
        }

        /// <summary>
        /// Reassert the homestead markers during save handling.
        /// </summary>
        public void PrepareForSave()
        {
            // Only the host writes these markers, and only on the homesteads in this screen's
            // list.
            if (!Context.IsMainPlayer)
                return;

            foreach (var homestead in _homesteads)
            {
                homestead.modData[$"{ModDataPrefix}SaveVersion"] = "2.0.0";
                homestead.modData[$"{ModDataPrefix}IsHomestead"] = "true";
            }
        }

        private void UpdateDisplayName(GameLocation homestead, int index)
        {
            var ownerId = GetOwnerId(homestead);
            // An owned homestead is shown as the owner's name plus "'s Homestead"; an unowned one
            // as "Homestead 3" for index 3. On non-host players owner ID and name come from the
            // cached snapshot.
            var displayName = !string.IsNullOrWhiteSpace(ownerId)
                ? GetOwnerName(homestead) + "'s Homestead"
                : $"Homestead {index}";

            try
            {
                // A public writable DisplayName property is used when one exists; otherwise the
                // private displayName field is set. Any reflection failure is logged once and the
                // name is left as it was.
                var property = typeof(GameLocation).GetProperty("DisplayName");
                if (property != null && property.CanWrite)
                {
                    property.SetValue(homestead, displayName);
                }
                else
                {
                    var field = typeof(GameLocation).GetField("displayName", BindingFlags.NonPublic | BindingFlags.Instance);
                    field?.SetValue(homestead, displayName);
                }
            }
            catch (Exception ex)
            {
                _monitor.LogOnce($"Couldn't update a homestead display name: {ex.Message}", LogLevel.Warn);
            }
        }

        /// <summary>Get a specific homestead by index</summary>
        public GameLocation GetHomestead(int index)
        {
            // Looks the location up in Game1.locations by name rather than in the per-screen list,
            // so it works before InitializeHomesteads has filled the list on this screen.
            if (index < 1 || index > MaximumSupportedHomesteads)
                return null;

            return Game1.locations.FirstOrDefault(location => location.Name == $"Homestead{index}");
        }

        /// <summary>Get all homesteads</summary>
        public List<GameLocation> GetAllHomesteads()
        {
            // Returns a copy, so callers can't change the per-screen list.
            return _homesteads.ToList();
        }

        /// <summary>Get the homestead assigned to a specific player</summary>
        public GameLocation GetOwnedHomestead(Farmer farmer)
        {
            // Owner IDs are compared as decimal strings; the first listed homestead with a
            // matching owner is returned.
            var ownerId = farmer?.UniqueMultiplayerID.ToString();
            if (ownerId == null)
                return null;

            return _homesteads.FirstOrDefault(location => GetOwnerId(location) == ownerId);
        }

        /// <summary>
        /// Gets the mailbox tile at the bottom-right corner of the farmhouse on
        /// the homestead the player is currently in.
        /// </summary>
        public bool TryGetHomesteadMailbox(Farmer farmer, out Point mailbox)
        {
            mailbox = Point.Zero;
            // Uses the farmer's current location, or the game's current location when the farmer
            // or their location is null.
            var location = farmer?.currentLocation ?? Game1.currentLocation;
            var home = IsHomestead(location) ? GetHomeProxy(location) : null;
            if (home is null)
                return false;

            // The bottom-right tile of the farmhouse proxy footprint: a proxy at tile (60, 12)
            // that is 9 wide and 6 high gives (68, 17).
            mailbox = new Point(home.tileX.Value + home.tilesWide.Value - 1,
                    home.tileY.Value + home.tilesHigh.Value - 1);
            return true;
        }

        /// <summary>
        /// Assign newly-arrived players to the first unoccupied homestead slot.
        /// Existing effective ownership is preserved when a player reconnects.
        /// Host only.
        /// </summary>
        public void EnsurePlayerAssignments()
        {
            if (!Context.IsMainPlayer || _homesteads.Count == 0)
            {
                return;
            }

            // The roster writes the assignments itself and returns the farmers it could not place;
            // each one is only logged here, so such a player simply has no homestead.
            foreach (var farmer in HomesteadPlayerRoster.AssignHomes(
                    _homesteads,
                    ModDataPrefix,
                    ParseDefaultAccess().ToString(),
                    GetHomesteadIndex))
            {
                _monitor.Log($"No unassigned homestead is available for {farmer.Name}.", LogLevel.Warn);
            }

            // After assignment, display names are refreshed, cave ownership is synced and a
            // snapshot is broadcast to all other players, in that order.
            foreach (var homestead in _homesteads)
                UpdateDisplayName(homestead, GetHomesteadIndex(homestead));
            SynchronizeCaveOwnership();
            SendOwnershipSnapshot();
        }

        internal void ReconcilePlayerRoster(Action ensureMainFarmLayout)
        {
            if (_homesteads.Count == 0)
                return;

            // The per-screen roster decides whether the callback runs; when it does, homestead
            // infrastructure is ensured before the caller's main farm layout step.
            _screens.Value.PlayerRoster.Reconcile(() =>
            {
                EnsurePlayerInfrastructure();
                ensureMainFarmLayout();
            });
        }

        private void SynchronizeCaveOwnership()
        {
            foreach (var homestead in _homesteads)
            {
                var cave = Game1.getLocationFromName(GetCaveName(GetHomesteadIndex(homestead)));
                if (cave is null)
                    continue;
                // A missing owner and a missing cave owner both read as "", so unowned homesteads
                // and fresh caves compare equal.
                var ownerId = GetOwnerId(homestead) ?? "";
                var caveOwnerId = cave.modData.TryGetValue(CaveOwnerIdKey, out var current) ? current : "";
                if (caveOwnerId == ownerId)
                    continue;
                // When the owner changes, including losing an owner, the cave's choice marker and
                // every object in it are removed, so the new owner gets an undecided empty cave
                // and is prompted again. Matching owners leave the cave untouched, so repeated
                // calls change nothing.
                cave.modData[CaveOwnerIdKey] = ownerId;
                cave.modData.Remove(CaveChoiceKey);
                cave.objects.Clear();
            }
        }

        public void EnsurePlayerInfrastructure()
        {
            if (!Context.IsMainPlayer || !Context.IsWorldReady)
                return;
            // Assignment runs first so FindOwner below sees current owners.
            EnsurePlayerAssignments();
            // Every homestead gets the same unlock flag: true when the main farm greenhouse is
            // unlocked or the master player has or will receive either pantry mail. Grandpa's
            // score is copied from the main farm, or 0 without one.
            var greenhousePantry = Game1.getFarm()?.greenhouseUnlocked.Value == true
                    || Game1.MasterPlayer.hasOrWillReceiveMail("ccPantry")
                    || Game1.MasterPlayer.hasOrWillReceiveMail("jojaPantry");
            foreach (var homestead in _homesteads.OfType<Farm>())
            {
                // Only owned homesteads get a farmhouse proxy, while each homestead farm gets a
                // greenhouse and pet bowl.
                if (FindOwner(homestead) is { } owner)
                    EnsureHomeProxy(homestead, owner);
                EnsureGreenhouse(homestead);
                EnsurePetBowl(homestead);
                homestead.greenhouseUnlocked.Value = greenhousePantry;
                homestead.grandpaScore.Value = Game1.getFarm()?.grandpaScore.Value ?? 0;
            }
            // Pets are placed after the bowls exist, since a pet is only assigned to a homestead
            // that already has a PetBowl building.
            EnsurePetsLiveOnHomesteads();

            // The shared main farm keeps no greenhouse or pet bowl; each
            // homestead has its own.
            if (Game1.getFarm() is not { } mainFarm
                    || !string.Equals(mainFarm.mapPath.Value, "Maps/Farm_HomesteadMain", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Matches are copied first because buildings are removed inside the loop.
            var removedGreenhouses = mainFarm.buildings
                .Where(IsGreenhouse)
                .ToList();
            foreach (var removedGreenhouse in removedGreenhouses)
                mainFarm.buildings.Remove(removedGreenhouse);
            if (removedGreenhouses.Count > 0)
            {
                _monitor.Log($"Removed {removedGreenhouses.Count} greenhouse exterior(s) from the main farm; homestead greenhouses remain.", LogLevel.Info);
            }

            foreach (var staleSharedBowl in mainFarm.buildings
                .Where(building => building is PetBowl
                        || string.Equals(building.buildingType.Value, "Pet Bowl", StringComparison.OrdinalIgnoreCase))
                .ToList())
            {
                mainFarm.buildings.Remove(staleSharedBowl);
            }
        }

        private void EnsureHomeProxy(Farm farm, Farmer owner)
        {
            // Reuses the building tagged with the proxy key, then any farmhouse, and only then
            // creates a Farmhouse, placed from FarmHouseEntry with grass cleared in its footprint
            // first.
            var home = farm.buildings.FirstOrDefault(building =>
                    building.modData.ContainsKey(HomeProxyOwnerKey)) ?? farm.buildings.FirstOrDefault(IsFarmhouse);
            if (home is null)
            {
                home = Building.CreateInstanceFromId("Farmhouse", Vector2.Zero);
                var preferredTile = GetPreferredBuildingTile(farm, home, "FarmHouseEntry");
                if (!TryPlaceNewBuilding(farm, home, preferredTile, clearGrassAtPreferred: true))
                {
                    _monitor.Log($"Couldn't place a farmhouse proxy on {farm.Name}.", LogLevel.Error);
                    return;
                }
            }

            // Owner tag and owner field are rewritten on every call, so an existing proxy follows
            // a change of owner.
            home.modData[HomeProxyOwnerKey] = owner.UniqueMultiplayerID.ToString();
            home.owner.Value = owner.UniqueMultiplayerID;
            MainFarmHomeSlots.BindHomeProxy(home, owner);
        }

        private void EnsureGreenhouse(Farm farm)
        {
            // Each homestead gets one greenhouse, placed near GreenhouseLocation; unlike the
            // farmhouse, no grass is cleared first, so grass blocks its preferred tile.
            if (farm.buildings.Any(IsGreenhouse))
                return;

            var greenhouse = Building.CreateInstanceFromId("Greenhouse", Vector2.Zero);
            var preferredTile = GetPreferredBuildingTile(farm, greenhouse, "GreenhouseLocation");
            if (!TryPlaceNewBuilding(farm, greenhouse, preferredTile))
                _monitor.Log($"Couldn't place a greenhouse on {farm.Name}.", LogLevel.Error);
        }

        private void EnsurePetBowl(Farm farm)
        {
            // A bowl is recognised by its type or by its building type string, so either kind
            // counts as present.
            if (farm.buildings.Any(building =>
                    building is PetBowl
                    || string.Equals(building.buildingType.Value, "Pet Bowl", StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            // The pet bowl is tried at (60, 20) first and, if blocked, at the first free buildable
            // tile in row order.
            var petBowl = Building.CreateInstanceFromId("Pet Bowl", new Vector2(HomesteadPetBowl.X, HomesteadPetBowl.Y));
            if (!TryPlaceNewBuilding(farm, petBowl, new Vector2(HomesteadPetBowl.X, HomesteadPetBowl.Y)))
                _monitor.Log($"Couldn't place a pet bowl on {farm.Name}.", LogLevel.Error);
        }

        private void EnsurePetsLiveOnHomesteads()
        {
            // Pets are collected from every location and deduplicated by pet ID, keeping the first
            // copy found in location order.
            var pets = Game1.locations
                    .SelectMany(location => location.characters.OfType<Pet>())
                    .GroupBy(pet => pet.petId.Value)
                    .Select(group => group.First())
                    .ToList();
            var occupied = new HashSet<int>();
            foreach (var pet in pets)
            {
                var home = Game1.getLocationFromName(pet.homeLocationName.Value);
                var index = GetHomesteadIndex(home);
                // A pet keeps its home homestead's index when that index is valid and not taken;
                // otherwise it gets the lowest free index from 1 to the list count. If all are
                // taken, FirstOrDefault returns 0 and the pet is skipped. Two pets homed on
                // Homestead2 leave the first there and move the second to Homestead1 if that is
                // free.
                if (index is < 1 or > MaximumSupportedHomesteads || occupied.Contains(index))
                    index = Enumerable.Range(1, _homesteads.Count).FirstOrDefault(candidate => !occupied.Contains(candidate));
                if (index <= 0 || GetHomestead(index) is not Farm destination)
                    continue;

                // The index is claimed even when that homestead has no PetBowl, so no other pet is
                // placed there in this pass.
                occupied.Add(index);
                if (destination.buildings.OfType<PetBowl>().FirstOrDefault() is { } bowl)
                {
                    bowl.AssignPet(pet);
                    // The pet is only warped when it is elsewhere, landing on the bowl's pet spot.
                    if (pet.currentLocation != destination)
                        Game1.warpCharacter(pet, destination.NameOrUniqueName, bowl.GetPetSpot());
                }
            }
        }

        private static bool IsFarmhouse(Building building) =>
                string.Equals(building.buildingType.Value, "Farmhouse", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A building counts as a greenhouse by type or when its building type contains
        /// "Greenhouse" in any case.
        /// </summary>
        private static bool IsGreenhouse(Building building) =>
                building is GreenhouseBuilding
                || building.buildingType.Value?.Contains("Greenhouse", StringComparison.OrdinalIgnoreCase) == true;

        /// <summary>Read a building entrance tile and express it for a temporary footprint.</summary>
        private static Vector2 GetPreferredBuildingTile(Farm farm, Building building, string propertyName)
        {
            if (farm.Map?.Properties.TryGetValue(propertyName, out var value) == true)
            {
                // The property may separate coordinates with spaces or commas; anything that does
                // not yield two integers falls back to tile (8, 8).
                var parts = value.ToString().Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 2 && int.TryParse(parts[0], out var x) && int.TryParse(parts[1], out var y))
                {
                    // FarmHouseEntry is the human door; offset it to the
                    // building's top-left tile.
                    if (propertyName == "FarmHouseEntry" && building.humanDoor.X >= 0)
                        return new Vector2(x - building.humanDoor.X, y - building.humanDoor.Y);
                    return new Vector2(x, y);
                }
            }

            return new Vector2(8, 8);
        }

        private static bool TryPlaceNewBuilding(
                Farm farm,
                Building building,
                Vector2 preferred,
                bool clearGrassAtPreferred = false)
        {
            if (clearGrassAtPreferred)
                TryClearGrassFromReservedFootprint(farm, building, preferred);

            // Candidates are the preferred tile, then every tile of the first layer row by row;
            // Distinct drops the second copy of the preferred tile. In the worst case every tile
            // of the map is tested.
            var candidates = new[] { preferred }
                    .Concat(Enumerable.Range(0, farm.Map.Layers[0].LayerHeight)
                            .SelectMany(y => Enumerable.Range(0, farm.Map.Layers[0].LayerWidth)
                                    .Select(x => new Vector2(x, y))))
                    .Distinct();

            foreach (var candidate in candidates)
            {
                // Only the preferred tile may be non-buildable; every fallback tile must pass
                // isBuildable.
                if (!CanFitBuilding(farm, building, candidate, candidate != preferred))
                    continue;

                building.tileX.Value = (int)candidate.X;
                building.tileY.Value = (int)candidate.Y;
                // Construction and upgrade timers are zeroed so the building is finished at once;
                // the parent name is set before adding, then indoors are reparented and the
                // building loaded.
                building.daysOfConstructionLeft.Value = 0;
                building.daysUntilUpgrade.Value = 0;
                building.parentLocationName.Value = farm.NameOrUniqueName;
                farm.buildings.Add(building);
                building.UpdateIndoorParent();
                building.load();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Remove only permanent grass from a proposed, still-unoccupied infrastructure footprint.
        /// It never permits player-placed objects, trees, paths, or larger features in the footprint.
        /// </summary>
        private static bool TryClearGrassFromReservedFootprint(Farm farm, Building building, Vector2 position)
        {
            // Uses the same bounds, building-overlap and tile set as CanFitBuilding. The policy
            // receives whether any building overlaps, whether any tile holds an object and which
            // terrain features are grass; only Grass features are removed, and only when the
            // policy allows it.
            var width = building.tilesWide.Value;
            var height = building.tilesHigh.Value;
            if (position.X < 0f || position.Y < 0f
                    || position.X + width > farm.Map.Layers[0].LayerWidth
                    || position.Y + height > farm.Map.Layers[0].LayerHeight)
            {
                return false;
            }

            var footprint = new Rectangle((int)position.X, (int)position.Y, width, height);
            // Building overlap is tested in pixels, so tile coordinates are scaled by
            // Game1.tileSize.
            var pixelFootprint = new Rectangle(footprint.X * Game1.tileSize, footprint.Y * Game1.tileSize,
                    footprint.Width * Game1.tileSize, footprint.Height * Game1.tileSize);
            var tiles = Enumerable.Range(footprint.Top, footprint.Height)
                    .SelectMany(y => Enumerable.Range(footprint.Left, footprint.Width)
                            .Select(x => new Vector2(x, y)))
                    .ToList();
            var features = tiles.Where(farm.terrainFeatures.ContainsKey)
                    .Select(tile => farm.terrainFeatures[tile])
                    .ToList();
            if (!ReservedInfrastructurePlacementPolicy.CanClearGrass(
                    farm.buildings.Any(other => other.intersects(pixelFootprint)),
                    tiles.Any(farm.objects.ContainsKey),
                    features.Select(feature => feature is Grass)))
            {
                return false;
            }

            foreach (var tile in tiles
                    .Where(tile => farm.terrainFeatures.TryGetValue(tile, out var feature) && feature is Grass)
                    .ToList())
            {
                farm.terrainFeatures.Remove(tile);
            }
            return true;
        }

        private static bool CanFitBuilding(Farm farm, Building building, Vector2 position, bool requireBuildable)
        {
            var width = building.tilesWide.Value;
            var height = building.tilesHigh.Value;
            // The footprint must lie inside the first layer: on a layer 80 wide, a building 9 wide
            // fits at x 71 (71 + 9 = 80) but not at x 72.
            if (position.X < 0f || position.Y < 0f
                    || position.X + width > farm.Map.Layers[0].LayerWidth
                    || position.Y + height > farm.Map.Layers[0].LayerHeight)
            {
                return false;
            }

            var footprint = new Rectangle((int)position.X, (int)position.Y, width, height);
            var pixelFootprint = new Rectangle(footprint.X * Game1.tileSize, footprint.Y * Game1.tileSize,
                    footprint.Width * Game1.tileSize, footprint.Height * Game1.tileSize);
            if (farm.buildings.Any(other => other.intersects(pixelFootprint)))
                return false;

            // Every footprint tile must be free of objects and terrain features, including grass,
            // which is why the farmhouse clears grass beforehand.
            for (var y = footprint.Top; y < footprint.Bottom; y++)
            {
                for (var x = footprint.Left; x < footprint.Right; x++)
                {
                    var tile = new Vector2(x, y);
                    if ((requireBuildable && !farm.isBuildable(tile))
                            || farm.objects.ContainsKey(tile)
                            || farm.terrainFeatures.ContainsKey(tile))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>Read the player who owns a homestead farmhouse proxy or a main-farm plot farmhouse.</summary>
        public bool TryGetHomeProxyOwner(Building building, out Farmer owner)
        {
            owner = null;
            var parent = building?.GetParentLocation();
            // Only farmhouses have owners here; any other building or one without a parent
            // location gives false.
            if (parent is null || !IsFarmhouse(building))
                return false;
            if (!IsHomestead(parent))
            {
                // Outside homesteads, the owner is the farmer assigned to the plot stored in the
                // MainFarmPlot key; the assignment inside the expression sets the out value.
                return building.modData.TryGetValue($"{ModDataPrefix}MainFarmPlot", out var plotValue)
                        && int.TryParse(plotValue, out var plot)
                        && (owner = MainFarmPlotAssignment.FindOwner(Game1.getAllFarmers(), plot)) is not null;
            }

            // On a homestead, the proxy's own owner tag wins; without it the homestead's owner ID
            // is used, and a missing or non-numeric value gives false.
            if (!long.TryParse(building.modData.TryGetValue(HomeProxyOwnerKey, out var ownerValue)
                    ? ownerValue : GetOwnerId(parent), out var ownerId))
            {
                return false;
            }

            owner = Game1.getAllFarmers().FirstOrDefault(farmer => farmer.UniqueMultiplayerID == ownerId);
            return owner is not null;
        }

        /// <summary>Find this homestead's generated farmhouse proxy.</summary>
        public Building GetHomeProxy(GameLocation homestead) =>
                (homestead as Farm) is { } farm ? MainFarmManager.FindPlayerFarmhouse(farm) : null;

        internal Farmer FindOwner(GameLocation homestead)
        {
            // Null when the homestead has no numeric owner ID or that farmer is not in
            // getAllFarmers.
            if (!long.TryParse(GetOwnerId(homestead), out var ownerId))
                return null;
            return Game1.getAllFarmers().FirstOrDefault(farmer => farmer.UniqueMultiplayerID == ownerId);
        }

        /// <summary>Get access level for a homestead</summary>
        public HomesteadAccessLevel GetAccessLevel(GameLocation homestead)
        {
            if (TryGetClientOwnership(homestead, out var shared))
            {
                // Values that parse but name no enum member, such as "7", fall back to the
                // configured default.
                return Enum.TryParse<HomesteadAccessLevel>(shared.AccessLevel, true, out var level)
                        && Enum.IsDefined(typeof(HomesteadAccessLevel), level)
                            ? level : ParseDefaultAccess();
            }

            // The host, or a player without a cached entry, reads modData; a missing or unparsable
            // value gives the configured default.
            if (homestead?.modData.TryGetValue(AccessLevelKey, out var levelText) != true
                    || !Enum.TryParse<HomesteadAccessLevel>(levelText, true, out var currentLevel))
            {
                return ParseDefaultAccess();
            }

            return currentLevel;
        }

        private HomesteadAccessLevel ParseDefaultAccess()
        {
            // Case-insensitive; an unrecognised config value means Visitors.
            return Enum.TryParse<HomesteadAccessLevel>(_config.DefaultAccessLevel, true, out var level)
                ? level
                : HomesteadAccessLevel.Visitors;
        }

        /// <summary>Check if a player can visit a homestead</summary>
        public bool CanVisit(GameLocation location, Farmer farmer)
        {
            var homestead = GetAccessHomestead(location, farmer);
            // Locations outside any homestead, and the host, are always allowed.
            if (homestead == null || IsHost(farmer))
            {
                return true;
            }

            // Owners may always visit; others may unless the access level is Private.
            return GetOwnerId(homestead) == farmer?.UniqueMultiplayerID.ToString()
                || GetAccessLevel(homestead) != HomesteadAccessLevel.Private;
        }

        /// <summary>Check if a player can modify a homestead</summary>
        public bool CanModify(GameLocation location, Farmer farmer)
        {
            var homestead = GetAccessHomestead(location, farmer);
            if (homestead == null || IsHost(farmer))
            {
                return true;
            }

            // Modifying needs ownership or Communal access, so Visitors lets others enter but not
            // change anything.
            return GetOwnerId(homestead) == farmer?.UniqueMultiplayerID.ToString()
                || GetAccessLevel(homestead) == HomesteadAccessLevel.Communal;
        }

        /// <summary>Check if a farmer is the host</summary>
        public bool IsHost(Farmer farmer)
        {
            return farmer?.IsMainPlayer == true;
        }

        public GameLocation GetAccessHomestead(GameLocation location, Farmer farmer)
        {
            var containingHomestead = GetContainingHomestead(location);
            if (containingHomestead is not null)
            {
                return containingHomestead;
            }

            // Indoor places reached from a home count only when the farmer carries the EnteredHome
            // and HomeEntryLocation keys and the entry location is a homestead. Any Cellar
            // matches, whichever home it belongs to.
            if (!location.IsOutdoors && farmer?.modData.TryGetValue($"{ModDataPrefix}EnteredHome", out var lastHomeName) == true)
            {
                // Treat the last entered home, its child rooms and cellars as part
                // of the homestead the farmer entered from.
                var connectedFromTrackedHome = location.NameOrUniqueName == lastHomeName
                        || location.parentLocationName.Value == lastHomeName
                        || location is Cellar;
                if (connectedFromTrackedHome
                        && farmer.modData.TryGetValue($"{ModDataPrefix}HomeEntryLocation", out var entryName)
                        && Game1.getLocationFromName(entryName) is GameLocation entryLocation
                        && IsHomestead(entryLocation))
                {
                    return entryLocation;
                }
            }

            return null;
        }

        public GameLocation GetContainingHomestead(GameLocation location)
        {
            if (IsHomestead(location))
            {
                return location;
            }

            // A cave maps to its homestead by index through GetHomestead.
            if (TryGetHomesteadCaveIndex(location, out var caveIndex))
                return GetHomestead(caveIndex);

            // Building interiors and farmhouse cellars belong to the homestead that owns the
            // building; only homesteads in this screen's list are searched.
            foreach (var homestead in _homesteads.OfType<Farm>())
            {
                foreach (var building in homestead.buildings)
                {
                    var indoors = building.GetIndoors();
                    if (indoors == location)
                    {
                        return homestead;
                    }

                    if (indoors is FarmHouse farmhouse && farmhouse.GetCellar() == location)
                    {
                        return homestead;
                    }
                }
            }

            return null;
        }

        /// <summary>Offer the cave choice when an owner first enters their undecided homestead cave.</summary>
        public void OnWarped(object sender, WarpedEventArgs e)
        {
            if (!e.IsLocalPlayer)
                return;

            // Any pending prompt is cancelled on every local warp, so leaving the cave before the
            // delay ends stops the dialog.
            _screens.Value.CaveDialogue.Cancel();
            if (!TryGetHomesteadCaveIndex(e.NewLocation, out var index))
                return;
            var homestead = GetHomestead(index);
            // The prompt is only offered to the cave's owner, while no choice is stored, and after
            // event "65" is in the player's seen events.
            if (homestead is null || GetOwnerId(homestead) != e.Player.UniqueMultiplayerID.ToString()
                    || e.NewLocation.modData.ContainsKey(CaveChoiceKey)
                    || !e.Player.eventsSeen.Contains("65"))
            {
                return;
            }

            var player = e.Player;
            var cave = e.NewLocation;
            var screen = Context.ScreenId;
            var pending = _screens.Value.CaveDialogue;
            // The ticket records player, cave, save ID and day, and the callback runs about 100 ms
            // later; the screen ID is captured so the callback can reject a different split-screen
            // player.
            var ticket = pending.Begin(player, cave, Game1.uniqueIDForThisGame, Game1.stats.DaysPlayed);
            DelayedAction.functionAfterDelay(
                    () => ShowCaveChoice(pending, ticket, screen, player, homestead, cave, index),
                    100);
        }

        /// <summary>
        /// Ask the cave owner how the cave should be used, as long as the warp
        /// that scheduled this prompt is still current.
        /// </summary>
        private void ShowCaveChoice(
                LocalTravelRequest pending,
                long ticket,
                int screen,
                Farmer player,
                GameLocation homestead,
                GameLocation cave,
                int index)
        {
            // Rechecked both before the dialog opens and when it is answered: same screen, ticket
            // still matching the current player, location, save and day, the same owner, and still
            // no choice.
            bool isCurrent() =>
                    Context.IsWorldReady
                    && Context.ScreenId == screen
                    && pending.IsCurrent(
                            ticket,
                            Game1.player,
                            Game1.currentLocation,
                            Game1.uniqueIDForThisGame,
                            Game1.stats.DaysPlayed)
                    && GetOwnerId(homestead) == player.UniqueMultiplayerID.ToString()
                    && !cave.modData.ContainsKey(CaveChoiceKey);

            StardewValley.Menus.IClickableMenu dialogueMenu = null;

            void finishCaveEvent(Farmer who, string answer)
            {
                // An answer counts only from the prompted player while the dialog is current and
                // not replaced by another menu, and only when TryComplete accepts the ticket.
                if (who != player || !isCurrent()
                        || (Game1.activeClickableMenu != null && Game1.activeClickableMenu != dialogueMenu)
                        || !pending.TryComplete(
                            ticket,
                            Game1.player,
                            Game1.currentLocation,
                            Game1.uniqueIDForThisGame,
                            Game1.stats.DaysPlayed))
                {
                    return;
                }

                // "Later" completes the ticket without storing anything, so the next entry to the
                // cave prompts again.
                if (answer is "Bats" or "Mushrooms")
                    RequestCaveChoice(player, index, answer);
            }

            // The dialog is not opened over another menu or during an event; the prompt is then
            // dropped until the next warp into the cave.
            if (!isCurrent() || Game1.activeClickableMenu != null || Game1.eventUp)
            {
                return;
            }

            var question = "How should this homestead cave be used? This choice is permanent.";
            var responses = new Response[]
            {
                    new("Bats", "Fruit bats"),
                    new("Mushrooms", "Mushrooms"),
                    new("Later", "Decide later")
            };
            cave.createQuestionDialogue(question, responses, (who, answer)
                    => finishCaveEvent(who, answer), null);
            // The menu opened by the question call is kept so the answer callback can tell whether
            // another menu has replaced it.
            dialogueMenu = Game1.activeClickableMenu;
        }

        internal bool PrepareOwnedCaveForMultiplayerValidation(long ownerId)
        {
            // Host only, and only for an owner who is online and still owns the homestead.
            if (!Context.IsWorldReady || !Context.IsMainPlayer)
                return false;

            var player = Game1.getOnlineFarmers().FirstOrDefault(farmer => farmer.UniqueMultiplayerID == ownerId);
            var homestead = (player is null) ? null : GetOwnedHomestead(player);
            if (homestead is null || GetOwnerId(homestead) != ownerId.ToString())
                return false;

            var index = GetHomesteadIndex(homestead);
            var cave = Game1.getLocationFromName(GetCaveName(index));
            if (cave is null)
                return false;

            // An undecided cave is set to Bats, and a pending prompt for that cave is cancelled;
            // the result reports whether a choice is now stored.
            if (!cave.modData.ContainsKey(CaveChoiceKey))
                SetCaveChoice(ownerId, index, "Bats");
            if (_screens.Value.CaveDialogue.HasOrigin(cave))
                _screens.Value.CaveDialogue.Cancel();
            return cave.modData.ContainsKey(CaveChoiceKey);
        }

        private void RequestCaveChoice(Farmer farmer, int index, string choice)
        {
            // The host writes directly; other players send the request to the master player only,
            // and the host checks again before writing.
            if (Context.IsMainPlayer)
                SetCaveChoice(farmer.UniqueMultiplayerID, index, choice);
            else
                _helper.Multiplayer.SendMessage(
                    new CaveChoiceRequest { PlayerId = farmer.UniqueMultiplayerID, HomesteadIndex = index, Choice = choice },
                    CaveChoiceRequestType,
                    new[] { _helper.ModRegistry.ModID },
                    new[] { Game1.MasterPlayer.UniqueMultiplayerID });
        }

        /// <summary>
        /// Apply a farm cave event answer (0 for mushrooms, 1 for bats) to the
        /// given farmer's homestead cave.
        /// </summary>
        internal bool TrySetCaveChoiceFromEvent(Farmer farmer, int answer)
        {
            // Event answers map 0 to Mushrooms and 1 to Bats; nothing is written for a cave that
            // already has a choice.
            if (!Context.IsMainPlayer || farmer == null || answer is not (0 or 1)
                    || !MainFarmManager.HasUnlockedPersonalFarmEventDestination(farmer)
                    || GetOwnedHomestead(farmer) is not { } homestead
                    || GetOwnerId(homestead) != farmer.UniqueMultiplayerID.ToString())
            {
                return false;
            }

            var index = GetHomesteadIndex(homestead);
            var cave = Game1.getLocationFromName(GetCaveName(index));
            if (cave == null || cave.modData.ContainsKey(CaveChoiceKey))
                return false;

            var choice = answer == 0 ? "Mushrooms" : "Bats";
            SetCaveChoice(farmer.UniqueMultiplayerID, index, choice);
            // The stored value is read back because SetCaveChoice returns silently when a check
            // fails.
            if (!cave.modData.TryGetValue(CaveChoiceKey, out var savedChoice) || savedChoice != choice)
                return false;

            // The farmer's caveChoice becomes 2 for mushrooms and 1 for bats, and only after the
            // homestead choice is confirmed.
            farmer.caveChoice.Value = answer == 0 ? 2 : 1;
            return true;
        }

        private void SetCaveChoice(long playerId, int index, string choice)
        {
            // A choice is written once and never replaced: any existing choice, an owner mismatch,
            // an unknown value or a missing location makes this return without change.
            if (choice is not ("Bats" or "Mushrooms") || GetHomestead(index) is not { } homestead
                    || Game1.getLocationFromName(GetCaveName(index)) is not { } cave
                    || GetOwnerId(homestead) != playerId.ToString()
                    || cave.modData.ContainsKey(CaveChoiceKey))
            {
                return;
            }

            cave.modData[CaveChoiceKey] = choice;
            if (choice == "Mushrooms")
                SetUpMushroomCave(cave);

            var player = Game1.getAllFarmers().FirstOrDefault(farmer => farmer.UniqueMultiplayerID == playerId);
            // The HUD message only appears when the chooser is this screen's player.
            if (player == Game1.player)
                Game1.addHUDMessage(new HUDMessage("Your homestead cave is now home to " + (choice == "Bats" ? "fruit bats" : "mushrooms") + ".", HUDMessage.newQuest_type));
            _monitor.Log($"Set {homestead.Name}'s cave choice to {choice} for player {playerId}.", LogLevel.Info);
        }

        /// <summary>Grow mushrooms and add bat-cave fruit after ownership is known.</summary>
        public void UpdateHomesteadCavesForNewDay(System.Func<GameLocation, bool> shouldUpdate = null)
        {
            if (!Context.IsMainPlayer)
                return;

            // Only locations recognised as homestead caves are visited; an optional filter can
            // skip some.
            foreach (var cave in Game1.locations.Where(location => TryGetHomesteadCaveIndex(location, out _)))
            {
                if (shouldUpdate != null && !shouldUpdate(cave))
                    continue;
                if (!cave.modData.TryGetValue(CaveChoiceKey, out var choice))
                    continue;
                // Mushroom setup is repeated each day, refilling any of its tiles that became
                // empty.
                if (choice == "Mushrooms")
                    SetUpMushroomCave(cave);
                else if (choice == "Bats")
                    SpawnBatCaveFruit(cave);
            }
        }

        private static void SetUpMushroomCave(GameLocation cave)
        {
            // Six tiles are filled: x 4, 6 and 8 on rows 5 and 7, plus a dehydrator at (10, 5).
            // Tiles that already hold an object are left unchanged.
            foreach (var y in new[] { 5, 7 })
            {
                foreach (var x in new[] { 4, 6, 8 })
                {
                    var tile = new Vector2(x, y);
                    if (cave.objects.ContainsKey(tile))
                        continue;
                    var spore = ItemRegistry.Create<StardewValley.Object>("(BC)128");
                    spore.fragility.Value = StardewValley.Object.fragility_Strong;
                    cave.setObject(tile, spore);
                }
            }
            var dehydratorTile = new Vector2(10, 5);
            if (!cave.objects.ContainsKey(dehydratorTile))
            {
                cave.setObject(dehydratorTile,
                    ItemRegistry.Create<StardewValley.Object>("(BC)Dehydrator"));
            }
        }

        private static void SpawnBatCaveFruit(GameLocation cave)
        {
            // Each pass continues with chance 0.66, so a day makes about 1.9 attempts on average;
            // an attempt on a tile where an item can't be placed uses up a pass without placing
            // anything.
            while (Game1.random.NextDouble() < 0.66)
            {
                // Each of the five branches has chance 1/5; the last gives one ID 10% of the time
                // and otherwise a number from 634 to 638, since the upper bound of Next is
                // exclusive.
                var id = Game1.random.Next(5) switch
                {
                    0 => "296",
                    1 => "396",
                    2 => "406",
                    3 => "410",
                    _ => Game1.random.NextDouble() < 0.1 ? "613" : Game1.random.Next(634, 639).ToString()
                };
                // Columns run from 1 to width minus 2 and rows from 1 to height minus 5 of the
                // first layer.
                var tile = new Vector2(Game1.random.Next(1, cave.Map.Layers[0].LayerWidth - 1),
                        Game1.random.Next(1, cave.Map.Layers[0].LayerHeight - 4));
                if (!cave.CanItemBePlacedHere(tile, false))
                    continue;
                var fruit = ItemRegistry.Create<StardewValley.Object>("(O)" + id);
                fruit.IsSpawnedObject = true;
                cave.setObject(tile, fruit);
            }
        }

        /// <summary>Check if a tile is a door to a homestead</summary>
        public bool IsDoorTile(GameLocation location, Vector2 tile)
        {
            if (location is Farm farm)
            {
                // Any building's human door on any Farm counts, not only on homesteads.
                return farm.buildings.Any(building =>
                        building.getPointForHumanDoor() == tile.ToPoint());
            }

            return false;
        }

        /// <summary>Request an access level change from a split-screen client.</summary>
        public void RequestAccessLevel(Farmer farmer, HomesteadAccessLevel level)
        {
            // The host applies the change and broadcasts at once; other players send a request
            // that the host checks against the sender.
            if (Context.IsMainPlayer)
            {
                SetAccessLevel(farmer.UniqueMultiplayerID, level);
                SendOwnershipSnapshot();
                return;
            }

            _helper.Multiplayer.SendMessage(
                new AccessRequest { PlayerId = farmer.UniqueMultiplayerID, Level = level.ToString() },
                AccessRequestType,
                new[] { _helper.ModRegistry.ModID },
                new[] { Game1.MasterPlayer.UniqueMultiplayerID });
        }

        private void SetAccessLevel(long playerId, HomesteadAccessLevel level)
        {
            // A player without a homestead, or not found, changes nothing.
            var player = Game1.getAllFarmers().FirstOrDefault(candidate => candidate.UniqueMultiplayerID == playerId);
            var homestead = GetOwnedHomestead(player);
            if (homestead is null)
                return;
            homestead.modData[AccessLevelKey] = level.ToString();
            if (player == Game1.player)
                Game1.addHUDMessage(new HUDMessage($"Homestead access set to {level}.", HUDMessage.newQuest_type));
        }

        /// <summary>Exercise the host's ownership write without requiring a player target.</summary>
        internal void SetAccessLevelForValidation(GameLocation homestead, HomesteadAccessLevel level)
        {
            // Writes only to locations recognised as homesteads; nothing is broadcast.
            if (IsHomestead(homestead))
                homestead.modData[AccessLevelKey] = level.ToString();
        }

        /// <summary>Ask the host for a complete current ownership table.</summary>
        public void RequestOwnershipSnapshot()
        {
            if (!Context.IsWorldReady || Context.IsMainPlayer)
                return;

            // The request ID returned by the authority is echoed back by the host, which lets the
            // authority match the reply.
            _helper.Multiplayer.SendMessage(
                    new OwnershipRequest { RequestId = _screens.Value.Authority.Request() },
                    OwnershipRequestType,
                    new[] { _helper.ModRegistry.ModID },
                    new[] { Game1.MasterPlayer.UniqueMultiplayerID });
        }

        /// <summary>Broadcast the authoritative homestead ownership table from the host.</summary>
        public void SendOwnershipSnapshot(long? playerId = null, Guid responseTo = default)
        {
            if (!Context.IsWorldReady || !Context.IsMainPlayer)
                return;

            var snapshot = new OwnershipSnapshot
            {
                SaveId = Game1.uniqueIDForThisGame,
                Session = _screens.Value.Session,
                Revision = ++_screens.Value.Revision,
                ResponseTo = responseTo,
                Homesteads = _homesteads.OrderBy(GetHomesteadIndex).Select(location => new HomesteadOwnership
                {
                    Index = GetHomesteadIndex(location),
                    OwnerId = GetOwnerId(location),
                    OwnerName = GetOwnerName(location),
                    AccessLevel = GetAccessLevel(location).ToString(),
                    MainFarmPlot = MainFarmPlotAssignment.TryGet(FindOwner(location), out var mainFarmPlot)
                        ? mainFarmPlot : 0
                }).ToList()
            };
            _helper.Multiplayer.SendMessage(
                    snapshot,
                    OwnershipSnapshotType,
                    new[] { _helper.ModRegistry.ModID },
                    playerId.HasValue ? new[] { playerId.Value } : null);
        }

        public void OnModMessageReceived(object sender, ModMessageReceivedEventArgs e)
        {
            // Messages from other mods, or before the world is ready, are ignored.
            if (!Context.IsWorldReady || e.FromModID != _helper.ModRegistry.ModID)
                return;

            if (Context.IsMainPlayer && e.Type == OwnershipRequestType)
            {
                var request = e.ReadAs<OwnershipRequest>();
                // Assignment runs first, which already broadcasts a snapshot; the direct reply
                // then carries the request ID.
                EnsurePlayerAssignments();
                SendOwnershipSnapshot(e.FromPlayerID, request.RequestId);
            }
            else if (Context.IsMainPlayer && e.Type == AccessRequestType)
            {
                var request = e.ReadAs<AccessRequest>();
                // Farmer ownership is also the command authorization boundary.
                if (request.PlayerId == e.FromPlayerID
                        && Enum.TryParse<HomesteadAccessLevel>(request.Level, true, out var level)
                        && Enum.IsDefined(typeof(HomesteadAccessLevel), level))
                {
                    SetAccessLevel(request.PlayerId, level);
                    SendOwnershipSnapshot();
                }
            }
            else if (Context.IsMainPlayer && e.Type == CaveChoiceRequestType)
            {
                var request = e.ReadAs<CaveChoiceRequest>();
                // The same sender check applies to cave choices; SetCaveChoice does the remaining
                // checks.
                if (request.PlayerId == e.FromPlayerID)
                    SetCaveChoice(request.PlayerId, request.HomesteadIndex, request.Choice);
            }
            else if (!Context.IsMainPlayer && e.FromPlayerID == Game1.MasterPlayer.UniqueMultiplayerID
                    && e.Type == OwnershipSnapshotType)
            {
                ApplyOwnershipSnapshot(e.ReadAs<OwnershipSnapshot>());
            }
        }

        private void ApplyOwnershipSnapshot(OwnershipSnapshot snapshot)
        {
            // Snapshots from another save, or ones the authority rejects by request, session and
            // revision, are dropped whole.
            if (snapshot is null || snapshot.SaveId != Game1.uniqueIDForThisGame
                    || !_screens.Value.Authority.TryAccept(
                            snapshot.ResponseTo,
                            snapshot.Session,
                            snapshot.Revision))
            {
                return;
            }
            // The cache is replaced, not merged, so a homestead left out of the snapshot loses its
            // cached entry; out-of-range indexes are skipped.
            _screens.Value.Ownership.Clear();
            foreach (var item in snapshot.Homesteads ?? new())
            {
                if (item.Index is < 1 or > MaximumSupportedHomesteads)
                    continue;

                _screens.Value.Ownership[item.Index] = item;
                if (GetHomestead(item.Index) is { } homestead)
                    UpdateDisplayName(homestead, item.Index);
            }
        }

        private bool TryGetClientOwnership(GameLocation homestead, out HomesteadOwnership ownership)
        {
            ownership = null;
            // Only players who are not the host use the cache; the host always reads modData.
            return !Context.IsMainPlayer
                    && homestead is not null
                    && _screens.Value.Ownership.TryGetValue(GetHomesteadIndex(homestead), out ownership);
        }

        /// <summary>
        /// Returns a split-screen client's cached effective main-farm plot. The
        /// host's ownership roster remains the source of truth.
        /// </summary>
        internal bool TryGetClientMainFarmPlot(Farmer farmer, out int plot)
        {
            plot = 0;
            if (Context.IsMainPlayer || farmer is null)
                return false;
            var ownerId = farmer.UniqueMultiplayerID.ToString();
            var matches = _screens.Value.Ownership.Values
                    .Where(ownership => ownership.OwnerId == ownerId
                            && ownership.MainFarmPlot is >= 1 and <= MaximumSupportedHomesteads)
                    .ToList();
            // Exactly one cached entry with this owner and a plot from 1 to 12 is required; none
            // or several give false.
            if (matches.Count != 1)
                return false;

            plot = matches[0].MainFarmPlot;
            return true;
        }

        internal static bool IsEligibleHomesteadPlayer(Farmer farmer) =>
                HomesteadPlayerRoster.IsEligible(farmer);

        public string GetOwnerId(GameLocation homestead)
        {
            if (TryGetClientOwnership(homestead, out var shared))
                return string.IsNullOrWhiteSpace(shared.OwnerId) ? null : shared.OwnerId;
            return homestead?.modData.TryGetValue(OwnerIdKey, out var ownerId) == true ? ownerId : null;
        }

        /// <summary>Get the name of the player who owns a homestead</summary>
        public string GetOwnerName(GameLocation homestead)
        {
            if (TryGetClientOwnership(homestead, out var shared))
            {
                // A blank name falls back to "Homestead N" from the cached index.
                return string.IsNullOrWhiteSpace(shared.OwnerName)
                    ? $"Homestead {shared.Index}" : shared.OwnerName;
            }
            if (homestead?.modData.TryGetValue(OwnerNameKey, out var ownerName) != true || string.IsNullOrWhiteSpace(ownerName))
            {
                return $"Homestead {GetHomesteadIndex(homestead)}";
            }

            return ownerName;
        }

        public List<GameLocation> GetHomesteadsForMenu(Farmer farmer)
        {
            var ownerId = farmer.UniqueMultiplayerID.ToString();
            // Only homesteads the farmer may visit; their own comes first, then the rest by index.
            return _homesteads
                .Where(location => CanVisit(location, farmer))
                .OrderBy(location => GetOwnerId(location) == ownerId ? 0 : 1)
                .ThenBy(GetHomesteadIndex)
                .ToList();
        }

        /// <summary>Check if a location is a homestead</summary>
        public bool IsHomestead(GameLocation location)
        {
            // The marker value "true" is compared case-insensitively; without it, the name pattern
            // decides.
            return location != null
                   && ((location.modData.TryGetValue($"{ModDataPrefix}IsHomestead", out var value) && string.Equals(value, "true", StringComparison.OrdinalIgnoreCase))
                       || TryGetHomesteadIndexFromName(location.Name, out _));
        }

        /// <summary>Get the homestead index for a location</summary>
        public int GetHomesteadIndex(GameLocation location)
        {
            // A parsable index marker is returned without a range check; only the name fallback is
            // limited to 1 to 12, and -1 means no index.
            if (location?.modData.TryGetValue($"{ModDataPrefix}HomesteadIndex", out var indexValue) == true
                    && int.TryParse(indexValue, out var index))
            {
                return index;
            }

            // Fall back to name only if metadata is missing
            return TryGetHomesteadIndexFromName(location?.Name, out var fallbackIndex) ? fallbackIndex : -1;
        }

        private static bool TryGetHomesteadIndexFromName(string name, out int index)
        {
            index = -1;
            // "Homestead12" gives 12, "Homestead0" and "Homestead13" give false, and
            // "HomesteadCave3" gives false because "Cave3" is not an integer.
            if (name?.StartsWith("Homestead", StringComparison.Ordinal) == true
                    && int.TryParse(name["Homestead".Length..], out index))
            {
                return index is >= 1 and <= MaximumSupportedHomesteads;
            }

            return false;
        }

        /// <summary>Inject map overrides and string edits for new homesteads</summary>
        public void InjectMapAssets(AssetRequestedEventArgs e)
        {
            if (e.NameWithoutLocale.IsEquivalentTo(HomesteadCaveMapAsset))
            {
                // Homestead caves use the vanilla farm cave map.
                e.LoadFrom(LoadVanillaFarmCaveMap, AssetLoadPriority.Exclusive);
                return;
            }

            // Greenhouses draw without a shadow.
            if (e.NameWithoutLocale.IsEquivalentTo("Data/Buildings"))
            {
                // Every building entry whose key contains "Greenhouse" in any case gets DrawShadow
                // false.
                e.Edit(asset =>
                {
                    foreach (var building in asset.AsDictionary<string, StardewValley.GameData.Buildings.BuildingData>().Data)
                    {
                        if (building.Key.Contains("Greenhouse", StringComparison.OrdinalIgnoreCase))
                            building.Value.DrawShadow = false;
                    }
                }, (AssetEditPriority)1000);
                return;
            }

            for (var index = 1; index <= MaximumSupportedHomesteads; index++)
            {
                if (!e.NameWithoutLocale.IsEquivalentTo(GetHomesteadMapAsset(index)))
                    continue;

                // Each of the twelve homestead assets gets the same edit: a 4 by 4 area at (55,
                // 12) is blanked on every layer of the decorations map, which is then patched over
                // the homestead map before the cleanup runs.
                e.Edit(asset =>
                {
                    var decorations = _helper.GameContent.Load<xTile.Map>("Maps/QuantumFarm_HomesteadDecorations");
                    RemoveTiles(decorations, 55, 12, 4, 4);
                    asset.AsMap().PatchMap(decorations);
                    CleanTinyGardenMap(asset.AsMap().Data);
                }, (AssetEditPriority)1000);
                return;
            }

            if (e.NameWithoutLocale.IsEquivalentTo("Strings/StringsFromMaps"))
            {
                e.Edit(asset =>
                {
                    var strings = asset.AsDictionary<string, string>().Data;
                    strings["tgf.1"] = "` Mountain";
                    // The farm name is read when the asset is edited, with "Farm" as fallback when
                    // there is no player or name.
                    strings["tgf.2"] = $"` {Game1.player?.farmName?.Value ?? "Farm"} Farm Cave^> Pelican Town";
                    strings["tgf.3"] = "{ Cindersap Forest";
                }, priority: (AssetEditPriority)0);
            }
        }

        private static string GetHomesteadMapAsset(int index) => $"{HomesteadMapAssetPrefix}{index}";

        /// <summary>Load the vanilla farm cave map through a separate content manager.</summary>
        private static xTile.Map LoadVanillaFarmCaveMap()
        {
            // The content manager shares the game's service provider and root directory and is
            // disposed when the method returns.
            using var content = new ContentManager(Game1.content.ServiceProvider, Game1.content.RootDirectory);
            return content.Load<xTile.Map>("Maps/FarmCave");
        }

        /// <summary>
        /// Clean up a freshly loaded homestead map: drop its lighting properties,
        /// remove a few map objects and their actions, and repaint path, bush and
        /// fence tiles in the cave yard and near the fence.
        /// </summary>
        private static void CleanTinyGardenMap(xTile.Map map)
        {
            map.Properties.Remove("DayTiles");
            map.Properties.Remove("NightTiles");
            map.Properties.Remove("Light");

            // Columns 70 to 72, rows 0 to 10, are copied onto columns 76 to 78 on every layer.
            CopyMapRectangle(map, 70, 0, 76, 0, 3, 11);

            // Each point marks a three-tile-high Front part with a Buildings tile below it; all
            // four tiles are cleared.
            foreach (var removed in new[] { new Point(49, 5), new Point(76, 13), new Point(59, 29) })
            {
                for (var y = removed.Y; y < removed.Y + 3; y++)
                    RemoveTile(map, "Front", removed.X, y);
                RemoveTile(map, "Buildings", removed.X, removed.Y + 3);
            }

            // For each point, the Front tile above and the Buildings tile are cleared, and Action
            // properties are removed from the Back and Buildings tiles there.
            foreach (var removed in new[] { new Point(8, 7), new Point(52, 11), new Point(77, 16), new Point(56, 30) })
            {
                RemoveTile(map, "Front", removed.X, removed.Y - 1);
                RemoveTile(map, "Buildings", removed.X, removed.Y);
                foreach (var layerName in new[] { "Back", "Buildings" })
                    map.GetLayer(layerName)?.Tiles[removed.X, removed.Y]?.Properties.Remove("Action");
            }

            var backLayer = map.GetLayer("Back");
            var untitledSheet = map.GetTileSheet("untitled tile sheet");
            // The repaint only runs when the Back layer and the tile sheet with that name both
            // exist.
            if (backLayer != null && untitledSheet != null)
            {
                var pathTiles = new HashSet<int> { 275, 276, 277, 278 };
                for (var y = 7; y <= 12; y++)
                {
                    for (var x = 61; x <= 78; x++)
                    {
                        var tile = backLayer.Tiles[x, y];
                        if (tile?.TileSheet == untitledSheet && pathTiles.Contains(tile.TileIndex))
                        {
                            // Replacements alternate by row and cycle by column: tile (62, 8) is
                            // one row below 7 and one column right of 61, so it becomes index 375
                            // + 1 = 376.
                            var rowBase = ((y - 7) % 2 == 0) ? 350 : 375;
                            backLayer.Tiles[x, y] = new xTile.Tiles.StaticTile(
                                    backLayer, untitledSheet, xTile.Tiles.BlendMode.Alpha, rowBase + ((x - 61) % 3));
                        }
                    }
                }

                var bushTiles = new HashSet<int> { 1964, 1965, 1966 };
                for (var y = 7; y <= 12; y++)
                {
                    for (var x = 61; x <= 78; x++)
                    {
                        var tile = backLayer.Tiles[x, y];
                        if (tile?.TileSheet == untitledSheet && bushTiles.Contains(tile.TileIndex))
                        {
                            // Bush tiles in the same rectangle get the same row and column pattern
                            // as the path tiles.
                            var rowBase = ((y - 7) % 2 == 0) ? 350 : 375;
                            backLayer.Tiles[x, y] = new xTile.Tiles.StaticTile(
                                    backLayer, untitledSheet, xTile.Tiles.BlendMode.Alpha, rowBase + ((x - 61) % 3));
                        }
                    }
                }

                var weatheredFenceTiles = new HashSet<int> { 947, 948, 949, 972, 973, 998 };
                for (var y = 15; y <= 18; y++)
                {
                    for (var x = 48; x <= 50; x++)
                    {
                        var tile = backLayer.Tiles[x, y];
                        if (tile?.TileSheet == untitledSheet && weatheredFenceTiles.Contains(tile.TileIndex))
                        {
                            // Here the column offset is x − 48, so tile (50, 16) becomes 375 + 2 =
                            // 377.
                            var rowBase = ((y - 15) % 2 == 0) ? 350 : 375;
                            backLayer.Tiles[x, y] = new xTile.Tiles.StaticTile(
                                    backLayer, untitledSheet, xTile.Tiles.BlendMode.Alpha, rowBase + (x - 48));
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Copied tiles become plain static tiles on the same sheet, so tile properties and
        /// animation are not carried over; an empty source tile clears the destination. The
        /// rectangle must lie inside every layer.
        /// </summary>
        private static void CopyMapRectangle(xTile.Map map, int sourceX, int sourceY, int destinationX, int destinationY, int width, int height)
        {
            foreach (var layer in map.Layers)
            {
                for (var row = 0; row < height; row++)
                {
                    for (var column = 0; column < width; column++)
                    {
                        var tile = layer.Tiles[sourceX + column, sourceY + row];
                        layer.Tiles[destinationX + column, destinationY + row] = tile == null
                            ? null
                            : new xTile.Tiles.StaticTile(layer, tile.TileSheet, xTile.Tiles.BlendMode.Alpha, tile.TileIndex);
                    }
                }
            }
        }

        /// <summary>
        /// Clears the rectangle on every layer; unlike RemoveTile, it has no bounds check, so the
        /// rectangle must fit every layer.
        /// </summary>
        private static void RemoveTiles(xTile.Map map, int x, int y, int width, int height)
        {
            foreach (var layer in map.Layers)
            {
                for (var row = y; row < y + height; row++)
                    for (var column = x; column < x + width; column++)
                        layer.Tiles[column, row] = null;
            }
        }

        private static void RemoveTile(xTile.Map map, string layerName, int x, int y)
        {
            var layer = map.GetLayer(layerName);
            // Out-of-range coordinates and missing layers are ignored.
            if (layer != null && x >= 0 && y >= 0 && x < layer.LayerWidth && y < layer.LayerHeight)
                layer.Tiles[x, y] = null;
        }

        private static readonly Point HomesteadBackwoodsEntrance = new(50, 3);
        private static readonly Point HomesteadCaveEntrance = new(67, 6);
        /// <summary>
        /// One tile below the cave entrance; cave return warps and the FarmCaveEntry property both
        /// use it.
        /// </summary>
        private static readonly Point HomesteadCavePorch = new(67, 7);
        private static readonly Point HomesteadSpouseArea = new(55, 17);
        internal static readonly Point HomesteadSpouseActivitySpot = new(56, 20);
        private static readonly Point HomesteadPetBowl = new(60, 20);
        private static readonly Point HomesteadGrandpaShrine = new(8, 7);

        /// <summary>
        /// Everything that differs per split-screen player; ResetScreen replaces the whole object.
        /// </summary>
        private sealed class ScreenState
        {
            /// <summary>
            /// Incremented for each snapshot this screen sends.
            /// </summary>
            public long Revision;
            public readonly List<GameLocation> Homesteads = new();
            public readonly HashSet<string> SpousePatiosCached =
                    new(StringComparer.OrdinalIgnoreCase);
            public readonly Dictionary<int, HomesteadOwnership> Ownership = new();
            public readonly OwnershipSnapshotAuthority Authority = new();
            /// <summary>
            /// A fresh ID for each ScreenState, so snapshots sent after ResetScreen carry a new
            /// session.
            /// </summary>
            public readonly Guid Session = Guid.NewGuid();
            /// <summary>
            /// The pending cave prompt; cancelled on warp, day start and reset.
            /// </summary>
            public readonly LocalTravelRequest CaveDialogue = new();
            public readonly HomesteadPlayerRoster PlayerRoster = new();
        }

        private sealed class OwnershipRequest
        {
            public Guid RequestId { get; set; }
        }

        private sealed class AccessRequest
        {
            public long PlayerId { get; set; }
            public string Level { get; set; }
        }

        private sealed class CaveChoiceRequest
        {
            public long PlayerId { get; set; }
            public int HomesteadIndex { get; set; }
            public string Choice { get; set; }
        }

        private sealed class OwnershipSnapshot
        {
            // A client accepts the newest host snapshot. SaveId rejects state
            // from another save; the per-host-session revision rejects reordering.
            public ulong SaveId { get; set; }
            public Guid Session { get; set; }
            /// <summary>
            /// The request ID this snapshot answers, or the empty Guid for an unrequested
            /// broadcast.
            /// </summary>
            public Guid ResponseTo { get; set; }
            public long Revision { get; set; }
            public List<HomesteadOwnership> Homesteads { get; set; } = new();
        }

        private sealed class HomesteadOwnership
        {
            public int Index { get; set; }
            public string OwnerId { get; set; }
            public string OwnerName { get; set; }
            public string AccessLevel { get; set; }
            /// <summary>
            /// 0 when there is no plot; readers accept only 1 to 12.
            /// </summary>
            public int MainFarmPlot { get; set; }
        }
    }
}
