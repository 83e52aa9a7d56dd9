/*
 * Turns the farm map into twelve plots stacked top to bottom, each 18 rows tall, and keeps that
 * layout consistent through asset edits, Harmony patches and host-side upkeep. Asset requests load
 * the compact map, strip or re-route edits made by the companion mod, and build a copy of the farm
 * event table for each Homestead. EnsureLayout then rebuilds warps, places each plot's farmhouse
 * and shipping bin, and runs a one-time obstacle and growth pass keyed by a version stored in the
 * farm's modData. Static Harmony prefixes and postfixes reach this manager through Instance, which
 * ApplyPatches sets, and defer to the game whenever the farm is not this map. Plot moves wait in
 * the host's modData and are applied one at a time overnight, after which the layout is ensured
 * again.
 */
using HarmonyLib;
using Netcode;
using StardewModdingAPI;
using StardewModdingAPI.Enums;
using StardewModdingAPI.Events;
using StardewModdingAPI.Utilities;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.Extensions;
using StardewValley.Locations;
using StardewValley.Network;
using StardewValley.Objects;
using StardewValley.TerrainFeatures;
using Microsoft.Xna.Framework;
using StardewValley.Tools;

namespace QuantumFarm;

/// <summary>
/// All plot-local points below are written for plot 1 and shifted down by Offset, so plot n covers
/// rows (n - 1) * 18 through n * 18 - 1 of a map 39 tiles wide.
/// </summary>
internal sealed class MainFarmManager
{
    internal const string MapAsset = "Maps/Farm_HomesteadMain";
    internal const int PlotCount = 12;
    internal const int PlotHeight = 18;
    /// <summary>
    /// PlotLeft and PlotRightExclusive bound the columns handed to the plot state mover, so a swap
    /// covers x from 5 through 38.
    /// </summary>
    internal const int PlotLeft = 5;
    internal const int PlotRightExclusive = 39;
    private const string RuntimeMap = "assets/main-farm.runtime.tmx";
    private const string SveEnchantedGroveMapAsset = "Maps/Custom_EnchantedGrove";
    private const string SveGrandpasShedMapAsset = "Maps/Custom_GrandpasShed";
    private const string SveGrandpasShedRuinsMapAsset = "Maps/Custom_GrandpasShedRuins";
    private const string SveDoghouseMarker = "SVE.SpawnedDogHouse";

    /// <summary>
    /// Every point here is in plot-1 coordinates; Offset adds 18 rows per plot. For example, the
    /// east exit (38, 10) becomes (38, 46) on plot 3.
    /// </summary>
    private static readonly Point HouseOrigin = new(9, 6);
    private static readonly Point HouseDoor = new(11, 8);
    private static readonly Point ShippingOrigin = new(16, 8);
    private static readonly Point NorthExit = new(30, 3);
    private static readonly Point EastExit = new(38, 10);
    private static readonly Point SecretExit = new(15, 17);
    private static readonly Point SecretWoodsArrival = new(67, 7);
    private static readonly Point SecretWoodsReturnExit = new(67, 6);
    private static readonly Point SouthExit = new(30, 17);
    private static readonly Vector2 SveFrontierDoghouseTile = new(119, 14);
    /// <summary>
    /// InjectMapAsset checks every layer against this 39 by 216 size and treats any other size as a
    /// foreign replacement of the map.
    /// </summary>
    private const int CanonicalMapWidth = 39;
    private const int CanonicalMapHeight = PlotCount * PlotHeight;
    /// <summary>
    /// EnsureLayout compares this with the value saved in the farm's modData. Changing it reruns
    /// the obstacle and growth pass on existing saves once.
    /// </summary>
    private const string SetupVersion = "TwelvePlots-1";
    private const string StarterFurnitureVersion = "Standard-1";
    private const int StarterTreeCountPerPlot = 48;
    private const int StarterDebrisCountPerPlot = 96;
    internal const string HomeProxyOwnerModDataKey = "dortatro.QuantumFarm/HomeProxyOwnerId";
    /// <summary>
    /// 11,000 is above SMAPI's named Late priority, so these edits run after edits made at the
    /// named priorities and see their result.
    /// </summary>
    private static readonly AssetEditPriority CompatibilityEditPriority = (AssetEditPriority)11_000;

    private readonly IModHelper helper;
    private readonly IMonitor monitor;
    private readonly HomesteadManager homesteads;
    /// <summary>
    /// The keys carry the mod ID as a prefix, so they never clash with other mods' modData entries
    /// on the same farm, building or house.
    /// </summary>
    private string SetupKey => $"{helper.ModRegistry.ModID}/MainFarmSetupVersion";
    private string StarterFurnitureKey => $"{helper.ModRegistry.ModID}/MainFarmStarterFurnitureVersion";
    internal string PlotKey => $"{helper.ModRegistry.ModID}/MainFarmPlot";
    internal string HomeOwnerKey => $"{helper.ModRegistry.ModID}/HomeProxyOwnerId";
    /// <summary>
    /// Written by the front-door postfix and read by WasEventFrontDoorResolvedFor. They hold the
    /// last player, Homestead name and door the postfix resolved. The door starts at int.MinValue
    /// so it cannot match a real door before the first resolution.
    /// </summary>
    private static long lastEventAnchorPlayerId;
    private static string lastEventAnchorFarmName = string.Empty;
    private static Point lastEventAnchorDoor = new(int.MinValue, int.MinValue);
    /// <summary>
    /// Kept per screen, so each split-screen player tracks their own initial home shells between
    /// load and EnsureLayout.
    /// </summary>
    private readonly PerScreen<List<Cabin>> initialHomeShells = new(() => new());
    /// <summary>
    /// Set by OnWarped and used up by the next OnUpdateTicked, so the doghouse check runs once per
    /// arrival on the farm instead of every tick.
    /// </summary>
    private bool sveWarpCleanupPending;
    private const string ClintFurnaceEventId = "992553";
    internal const string CatAdoptionEventId = "1590166";
    internal const string DemetriusCaveEventId = "65";
    internal const string DogAdoptionEventId = "897405";
    internal const string DoorwayUpgradeModDataKey = "dortatro.QuantumFarm/DoorwayUpgrade";
    internal const string FarmEventsAsset = "Data/Events/Farm";
    internal const string HomesteadEventsPrefix = "Data/Events/Homestead";
    private const string PendingPlotMoveModDataKey = "dortatro.QuantumFarm/PendingMainFarmPlotMove";

    /// <summary>
    /// Only stores the dependencies and hooks lifecycle events. Asset, warp and tick handlers are
    /// public methods that the caller has to subscribe itself.
    /// </summary>
    internal MainFarmManager(IModHelper helper, IMonitor monitor, HomesteadManager homesteads)
    {
        this.helper = helper;
        this.monitor = monitor;
        this.homesteads = homesteads;
        helper.Events.Specialized.LoadStageChanged += (_, e) =>
        {
            // The second argument is true only for Ready. On ReturningToTitle the same call runs
            // with false before the saved homes are registered below.
            if (e.NewStage is LoadStage.Ready or LoadStage.ReturningToTitle)
                MainFarmHomeSlots.TrackInitialHomes(initialHomeShells.Value, e.NewStage == LoadStage.Ready, null);
            if (e.NewStage == LoadStage.ReturningToTitle)
                MainFarmHomeSlots.RegisterSavedHomes(SaveGame.loaded?.locations, this.PlotKey, null);
        };
        helper.Events.GameLoop.ReturnedToTitle += (_, _) => initialHomeShells.Value.Clear();
        // Just before saving, the host is marked as able to host whenever the active farm still
        // has a native host slot, so the written save keeps that flag.
        helper.Events.GameLoop.Saving += (_, _) =>
        {
            if (Context.IsWorldReady && Context.IsMainPlayer && this.IsActive() &&
                MainFarmHomeSlots.HasNativeHostSlot(Game1.getFarm()))
                Game1.player.slotCanHost = true;
        };
    }

    /// <summary>
    /// Handles every asset request. It loads and edits the farm map, patches the companion mod's
    /// grove and shed maps, and serves Data/Events/Homestead1 through Homestead12. The event check
    /// runs for every asset, not only those that missed the earlier branches.
    /// </summary>
    internal void InjectMapAsset(AssetRequestedEventArgs e)
    {
        if (e.NameWithoutLocale.IsEquivalentTo(MapAsset))
        {
            // Exclusive load: the compact runtime map always serves as the base of the farm map,
            // and the edit below sees the result of other mods' edits.
            e.LoadFromModFile<xTile.Map>(RuntimeMap, AssetLoadPriority.Exclusive);
            e.Edit(asset =>
            {
                var map = asset.AsMap();
                var data = map.Data;
                // A resized map means another mod replaced it; fall back to the compact runtime map.
                if (data.Layers.Any(layer => layer.LayerWidth != CanonicalMapWidth || layer.LayerHeight != CanonicalMapHeight))
                {
                    data = helper.ModContent.Load<xTile.Map>(RuntimeMap);
                    asset.ReplaceWith(data);
                    monitor.Log("Discarded SVE's original-Frontier Enchanted Grove edit from the compact Quantum main farm.");
                }
                else
                {
                    // When the size matches, only the grove warps inside the map are undone. Each
                    // touch-action tile is found by prefix on the Back layer.
                    var locations = FindTouchActions(data, "MagicWarp Custom_EnchantedGrove ");
                    if (locations.Count > 0)
                    {
                        var sveDetails = helper.ModContent.Load<xTile.Map>(RuntimeMap);
                        foreach (var position in locations)
                        {
                            // A 3 by 3 patch needs a neighbour on every side, so x must be 1
                            // through 37 and y 1 through 214. A warp at (20, 40) patches the area
                            // from (19, 39) to (21, 41).
                            if (position.X < 1 || position.Y < 1 || position.X + 1 >= CanonicalMapWidth || position.Y + 1 >= CanonicalMapHeight)
                                continue;
                            var area = new Rectangle(position.X - 1, position.Y - 1, 3, 3);
                            // Copies the same area from an untouched runtime map over the edited
                            // one, which restores the tiles the grove edit replaced.
                            map.PatchMap(sveDetails, area, area, PatchMapMode.Replace);
                            RemoveMapLight(data, position);
                        }

                        // Takes the map data again after patching, so the collision pass below
                        // runs on the patched map.
                        data = map.Data;
                        monitor.Log($"Removed {locations.Count} fixed SVE Enchanted Grove farm graphic(s), light(s), and warp(s); farmhouse Nexus Rugs own that route.");
                    }
                }

                // Runs on both branches, including the replaced map, so exits are walkable
                // whichever map is kept.
                NormalizeExitCollision(data);
            }, MainFarmManager.CompatibilityEditPriority);
        }
        else if (e.NameWithoutLocale.IsEquivalentTo(SveEnchantedGroveMapAsset))
            e.Edit(asset =>
            {
                if (!this.IsActive()) return;

                // Only tile (30, 14) of the grove's Back layer is checked. Its MagicWarp action is
                // replaced by the mod's own rug-return action, and other actions stay as they
                // were.
                var tile = asset.AsMap().Data.GetLayer("Back")?.Tiles[30, 14];
                if (tile?.Properties.TryGetValue("TouchAction", out var action) == true &&
                    action?.ToString()?.StartsWith("MagicWarp ", StringComparison.OrdinalIgnoreCase) == true)
                    tile.Properties["TouchAction"] = "dortatro.QuantumFarm_EnchantedGroveRugReturn";
            }, MainFarmManager.CompatibilityEditPriority);
        else if (e.NameWithoutLocale.IsEquivalentTo(SveGrandpasShedMapAsset) ||
            e.NameWithoutLocale.IsEquivalentTo(SveGrandpasShedRuinsMapAsset))
        {
            e.Edit(asset =>
            {
                if (!this.IsActive())
                    return;

                int restored = RestoreDetachedGrandpasShedExits(asset.AsMap().Data);
                if (restored > 0)
                    monitor.Log($"Restored {restored} Grandpa's Shed exterior-door action(s) after SVE's original-Frontier map edit.");
            }, MainFarmManager.CompatibilityEditPriority);
        }
        // Asset names may use backslashes, so they are changed to forward slashes before the
        // prefix test. "Data/Events/Homestead7" parses 7 and is served. "Homestead13" or a bare
        // "Homestead" fails the range or the parse and is left alone.
        string eventAssetName = e.NameWithoutLocale.Name.Replace('\\', '/');
        if (eventAssetName.StartsWith(HomesteadEventsPrefix, StringComparison.OrdinalIgnoreCase) &&
            int.TryParse(eventAssetName[HomesteadEventsPrefix.Length..], out int eventTableNumber) &&
            eventTableNumber is >= 1 and <= PlotCount)
            e.LoadFrom(() => BuildPersonalFarmEventTable(
                helper.GameContent.Load<Dictionary<string, string>>(FarmEventsAsset)), AssetLoadPriority.Exclusive);
    }

    /// <summary>
    /// Maps each invalidated name to the Homestead tables built from it. Only the Farm event table
    /// has dependents, so any other name gives an empty set and nothing happens.
    /// </summary>
    internal void OnAssetsInvalidated(object? sender, AssetsInvalidatedEventArgs e)
    {
        var names = e.NamesWithoutLocale
            .SelectMany(name => GetDependentHomesteadEventAssets(name.Name))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (names.Count == 0)
            return;

        int invalidated = 0;
        // InvalidateCache is counted only when it reports that it removed something, so the log
        // appears only if a cached table was actually dropped.
        foreach (string name in names)
            if (helper.GameContent.InvalidateCache(name)) invalidated++;
        if (invalidated > 0)
            monitor.Log($"Invalidated {invalidated} cached Homestead event table(s) after the Farm event table changed.");
    }

    /// <summary>
    /// Catches shed maps that were loaded before IsActive could pass, which the asset edit skipped
    /// because it returned early.
    /// </summary>
    internal void ReconcileLoadedGrandpasShedExits()
    {
        if (!IsActive()) return;

        int restored = 0;
        HashSet<xTile.Map> maps = new();
        foreach (GameLocation location in Game1.locations)
        {
            // A map object shared by several locations is processed only once. The rewrite would
            // find nothing the second time, and the HashSet also skips the extra scan.
            if (!IsGrandpasShedInterior(location?.NameOrUniqueName) ||
                location?.Map is not xTile.Map map || !maps.Add(map))
                continue;
            restored += RestoreDetachedGrandpasShedExits(map);
        }

        if (restored > 0)
            monitor.Log($"Restored {restored} Grandpa's Shed exterior-door action(s) on maps loaded before the Quantum farm was ready.");
    }

    /// <summary>
    /// Scans the Back layer row by row and returns, in that order, every tile whose TouchAction
    /// starts with the prefix, ignoring case. A missing map or Back layer gives an empty list.
    /// </summary>
    private static List<Point> FindTouchActions(xTile.Map map, string prefix)
    {
        var points = new List<Point>();
        xTile.Layers.Layer? back = map?.GetLayer("Back");
        if (back is null) return points;
        for (int y = 0; y < back.LayerHeight; y++)
            for (int x = 0; x < back.LayerWidth; x++)
                if (back.Tiles[x, y]?.Properties.TryGetValue("TouchAction", out var action) == true &&
                    action?.ToString()?.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) == true)
                    points.Add(new Point(x, y));
        return points;
    }

    // Remove only the type-4 light declared at this position.
    private static void RemoveMapLight(xTile.Map map, Point position)
    {
        // The Light property is read as triples of x, y and type. A missing, empty or partial
        // list, with a length not a multiple of 3, is left unchanged.
        if (map is null ||
            !map.Properties.TryGetValue("Light", out var property))
            return;

        string[] tokens = property?.ToString()?.Split(' ', StringSplitOptions.RemoveEmptyEntries) ?? Array.Empty<string>();
        if (tokens.Length == 0 || tokens.Length % 3 != 0)
            return;

        var retained = new List<string>();
        // A triple is kept unless all three tokens match exactly. With "10 12 4 20 5 4" and
        // position (10, 12), only "20 5 4" remains. If nothing remains, the property is removed
        // instead of being left empty.
        for (int i = 0; i < tokens.Length; i += 3)
            if (tokens[i] != position.X.ToString() || tokens[i + 1] != position.Y.ToString() || tokens[i + 2] != "4")
            {
                retained.Add(tokens[i]);
                retained.Add(tokens[i + 1]);
                retained.Add(tokens[i + 2]);
            }

        if (retained.Count == 0)
            map.Properties.Remove("Light");
        else
            map.Properties["Light"] = string.Join(' ', retained);
    }

    // Point Grandpa's Shed exits that lead to the farm back at the shed's outside map.
    private static int RestoreDetachedGrandpasShedExits(xTile.Map map)
    {
        int restored = 0;
        foreach (var layer in map.Layers)
            for (int x = 0; x < layer.LayerWidth; x++)
                for (int y = 0; y < layer.LayerHeight; y++)
                {
                    xTile.Tiles.Tile? tile = layer.Tiles[x, y];
                    if (tile is null)
                        continue;

                    foreach (string propertyName in new[] { "Action", "TouchAction" })
                    {
                        if (!tile.Properties.TryGetValue(propertyName, out var property))
                            continue;

                        string action = property?.ToString() ?? string.Empty;
                        string restoredAction = RestoreDetachedGrandpasShedExitAction(action);
                        if (!string.Equals(action, restoredAction, StringComparison.Ordinal))
                        {
                            tile.Properties[propertyName] = restoredAction;
                            restored++;
                        }
                    }
                }

        return restored;
    }

    // Make every plot's exit tiles walkable by moving blocking Buildings tiles down to Back.
    private static void NormalizeExitCollision(xTile.Map map)
    {
        xTile.Layers.Layer? back = map.GetLayer("Back");
        xTile.Layers.Layer? buildings = map.GetLayer("Buildings");
        if (back is null || buildings is null)
            return;
        for (int plot = 1; plot <= PlotCount; plot++)
            foreach (Point position in new[] { NorthExit, EastExit, SecretExit, SouthExit })
            {
                var local = Offset(position.X, position.Y, plot);
                var fence = buildings.Tiles[local.X, local.Y];
                // Buildings tiles that already carry a Passable tile-index property stay where
                // they are, since they do not block.
                if (fence is null || fence.TileIndexProperties.ContainsKey("Passable")) continue;
                // The blocking tile's graphic and properties are copied down only when Back is
                // empty there, so an existing floor tile is never overwritten. The Buildings tile
                // is cleared in both cases.
                if (back.Tiles[local.X, local.Y] is null)
                {
                    var passable = new xTile.Tiles.StaticTile(back, fence.TileSheet, fence.BlendMode, fence.TileIndex);
                    foreach (var property in fence.Properties)
                        passable.Properties[property.Key] = property.Value;
                    back.Tiles[local.X, local.Y] = passable;
                }
                buildings.Tiles[local.X, local.Y] = null;
            }
    }

    /// <summary>
    /// Only the local player's arrival on the active farm sets the flag, because the doghouse
    /// furniture lives on that farm.
    /// </summary>
    internal void OnWarped(object? sender, WarpedEventArgs e)
    {
        if (e.IsLocalPlayer && e.NewLocation is Farm farm && this.IsActive(farm))
            this.sveWarpCleanupPending = true;
    }

    internal void OnUpdateTicked(object? sender, UpdateTickedEventArgs e)
    {
        // The flag is cleared before the farm is checked, so a failed check does not retry on
        // later ticks.
        if (!this.sveWarpCleanupPending || !Context.IsWorldReady)
            return;

        this.sveWarpCleanupPending = false;
        Farm farm = Game1.getFarm();
        // The companion mod's modData marker must be present; without it nothing at that tile is
        // removed.
        if (!this.IsActive(farm) || !farm.modData.ContainsKey(SveDoghouseMarker))
            return;

        // SVE's doghouse sits outside this compact map.
        if (farm.furniture.RemoveWhere(furniture => furniture.TileLocation == SveFrontierDoghouseTile) > 0)
            this.monitor.Log($"Removed SVE's original-Frontier doghouse at the out-of-bounds ({(int)SveFrontierDoghouseTile.X},{(int)SveFrontierDoghouseTile.Y}) tile.");
    }

    /// <summary>
    /// Returns the tile one row below the farmhouse's human door, which is the tile in front of it.
    /// </summary>
    internal static Point FindVisibleCutsceneAnchor(Farm homestead, Building farmhouse)
    {
        Point door = farmhouse.getPointForHumanDoor();
        return new(door.X, door.Y + 1);
    }

    /// <summary>
    /// Prefers a farmhouse carrying the home-proxy owner key and falls back to any farmhouse. It
    /// returns null for a null farm or a farm with no farmhouse.
    /// </summary>
    internal static Building? FindPlayerFarmhouse(Farm? homestead)
    {
        if (homestead is null)
            return null;
        return homestead.buildings.FirstOrDefault(building =>
            building.modData.ContainsKey(HomeProxyOwnerModDataKey) &&
            string.Equals(building.buildingType.Value, "Farmhouse", StringComparison.OrdinalIgnoreCase)) ??
            homestead.buildings.FirstOrDefault(building =>
                string.Equals(building.buildingType.Value, "Farmhouse", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// With no farmhouse, falls back to one row above the farm's main house entry. An entry of (64,
    /// 15) gives (64, 14).
    /// </summary>
    internal static Point ResolveEventFrontDoor(Farm homestead)
    {
        Building? farmhouse = FindPlayerFarmhouse(homestead);
        return farmhouse is not null ? farmhouse.getPointForHumanDoor() :
            homestead.GetMainFarmHouseEntry() with { Y = homestead.GetMainFarmHouseEntry().Y - 1 };
    }

    /// <summary>
    /// True only while the static anchor still matches the local player, this Homestead's name and
    /// this farmhouse's current door. A moved door or a different player makes it false.
    /// </summary>
    internal static bool WasEventFrontDoorResolvedFor(Farm homestead, Building farmhouse) =>
        Game1.player is not null && lastEventAnchorPlayerId == Game1.player.UniqueMultiplayerID &&
        string.Equals(lastEventAnchorFarmName, homestead.NameOrUniqueName, StringComparison.Ordinal) &&
        lastEventAnchorDoor == farmhouse.getPointForHumanDoor();

    /// <summary>
    /// A Harmony postfix. It replaces the game's front-door result with the Homestead's farmhouse
    /// door whenever the farm at hand, taken from the current location or else the farmer's
    /// location, is a Homestead.
    /// </summary>
    internal static void AfterGetFrontDoorPositionForFarmer(Farmer? who, ref Point __result)
    {
        var farm = (Game1.currentLocation as Farm) ?? (who?.currentLocation as Farm);
        if (Instance?.homesteads.IsHomestead(farm) != true)
            return;

        // Use this Homestead's farmhouse door instead of the shared farm door, and remember the result.
        Point original = __result;
        __result = ResolveEventFrontDoor(farm!);
        // When the farmer is null, the local player's ID is stored, or 0 when neither exists.
        lastEventAnchorPlayerId = who?.UniqueMultiplayerID ?? Game1.player?.UniqueMultiplayerID ?? 0;
        lastEventAnchorFarmName = farm!.NameOrUniqueName;
        lastEventAnchorDoor = __result;
        // LogOnce keys on the message text, so each distinct farm and door pair is logged once.
        if (__result != original)
            Instance.monitor.LogOnce($"Farm event runtime anchor for {farm.NameOrUniqueName}: replaced the communal farm door ({original.X}, {original.Y}) with this Homestead's farmhouse door ({__result.X}, {__result.Y}).", LogLevel.Info);
    }


    /// <summary>
    /// With no argument and the world not ready, farm is null and the result is false. Backslashes
    /// in mapPath are changed to forward slashes, so "Maps\Farm_HomesteadMain" also matches.
    /// </summary>
    internal bool IsActive(Farm? farm = null)
    {
        farm ??= Context.IsWorldReady ? Game1.getFarm() : null;
        return string.Equals(farm?.mapPath.Value?.Replace('\\', '/'), MapAsset, StringComparison.OrdinalIgnoreCase);
    }

    internal int GetPlotIndex(Farmer farmer)
    {
        // Gathers five candidate plots from separate sources, with 0 meaning "not found", and lets
        // MainFarmPlotResolution choose among them.
        int deterministicPlot = MainFarmPlotAssignment.TryGet(farmer, out int value) ? value : 0;
        int processLocalPlot = homesteads.TryGetClientMainFarmPlot(farmer, out int localValue) ? localValue : 0;
        int persistedPlot = MainFarmHomeSlots.GetOwnedPlot(Game1.getFarm(), farmer, this.PlotKey);
        int homesteadIndex = homesteads.GetHomesteadIndex(homesteads.GetOwnedHomestead(farmer));
        // Fallback order puts the host first and then everyone else by name, ignoring case. With
        // the host, "ann" and "Bob", Bob gets 3. A farmer not in the list gets FindIndex -1, so 0.
        int orderedFallback = Game1.getAllFarmers()
            .Where(player => !player.isUnclaimedFarmhand)
            .OrderBy(player => player.UniqueMultiplayerID == Game1.MasterPlayer?.UniqueMultiplayerID ? 0 : 1)
            .ThenBy(player => player.Name, StringComparer.OrdinalIgnoreCase)
            .ToList()
            .FindIndex(player => player.UniqueMultiplayerID == farmer?.UniqueMultiplayerID) + 1;
        return MainFarmPlotResolution.Resolve(deterministicPlot, processLocalPlot, persistedPlot, homesteadIndex, orderedFallback);
    }

    /// <summary>
    /// One row below the plot-local door (11, 8). Plot 3 gives (11, 45).
    /// </summary>
    internal Point GetHomeArrival(Farmer farmer) => Offset(HouseDoor.X, HouseDoor.Y + 1, this.GetPlotIndex(farmer));

    /// <summary>
    /// The plot-local mailbox tile (13, 8), so plot 2 gives (13, 26).
    /// </summary>
    internal Point GetMailbox(Farmer farmer) => Offset(13, 8, this.GetPlotIndex(farmer));

    /// <summary>
    /// One row above the secret exit, for example (15, 16) on plot 1 and (15, 34) on plot 2.
    /// </summary>
    internal static Point GetSecretWoodsReturnArrival(int plot) => Offset(SecretExit.X, SecretExit.Y - 1, plot);

    internal bool IsManagedExterior(GameLocation location) => location is Farm farm && this.IsActive(farm);

    /// <summary>
    /// A managed home must stand on the active farm, carry a plot tag and be a Farmhouse; tagged
    /// cabins fail this test.
    /// </summary>
    internal bool IsManagedHome(Building? building) =>
        building?.GetParentLocation() is Farm farm && this.IsActive(farm) &&
        building.modData.ContainsKey(this.PlotKey) &&
        string.Equals(building.buildingType.Value, "Farmhouse", StringComparison.OrdinalIgnoreCase);

    internal bool IsUnassignedHome(Building? building) =>
        this.IsManagedHome(building) && !this.homesteads.TryGetHomeProxyOwner(building, out _);

    // Try to repair a missing owner assignment before a main-farm farmhouse is used.
    internal bool TryReconcileHomeAssignment(Building? building, Farmer who)
    {
        // Only the host can repair. A farmhand skips the block below and only reads the assignment
        // again, so it stays unassigned until the host's state reaches it.
        if (!this.IsManagedHome(building))
            return false;
        if (this.homesteads.TryGetHomeProxyOwner(building!, out _))
            return true;

        if (Context.IsMainPlayer)
        {
            // Player assignments are refreshed before buildings are ensured, because
            // EnsureBuildings reads plot owners to set each house's owner.
            this.homesteads.EnsurePlayerAssignments();
            if (building?.GetParentLocation() is Farm farm)
                this.EnsureBuildings(farm);
        }

        bool assigned = this.homesteads.TryGetHomeProxyOwner(building!, out var owner);
        if (assigned)
            this.monitor.Log($"Reconciled main-farm farmhouse assignment to {owner!.Name} during interaction.", LogLevel.Info);
        else
            this.monitor.LogOnce($"Main-farm farmhouse at ({building!.tileX.Value}, {building.tileY.Value}) has no assigned player; allowing normal communal interaction.", LogLevel.Debug);
        return assigned;
    }

    // After loading, move a player who started in their homestead back to their main-farm plot.
    internal void ReturnPlayerToMainPlotAfterLoad()
    {
        // Deferred by 50 ms, so the check sees where the loaded player actually is. All conditions
        // are checked again inside, since the world may have changed by then.
        DelayedAction.functionAfterDelay(() =>
        {
            if (!Context.IsWorldReady || !this.IsActive() || Game1.player is null ||
                !this.homesteads.IsHomestead(Game1.player.currentLocation))
                return;
            var door = this.GetHomeArrival(Game1.player);
            this.monitor.Log($"Returning {Game1.player.Name} from their homestead startup location to main-farm plot {this.GetPlotIndex(Game1.player)}.", LogLevel.Info);
            Game1.warpFarmer("Farm", door.X, door.Y, false);
        }, 50);
    }

    internal void EnsureLayout()
    {
        // Runs for every player. Map-tile changes are local to each client, while warps, buildings
        // and the one-time setup are host-only.
        if (!Context.IsWorldReady || Game1.getFarm() is not Farm farm)
            return;

        if (!this.IsActive(farm))
        {
            // Off the stacked map, initial home shells that never got bound are pruned before the
            // tracking list is cleared.
            MainFarmHomeSlots.PruneUnboundInitialHomes(this.initialHomeShells.Value);
            this.initialHomeShells.Value.Clear();
            return;
        }
        this.initialHomeShells.Value.Clear();
        this.ConfigureSecretWoodsEntrance(Context.IsMainPlayer);
        if (!Context.IsMainPlayer)
            return;
        // Warps, spawn protection and buildings run on every call. Only the obstacle and growth
        // pass below is guarded by the stored setup version.
        this.ConfigureWarps(farm);
        ProtectNorthEntrances(farm);
        this.EnsureBuildings(farm);
        if (farm.modData.TryGetValue(this.SetupKey, out string? version) && version == MainFarmManager.SetupVersion)
            return;
        this.PlaceProgressionObstacles(farm);
        // Saves stamped with the earlier eight-plot versions get their existing trees spaced out
        // again; any other missing or old version only fills gaps.
        bool reflowPreviousStarterTrees = version is "EightPlots-1" or "EightPlots-2-DenseGrowth";
        this.ScatterStarterGrowth(farm, reflowPreviousStarterTrees);
        // The version is written only after both passes finish, so an exception before this line
        // leaves the setup to run again on the next call.
        farm.modData[this.SetupKey] = MainFarmManager.SetupVersion;
        monitor.Log($"Initialized all {MainFarmManager.PlotCount} main-farm plots with progression obstacles, debris, and mixed trees.", LogLevel.Info);
    }

    // Open the Woods return exit and lead it to plot 1's secret exit.
    private void ConfigureSecretWoodsEntrance(bool configureWarps)
    {
        // Only a Woods map exactly 90 by 75 on every layer is edited, so a resized or replaced
        // Woods map is left alone.
        GameLocation? woods = Game1.getLocationFromName("Woods");
        if (woods?.Map?.Layers.Count <= 0 || woods.Map.Layers.Any(layer => layer.LayerWidth != 90 || layer.LayerHeight != 75))
            return;

        xTile.Layers.Layer? buildings = woods.Map.GetLayer("Buildings");
        xTile.Layers.Layer? front = woods.Map.GetLayer("AlwaysFront");
        if (buildings is null)
            return;
        // Clears Buildings and AlwaysFront tiles at (67, 6) and (68, 6), which opens the two-tile
        // return path on every client.
        for (int x = 67; x <= 68; x++)
        {
            buildings.Tiles[x, SecretWoodsReturnExit.Y] = null;
            if (front is not null) front.Tiles[x, SecretWoodsReturnExit.Y] = null;
        }
        if (!configureWarps)
            return;

        // Old Farm warps on those two tiles are removed first, so repeated calls never stack
        // duplicate warps.
        woods.warps.RemoveWhere(warp => warp.Y == SecretWoodsReturnExit.Y && warp.X is 67 or 68 &&
            string.Equals(warp.TargetName, "Farm", StringComparison.OrdinalIgnoreCase));
        // Both warps land on plot 1's arrival at (15, 16). RedirectBeforeWarp moves players of
        // other plots to their own secret exit.
        Point arrival = GetSecretWoodsReturnArrival(1);
        woods.warps.Add(new Warp(67, SecretWoodsReturnExit.Y, "Farm", arrival.X, arrival.Y, false));
        woods.warps.Add(new Warp(68, SecretWoodsReturnExit.Y, "Farm", arrival.X, arrival.Y, false));
    }

    // Keep random spawns off every plot's north entrance area.
    private static void ProtectNorthEntrances(Farm farm)
    {
        // Marks local rows 1 through 6 and columns 29 through 31 of every plot as NoSpawn. For
        // plot 2 that is rows 19 through 24. Tiles with no Back tile are skipped.
        xTile.Layers.Layer? back = farm.Map?.GetLayer("Back");
        if (back is null) return;
        for (int plot = 1; plot <= PlotCount; plot++)
        {
            int rowTop = (plot - 1) * PlotHeight;
            for (int y = 1; y <= 6; y++)
                for (int x = 29; x <= 31; x++)
                    if (back.Tiles[x, y + rowTop] is { } tile)
                        tile.Properties["NoSpawn"] = "All";
        }
    }

    /// <summary>
    /// Clears every farm warp and rebuilds seven per plot: three two-tile pairs and the single east
    /// tile, 84 in total. Every plot's copy of an exit leads to the same destination tile.
    /// </summary>
    private void ConfigureWarps(Farm farm)
    {
        farm.warps.Clear();
        for (int plot = 1; plot <= PlotCount; plot++)
        {
            AddPair(farm, NorthExit, plot, true, "Backwoods", 14, 38);
            AddSingle(farm, EastExit, plot, "BusStop", 11, 23);
            AddPair(farm, SecretExit, plot, true, "Woods", SecretWoodsArrival.X, SecretWoodsArrival.Y);
            AddPair(farm, SouthExit, plot, true, "Forest", 69, 1);
        }
    }

    /// <summary>
    /// horizontal puts the second tile to the right, otherwise below. The north exit on plot 2
    /// gives (30, 21) and (31, 21).
    /// </summary>
    private static void AddPair(Farm farm, Point local, int plot, bool horizontal, string target, int targetX, int targetY)
    {
        var a = Offset(local.X, local.Y, plot);
        var b = horizontal ? new Point(a.X + 1, a.Y) : new Point(a.X, a.Y + 1);
        farm.warps.Add(new Warp(a.X, a.Y, target, targetX, targetY, false, false));
        farm.warps.Add(new Warp(b.X, b.Y, target, targetX, targetY, false, false));
    }

    private static void AddSingle(Farm farm, Point local, int plot, string target, int targetX, int targetY)
    {
        var p = Offset(local.X, local.Y, plot);
        farm.warps.Add(new Warp(p.X, p.Y, target, targetX, targetY, false, false));
    }

    /// <summary>
    /// Makes sure every plot has one tagged residence and one tagged shipping bin. Existing
    /// buildings are adopted before new ones are created, so a save keeps its original houses.
    /// </summary>
    private void EnsureBuildings(Farm farm)
    {
        for (int plot = 1; plot <= MainFarmManager.PlotCount; plot++)
        {
            var owner = this.FindPlotOwner(plot);
            var house = this.FindPlotResidence(farm, plot);
            // An untagged plot with a known owner first adopts an untagged residence of any kind
            // that this owner already owns.
            if (house is null && owner is not null)
            {
                house = farm.buildings.FirstOrDefault(building =>
                    !building.modData.ContainsKey(this.PlotKey) && MainFarmManager.IsResidence(building) &&
                    building.owner.Value == owner.UniqueMultiplayerID);
                // Plot 1 may also adopt any untagged Farmhouse, which lets the save's starting
                // farmhouse become plot 1's house.
                if (house is null && plot == 1)
                    house = farm.buildings.FirstOrDefault(building =>
                        !building.modData.ContainsKey(this.PlotKey) &&
                        string.Equals(building.buildingType.Value, "Farmhouse", StringComparison.OrdinalIgnoreCase));
                if (house is not null)
                    this.MoveAndMark(house, MainFarmManager.Offset(MainFarmManager.HouseOrigin.X, MainFarmManager.HouseOrigin.Y, plot), plot, farm);
            }
            // A plot still without a residence, whether it has an owner or not, gets a new
            // Farmhouse, so all twelve plots are always built.
            house ??= this.AddBuilding(farm, "Farmhouse", MainFarmManager.Offset(MainFarmManager.HouseOrigin.X, MainFarmManager.HouseOrigin.Y, plot), plot);
            MainFarmHomeSlots.Ensure(farm, house, owner, plot, this.PlotKey, null, null, null);
            // Both the building's owner field and the modData key follow the current owner. With
            // no owner, the field is set to 0 and the key removed, which clears a stale claim
            // after a move.
            if (owner is not null)
            {
                house.owner.Value = owner.UniqueMultiplayerID;
                house.modData[this.HomeOwnerKey] = owner.UniqueMultiplayerID.ToString();
            }
            else
            {
                house.owner.Value = 0;
                house.modData.Remove(this.HomeOwnerKey);
            }
            // Runs on every call, so a house adopted or moved in this pass has its interior exits
            // aimed at the new door.
            this.BindResidenceInteriorToMainFarm(house, farm);
            this.EnsureStarterFurniture(house);
            var bin = this.FindPlotBuilding(farm, plot, "Shipping Bin");
            // Only plot 1 may adopt an untagged shipping bin; every other plot gets a new one.
            if (bin is null && plot == 1)
            {
                bin = farm.buildings.FirstOrDefault(building =>
                    !building.modData.ContainsKey(this.PlotKey) &&
                    string.Equals(building.buildingType.Value, "Shipping Bin", StringComparison.OrdinalIgnoreCase));
                if (bin is not null)
                    this.MoveAndMark(bin, MainFarmManager.Offset(MainFarmManager.ShippingOrigin.X, MainFarmManager.ShippingOrigin.Y, plot), plot, farm);
            }
            bin ??= this.AddBuilding(farm, "Shipping Bin", MainFarmManager.Offset(MainFarmManager.ShippingOrigin.X, MainFarmManager.ShippingOrigin.Y, plot), plot);
            if (bin is not null) bin.modData[this.PlotKey] = plot.ToString();
        }

        // Order farmhand slots once every plot has its residence.
        MainFarmHomeSlots.OrderFreshAdmissionFarmhands();
    }

    // Point the residence interior's exits at its own door on the main farm.
    private void BindResidenceInteriorToMainFarm(Building residence, Farm mainFarm)
    {
        GameLocation? interior = residence.GetIndoors();
        if (interior is null)
            return;

        // The old parent name is read before it is overwritten below, because warps that pointed
        // at that old parent have to be rewritten too.
        string baseInterior = interior.parentLocationName.Value;
        Point door = residence.getPointForHumanDoor();
        foreach (Warp warp in interior.warps)
        {
            GameLocation? target = Game1.getLocationFromName(warp.TargetName);
            // Redirects warps that target the main farm, the previous parent or any Homestead, and
            // lands them one row below this residence's door. Warps to other places are kept.
            if (string.Equals(warp.TargetName, mainFarm.NameOrUniqueName, StringComparison.Ordinal) ||
                string.Equals(warp.TargetName, baseInterior, StringComparison.Ordinal) ||
                this.homesteads.IsHomestead(target))
            {
                warp.TargetName = mainFarm.NameOrUniqueName;
                warp.TargetX = door.X;
                warp.TargetY = door.Y + 1;
            }
        }

        residence.parentLocationName.Value = mainFarm.NameOrUniqueName;
        // Updates the interior's parent link from the new parentLocationName set just above, so
        // this call must come after it.
        residence.UpdateIndoorParent();
    }

    private void EnsureStarterFurniture(Building? building)
    {
        // Runs once per house and version, and returns early once the house's modData holds
        // StarterFurnitureVersion.
        if (building?.GetIndoors() is not FarmHouse house ||
            house.modData.TryGetValue(this.StarterFurnitureKey, out string? version) && version == StarterFurnitureVersion)
            return;

        // Furniture is added only when the house holds at most one piece, so a furnished home is
        // never filled again. The version is stamped either way.
        if (house.furniture.Count <= 1)
        {
            Furniture table = CreateStarterFurniture("1120", 5, 4);
            // The second item is set as the held object of the first, at the same tile, instead of
            // being placed on its own.
            table.heldObject.Value = CreateStarterFurniture("1364", 5, 4);
            house.furniture.Add(table);
            house.furniture.Add(CreateStarterFurniture("1376", 1, 10));
            house.furniture.Add(CreateStarterFurniture("0", 4, 4));
            house.furniture.Add(CreateStarterFurniture("1466", 1, 4));
            house.furniture.Add(CreateStarterFurniture("1614", 3, 1));
            house.furniture.Add(CreateStarterFurniture("1618", 6, 8));
            house.furniture.Add(CreateStarterFurniture("1602", 5, 1));
            house.furniture.Add(CreateStarterFurniture("1792", 8, 4));
            monitor.Log($"Restored standard starter furniture in {house.NameOrUniqueName}.", LogLevel.Info);
        }
        house.modData[this.StarterFurnitureKey] = StarterFurnitureVersion;
    }

    private static Furniture CreateStarterFurniture(string itemId, int x, int y)
    {
        // Builds the qualified furniture ID with the "(F)" prefix, places the item at its tile and
        // switches it on.
        var furniture = ItemRegistry.Create<Furniture>("(F)" + itemId);
        furniture.InitializeAtTile(new Vector2(x, y));
        furniture.isOn.Value = true;
        return furniture;
    }

    private Farmer? FindPlotOwner(int plot) => this.GetPlotOwner(plot);

    /// <summary>
    /// A Harmony prefix; returning false skips the game method. It is shared by
    /// CacheOffBasePatioArea and ReapplyBasePatioArea and skips them only on the active farm, so
    /// Homestead calls to ReapplyBasePatioArea still run.
    /// </summary>
    internal static bool BeforeFarmPatioCache(Farm __instance) =>
        Instance?.IsActive(__instance) != true;

    internal static bool BeforeMainFarmFeature(Farm __instance) =>
        Instance?.IsActive(__instance) != true;

    /// <summary>
    /// Moves the shrine position far outside the map, so lookups by that position find nothing on
    /// the stacked farm.
    /// </summary>
    internal static void AfterGrandpaShrinePosition(Farm __instance, ref Point __result)
    {
        if (Instance?.IsActive(__instance) == true)
            __result = new Point(-1000, -1000);
    }

    /// <summary>
    /// Three outcomes: the stacked main farm gets no patio, a Homestead keeps its base patio area
    /// with the fixed Homestead spot, and any other farm runs the game method.
    /// </summary>
    internal static bool BeforeFarmSpouseOutdoorArea(Farm __instance)
    {
        if (Instance == null)
            return true;
        if (Instance.IsActive(__instance))
        {
            __instance.spousePatioSpot = Point.Zero;
            return false;
        }
        if (Instance.homesteads.IsHomestead(__instance))
        {
            __instance.ReapplyBasePatioArea();
            __instance.mapSpouseAreaCorner = null;
            __instance.spousePatioSpot = HomesteadManager.HomesteadSpouseActivitySpot;
            return false;
        }
        return true;
    }

    internal static bool BeforeFarmUpdatePatio(Farm __instance)
    {
        if (Instance == null)
            return true;
        if (Instance.IsActive(__instance))
        {
            // The shared main farm has no spouse patio.
            __instance.spousePatioSpot = Point.Zero;
            return false;
        }
        if (Instance.homesteads.IsHomestead(__instance))
        {
            __instance.ReapplyBasePatioArea();
            __instance.mapSpouseAreaCorner = null;
            __instance.spousePatioSpot = HomesteadManager.HomesteadSpouseActivitySpot;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Applies only while the stacked farm is active. A spouse whose married player owns a
    /// Homestead is warped to that farm's patio spot instead of starting the game's outdoor
    /// activity.
    /// </summary>
    internal static bool BeforeSpousePatioActivity(NPC __instance)
    {
        if (Instance?.IsActive() != true)
            return true;
        Farmer? spouse = __instance.getSpouse();
        if (spouse is null) return true;
        if (Instance.homesteads.GetOwnedHomestead(spouse) is not Farm owned) return true;
        Point spot = owned.spousePatioSpot;
        Game1.warpCharacter(__instance, owned.NameOrUniqueName, spot);
        // Clears pending marriage dialogue and queues the patio line for this NPC, because
        // skipping the original also skips its dialogue setup.
        __instance.currentMarriageDialogue.Clear();
        __instance.addMarriageDialogue("MarriageDialogue", $"patio_{__instance.Name}", false);
        __instance.shouldPlaySpousePatioAnimation.Value = true;
        return false;
    }

    // A hollow log on a main-farm secret exit needs at least a gold axe.
    internal static bool BeforeResourceClumpTool(ResourceClump __instance, Tool? t, Vector2 tileLocation, ref bool __result)
    {
        // Only axes with UpgradeLevel 0 through 2 are stopped at a managed hollow log. Every other
        // tool, and every other clump, reaches the game method.
        if (Instance?.IsSecretLog(__instance, tileLocation) != true ||
            t is not Axe { UpgradeLevel: < 3 })
            return true;
        __instance.Location?.playSound("axe", tileLocation);
        Game1.drawObjectDialogue("A gold axe is required to break this hollow log.");
        Game1.player.jitterStrength = 1f;
        // __result false plus a false return tells the game the tool did nothing, so the log takes
        // no damage.
        __result = false;
        return false;
    }

    /// <summary>
    /// True only when the player's modData holds the doorway flag with the text "True", in any
    /// case. A null player or missing key gives false.
    /// </summary>
    internal static bool HasUnlockedPersonalFarmEventDestination(Farmer player) =>
        player?.modData is not null &&
        player.modData.TryGetValue(DoorwayUpgradeModDataKey, out string? value) &&
        string.Equals(value, bool.TrueString, StringComparison.OrdinalIgnoreCase);

    internal static bool IsPetAdoptionEvent(string eventId) =>
        eventId is CatAdoptionEventId or DogAdoptionEventId;

    // Pet adoption and the cave choice run only on a player's own Homestead.
    internal static bool IsHomesteadOnlyEvent(string eventId) =>
        IsPetAdoptionEvent(eventId) || eventId == DemetriusCaveEventId;

    /// <summary>
    /// Copies every Farm event entry. Only keys whose first precondition is a Homestead-only event
    /// ID lose their bare "H" token; all others are joined again unchanged. With the cave ID as the
    /// first token, "id/H/x" becomes "id/x". If two rewritten keys are equal, the later entry wins.
    /// </summary>
    internal static Dictionary<string, string> BuildPersonalFarmEventTable(IDictionary<string, string> source)
    {
        var table = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, value) in source)
        {
            string[] conditions = StardewValley.Event.SplitPreconditions(key);
            // Homestead copies of these events drop the "H" precondition.
            if (conditions.Length > 0 && IsHomesteadOnlyEvent(conditions[0]))
                conditions = conditions.Where(condition => condition != "H").ToArray();
            table[string.Join('/', conditions)] = value;
        }
        return table;
    }

    /// <summary>
    /// Farm event table changes map to the twelve names Data/Events/Homestead1 through Homestead12;
    /// any other name maps to none.
    /// </summary>
    internal static IReadOnlyList<string> GetDependentHomesteadEventAssets(string invalidatedAssetName)
    {
        if (!string.Equals(invalidatedAssetName.Replace('\\', '/'), FarmEventsAsset, StringComparison.OrdinalIgnoreCase))
            return Array.Empty<string>();
        return Enumerable.Range(1, PlotCount)
            .Select(index => $"{HomesteadEventsPrefix}{index}")
            .ToArray();
    }

    // Grant the Furnace recipe to a local player who has seen Clint's event but lacks it.
    internal static bool ReconcileClintFurnaceReward(Farmer player)
    {
        // Returns true only when the recipe is added here. A null or remote player, an unseen
        // event or an existing recipe give false.
        if (player is null || !player.IsLocalPlayer ||
            !player.eventsSeen.Contains(ClintFurnaceEventId) ||
            player.craftingRecipes.ContainsKey("Furnace"))
            return false;
        // The recipe is added with 0 times crafted.
        player.craftingRecipes.TryAdd("Furnace", 0);
        return player.craftingRecipes.ContainsKey("Furnace");
    }

    /// <summary>
    /// Returns false only to block an event. A null or empty precondition, a non-farm location or
    /// an inactive stacked farm always allow it.
    /// </summary>
    internal bool CanSelectPersonalFarmEvent(GameLocation location, string? precondition)
    {
        if (location is not Farm || !this.IsActive(Game1.getFarm()) || string.IsNullOrEmpty(precondition))
            return true;
        string[] conditions = StardewValley.Event.SplitPreconditions(precondition);
        if (conditions.Length == 0) return true;
        string id = conditions[0];
        // These two IDs are always allowed, wherever they run.
        if (id is "558291" or "558292") return true;
        // On the shared farm itself, only the Homestead-only events are blocked.
        if (location == Game1.getFarm()) return !IsHomesteadOnlyEvent(id);
        if (!this.homesteads.IsHomestead(location)) return true;
        // On a Homestead, farm events need the local player to have the doorway flag and to own
        // that Homestead. The owner ID is compared as invariant-culture text.
        return Game1.player is not null &&
            HasUnlockedPersonalFarmEventDestination(Game1.player) &&
            this.homesteads.GetOwnerId(location) == Game1.player.UniqueMultiplayerID.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Replaces the game's pet-naming host action while the stacked farm is active. It always
    /// returns false there, so a rejected request never falls back to the original.
    /// </summary>
    internal static bool BeforeHostActionNamePet(Farmer? who, System.IO.BinaryReader reader)
    {
        if (Instance?.IsActive() != true)
            return true;
        // The name is read from the message before any check, so the payload is consumed even when
        // the request is rejected.
        string name = reader.ReadString();
        if (who is null || !HasUnlockedPersonalFarmEventDestination(who) ||
            Instance.homesteads.GetOwnedHomestead(who) is not Farm owned ||
            Instance.homesteads.GetOwnerId(owned) != who.UniqueMultiplayerID.ToString(System.Globalization.CultureInfo.InvariantCulture))
        {
            Instance.monitor.Log("Rejected a starter-pet naming request without an unlocked owned Homestead.", LogLevel.Warn);
            return false;
        }

        // Uses the first pet bowl on the owner's Homestead that has no pet yet; bowls on the
        // shared farm are never used.
        PetBowl? bowl = owned.buildings.OfType<PetBowl>().FirstOrDefault(candidate => !candidate.HasPet());
        if (bowl is null)
        {
            Instance.monitor.Log($"Rejected {who.Name}'s starter-pet request because {owned.NameOrUniqueName} has no free pet bowl.", LogLevel.Warn);
            return false;
        }
        var pet = new StardewValley.Characters.Pet(0, 0, who.whichPetBreed, who.whichPetType) { Name = name, displayName = name, currentLocation = owned };
        var spot = bowl.GetPetSpot();
        // Converts the bowl's tile spot to pixels at 64 per tile, so spot (50, 10) becomes (3200,
        // 640).
        pet.Position = new Vector2(spot.X * Game1.tileSize, spot.Y * Game1.tileSize);
        owned.characters.Add(pet);
        bowl.AssignPet(pet);
        who.autoGenerateActiveDialogueEvent("gotPet", 4);
        Instance.monitor.Log($"Placed {who.Name}'s starter {who.whichPetType} on {owned.NameOrUniqueName}.", LogLevel.Info);
        return false;
    }

    internal static bool BeforeHostActionChooseCave(Farmer? who, System.IO.BinaryReader reader)
    {
        if (Instance?.IsActive() != true)
            return true;
        // The choice is read before it is checked, and the original never runs while the farm is
        // active, even when the choice is rejected.
        int choice = reader.ReadInt32();
        if (!Instance.homesteads.TrySetCaveChoiceFromEvent(who, choice))
            Instance.monitor.Log("Rejected a Demetrius cave-choice request without an unlocked, unconfigured owned Homestead cave.", LogLevel.Warn);
        return false;
    }

    /// <summary>
    /// A "-1" result marks the precondition as failed, which is how CanSelectPersonalFarmEvent's
    /// false blocks the event. Otherwise the game's own check runs.
    /// </summary>
    internal static bool BeforeCheckEventPrecondition(GameLocation __instance, string precondition, ref string __result)
    {
        if (Instance?.CanSelectPersonalFarmEvent(__instance, precondition) == false)
        {
            __result = "-1";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Host-only. The new move is appended to the stored queue and the whole queue is projected,
    /// and the queue is written only if that projection succeeds, so a bad request never changes
    /// the stored queue.
    /// </summary>
    internal bool TryQueuePlotMove(Farmer player, int targetPlot, out string message)
    {
        message = "";
        if (!Context.IsWorldReady || !Context.IsMainPlayer || player is null || Game1.MasterPlayer is null)
        {
            message = "qf_moveplot requires the host to load a save.";
            return false;
        }

        var farm = Game1.getFarm();
        if (farm is null || !this.IsActive(farm))
        {
            message = "qf_moveplot requires the Quantum Homestead Farm map.";
            return false;
        }
        if (!TryReadPendingPlotMoves(out var pending, out string error))
        {
            message = error;
            return false;
        }
        // At most 64 moves may be stored; the 65th request is refused before projection.
        if (pending.Count >= PlotMoveQueuePolicy.MaximumMoves)
        {
            message = "The overnight plot queue is limited to 64 moves.";
            return false;
        }

        pending.Add(new(player.UniqueMultiplayerID, targetPlot));
        if (!TryProjectPendingPlotMoves(pending, out var projected, out error))
        {
            message = error;
            return false;
        }
        // The last projected entry is the request just added; its source plot and target owner
        // reflect every earlier queued move.
        var latest = projected[^1];
        var target = latest.TargetPlayerId is not null ?
            FindSavedPlayer(latest.TargetPlayerId.Value) : null;
        WritePendingPlotMoves(pending);
        // Do not touch map or live player state until the overnight transition.
        message = target is null
            ? $"Queued move {pending.Count}: {player.Name}'s owned Main Farm plot area moves from {latest.SourcePlot} to empty plot {targetPlot} overnight."
            : $"Queued move {pending.Count}: {player.Name} ({latest.SourcePlot}) ↔ {target.Name} ({targetPlot}) overnight.";
        return true;
    }

    /// <summary>
    /// Previews a move like TryQueuePlotMove without writing anything. The parsed list is a fresh
    /// copy, so appending to it leaves the stored queue alone.
    /// </summary>
    internal bool TryDescribeProjectedPlotMove(
        Farmer player,
        int targetPlot,
        out int sourcePlot,
        out Farmer? targetOwner,
        out string error)
    {
        sourcePlot = 0;
        targetOwner = null;
        if (!TryReadPendingPlotMoves(out var pending, out error))
            return false;

        pending.Add(new(player.UniqueMultiplayerID, targetPlot));
        if (!TryProjectPendingPlotMoves(pending, out var projected, out error))
            return false;

        var latest = projected[^1];
        sourcePlot = latest.SourcePlot;
        targetOwner = latest.TargetPlayerId.HasValue
            ? FindSavedPlayer(latest.TargetPlayerId.Value)
            : null;
        return true;
    }

    internal bool TryCancelPendingPlotMove(out string message)
    {
        if (!Context.IsWorldReady || !Context.IsMainPlayer || Game1.MasterPlayer is null)
        {
            message = "qf_moveplot requires the host to load a save.";
            return false;
        }

        // Cancelling drops the whole queue; single moves cannot be removed.
        bool removed = Game1.MasterPlayer.modData.Remove(PendingPlotMoveModDataKey);
        message = removed ? "Cancelled all queued Main Farm plot moves." : "No Main Farm plot moves are queued.";
        return removed;
    }

    /// <summary>
    /// Projects the stored queue and prints one numbered line per move, or the parse or projection
    /// error when either fails.
    /// </summary>
    internal string GetPendingPlotMoveStatus()
    {
        if (!TryReadPendingPlotMoves(out var pending, out string error))
            return error;
        if (pending.Count == 0)
            return "No Main Farm plot moves are queued.";
        if (!TryProjectPendingPlotMoves(pending, out var projected, out error))
            return error;
        string[] lines = projected.Select((move, index) =>
        {
            var player = FindSavedPlayer(move.PlayerId);
            var target = move.TargetPlayerId is long targetId ? FindSavedPlayer(targetId) : null;
            return target is null
                ? $"  {index + 1}. {player!.Name} moves from {move.SourcePlot} to empty plot {move.TargetPlot}."
                : $"  {index + 1}. {player!.Name} ({move.SourcePlot}) ↔ {target.Name} ({move.TargetPlot}).";
        }).ToArray();
        return $"{projected.Count} Main Farm plot move(s) queued for the next overnight transition:{Environment.NewLine}" +
            string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Applies moves in queue order, each against the live plot state left by the one before. The
    /// first failure stops the loop, and it and all later moves stay queued.
    /// </summary>
    internal void ApplyPendingPlotMoveOvernight()
    {
        if (!Context.IsWorldReady || !Context.IsMainPlayer || Game1.MasterPlayer is null ||
            !Game1.MasterPlayer.modData.ContainsKey(PendingPlotMoveModDataKey))
            return;
        if (!TryReadPendingPlotMoves(out var pending, out string error))
        {
            monitor.Log("Queued Main Farm plot moves were not applied: " + error, LogLevel.Error);
            return;
        }
        var farm = Game1.getFarm();
        if (farm is null || !this.IsActive(farm))
        {
            monitor.Log("Queued Main Farm plot move was not applied because this isn't the Quantum Homestead Farm map.", LogLevel.Error);
            return;
        }

        int applied = 0;
        foreach (var move in pending)
        {
            var player = FindSavedPlayer(move.PlayerId);
            // The source plot is read live instead of taken from the projection, so earlier moves
            // in this same loop are taken into account.
            int sourcePlot = player is null ? 0 : this.GetPlotIndex(player);
            var target = this.GetPlotOwner(move.TargetPlot);
            // Checked by PlotMovePolicy; a move whose source already equals its target is reported
            // as already in that plot.
            if (player is null || !PlotMovePolicy.IsValidMove(sourcePlot, move.TargetPlot, PlotCount))
            {
                error = player is null
                    ? $"saved player {move.PlayerId} is no longer available"
                    : $"{player.Name} is already in plot {move.TargetPlot}";
                monitor.Log($"Queued Main Farm plot move {applied + 1} was not applied: {error}. It and all later moves remain queued.", LogLevel.Error);
                break;
            }
            if (!this.TrySwapPlotState(farm, sourcePlot, move.TargetPlot, out error))
            {
                monitor.Log($"Queued Main Farm plot move {applied + 1} ({sourcePlot} ↔ {move.TargetPlot}) was not applied: {error} It and all later moves remain queued.", LogLevel.Error);
                break;
            }
            // Assignments change only after the plot state swap succeeds; the target plot's
            // previous owner, if any, takes the source plot.
            SetPlotAssignment(player, move.TargetPlot);
            if (target is not null)
                SetPlotAssignment(target, sourcePlot);
            applied++;
            // The remaining queue is saved after every move, so an interruption never reapplies a
            // move that is already done.
            WritePendingPlotMoves(pending.Skip(applied));
            monitor.Log(target is null
                ? $"Applied queued move {applied}/{pending.Count}: moved {player.Name}'s owned Main Farm plot area from {sourcePlot} to {move.TargetPlot}."
                : $"Applied queued move {applied}/{pending.Count}: {player.Name} ({sourcePlot}) ↔ {target.Name} ({move.TargetPlot}).",
                LogLevel.Info);
        }
        // After any move, the layout is ensured again so house owners, interior warps and tags
        // match the new assignments.
        if (applied > 0) this.EnsureLayout();
    }

    private bool TryReadPendingPlotMoves(out List<PlotMoveRequest> requests, out string error)
    {
        // A missing key is an empty queue and a success, with no error. A stored value that fails
        // to parse keeps its error, with the cancel hint appended.
        if (Game1.MasterPlayer is null ||
            !Game1.MasterPlayer.modData.TryGetValue(PendingPlotMoveModDataKey, out string? stored))
        {
            requests = new();
            error = null!;
            return true;
        }
        bool valid = PlotMoveQueuePolicy.TryParse(stored, PlotCount, out requests, out error);
        if (!valid) error += "; cancel it with 'qf_moveplot cancel'";
        return valid;
    }

    private bool TryProjectPendingPlotMoves(
        IEnumerable<PlotMoveRequest> requests,
        out List<ProjectedPlotMove> projected,
        out string error)
    {
        // Resolve every saved player's current plot the same way as the overnight move.
        var assignments = Game1.getAllFarmers()
            .Where(player => player is not null && !player.isUnclaimedFarmhand)
            .GroupBy(player => player.UniqueMultiplayerID)
            .ToDictionary(group => group.Key, group => GetPlotIndex(group.First()));
        return PlotMoveQueuePolicy.TryProject(
            assignments, requests, PlotCount, out projected, out _, out error);
    }

    private static void WritePendingPlotMoves(IEnumerable<PlotMoveRequest> requests)
    {
        var list = requests.ToList();
        // An empty queue removes the key, so ApplyPendingPlotMoveOvernight's ContainsKey check
        // returns early.
        if (list.Count == 0)
        {
            Game1.MasterPlayer.modData.Remove(PendingPlotMoveModDataKey);
            return;
        }
        Game1.MasterPlayer.modData[PendingPlotMoveModDataKey] = PlotMoveQueuePolicy.Serialize(list);
    }

    /// <summary>
    /// Unclaimed farmhand slots are ignored, so a queued ID for an empty cabin resolves to null.
    /// </summary>
    private static Farmer? FindSavedPlayer(long id) =>
        Game1.getAllFarmers().Where(player => player is not null && !player.isUnclaimedFarmhand)
            .FirstOrDefault(player => player.UniqueMultiplayerID == id);

    private static void SetPlotAssignment(Farmer farmer, int plot) =>
        MainFarmPlotAssignment.Set(farmer, plot);

    /// <summary>
    /// Passes the plot geometry and plot tag key, so the mover swaps whole 18-row strips between
    /// columns 5 and 38.
    /// </summary>
    internal bool TrySwapPlotState(Farm farm, int source, int target, out string error) =>
        MainFarmPlotStateMover.TrySwap(farm, source, target, PlotHeight, PlotLeft, PlotRightExclusive, this.PlotKey, Game1.getAllFarmers(), out error);

    /// <summary>
    /// Changes the warp target through its ref parameters before the game warps. Only the local
    /// player on the active farm is affected, and the first matching case wins.
    /// </summary>
    internal void RedirectBeforeWarp(ref LocationRequest warpTargetLocation, ref int warpTargetX, ref int warpTargetY)
    {
        if (!Context.IsWorldReady || Game1.player is null || !this.IsActive())
            return;

        // A return-home warp to the farm always lands one row below the player's own plot door.
        if (OwnedWarpPatcher.IsReturningHome &&
            string.Equals(warpTargetLocation?.Name, "Farm", StringComparison.OrdinalIgnoreCase))
        {
            Point home = this.GetHomeArrival(Game1.player);
            warpTargetX = home.X;
            warpTargetY = home.Y;
            return;
        }
        // All remaining cases apply only to the door request the patcher is currently handling.
        if (!OwnedWarpPatcher.IsCurrentDoorRequest(warpTargetLocation, warpTargetX, warpTargetY))
            return;

        string origin = Game1.player.currentLocation?.NameOrUniqueName ?? "";
        string target = warpTargetLocation?.Name ?? "";
        int plot = this.GetPlotIndex(Game1.player);
        // Leaving the Woods for the farm lands at the player's own secret exit, not plot 1's,
        // where the shared Woods warp points.
        if (IsSecretWoodsNorthReturn(origin, target))
        {
            Point arrival = GetSecretWoodsReturnArrival(plot);
            warpTargetX = arrival.X;
            warpTargetY = arrival.Y;
            return;
        }
        if (!string.Equals(target, "Farm", StringComparison.OrdinalIgnoreCase))
            return;

        // Coming from the shed's outside map lands at the player's own door.
        if (IsGrandpasShedOutside(origin))
        {
            Point home = this.GetHomeArrival(Game1.player);
            warpTargetX = home.X;
            warpTargetY = home.Y;
            return;
        }

        // Each outside map lands one tile inside the plot's matching exit. On plot 4, the Forest
        // gives (30, 70), from (30, 16) plus 54 rows.
        Point? exit = origin switch
        {
            "Backwoods" => Offset(NorthExit.X, NorthExit.Y + 1, plot),
            "BusStop" => Offset(EastExit.X - 1, EastExit.Y, plot),
            "Forest" => Offset(SouthExit.X, SouthExit.Y - 1, plot),
            _ => null
        };
        if (exit is Point destination)
        {
            warpTargetX = destination.X;
            warpTargetY = destination.Y;
        }
    }

    internal static bool IsSecretWoodsNorthReturn(string origin, string target) =>
        string.Equals(origin, "Woods", StringComparison.OrdinalIgnoreCase) &&
        string.Equals(target, "Farm", StringComparison.OrdinalIgnoreCase);

    internal static bool IsGrandpasShedOutside(string origin) =>
        string.Equals(origin, "Custom_GrandpasShedOutside", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(origin, "GrandpasShedOutside", StringComparison.OrdinalIgnoreCase);

    internal static bool IsGrandpasShedInterior(string? locationName) =>
        string.Equals(locationName, "Custom_GrandpasShed", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(locationName, "GrandpasShed", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(locationName, "Custom_GrandpasShedRuins", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(locationName, "GrandpasShedRuins", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Rewrites only these two exact actions, ignoring case: farm tile (18, 22) maps to (22, 17)
    /// and (19, 22) to (23, 17) on the shed's outside map. Anything else is returned unchanged.
    /// </summary>
    internal static string RestoreDetachedGrandpasShedExitAction(string action)
    {
        if (string.Equals(action, "LoadMap Farm 18 22", StringComparison.OrdinalIgnoreCase))
            return "LoadMap Custom_GrandpasShedOutside 22 17";
        if (string.Equals(action, "LoadMap Farm 19 22", StringComparison.OrdinalIgnoreCase))
            return "LoadMap Custom_GrandpasShedOutside 23 17";
        return action;
    }

    internal Farmer? GetPlotOwner(int plot) =>
        MainFarmPlotAssignment.FindOwner(Game1.getAllFarmers(), plot);


    /// <summary>
    /// Matches the plot tag as decimal text and the building type ignoring case, and returns the
    /// first match.
    /// </summary>
    private Building? FindPlotBuilding(Farm farm, int plot, string type) => farm.buildings.FirstOrDefault(building =>
        building.modData.TryGetValue(this.PlotKey, out string? value) && value == plot.ToString() &&
        string.Equals(building.buildingType.Value, type, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Accepts a Farmhouse or a Cabin tagged for this plot, so a tagged cabin also counts as the
    /// plot's residence.
    /// </summary>
    private Building? FindPlotResidence(Farm farm, int plot) => farm.buildings.FirstOrDefault(building =>
        building.modData.TryGetValue(this.PlotKey, out string? value) && value == plot.ToString() &&
        MainFarmManager.IsResidence(building));

    private static bool IsResidence(Building? building) =>
        string.Equals(building?.buildingType.Value, "Farmhouse", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(building?.buildingType.Value, "Cabin", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Moves the building, re-parents it to the farm and tags it. UpdateIndoorParent comes last so
    /// the interior sees the new parent name.
    /// </summary>
    private void MoveAndMark(Building building, Point tile, int plot, Farm farm)
    {
        building.tileX.Value = tile.X;
        building.tileY.Value = tile.Y;
        building.parentLocationName.Value = farm.NameOrUniqueName;
        building.modData[this.PlotKey] = plot.ToString();
        building.UpdateIndoorParent();
    }

    /// <summary>
    /// Zero construction and upgrade days make the building finished at once. It is added to the
    /// farm before load runs, so load sees its final parent.
    /// </summary>
    private Building AddBuilding(Farm farm, string type, Point tile, int plot)
    {
        var building = Building.CreateInstanceFromId(type, new Vector2(tile.X, tile.Y));
        building.daysOfConstructionLeft.Value = 0;
        building.daysUntilUpgrade.Value = 0;
        building.parentLocationName.Value = farm.NameOrUniqueName;
        building.modData[this.PlotKey] = plot.ToString();
        farm.buildings.Add(building);
        building.UpdateIndoorParent();
        building.load();
        return building;
    }

    /// <summary>
    /// Runs only in the one-time setup. Each plot is reset to one hollow log at local (15, 15) and
    /// four clumps each of indexes 672 and 600.
    /// </summary>
    private void PlaceProgressionObstacles(Farm farm)
    {
        for (int plot = 1; plot <= MainFarmManager.PlotCount; plot++)
        {
            // Reset each plot's hollow log and its two groups of resource clumps to fixed spots.
            MainFarmManager.RemoveManagedClumps(farm, plot, 602, new Rectangle(14, 14, 4, 4));
            MainFarmManager.RemoveManagedClumps(farm, plot, 672, new Rectangle(31, 3, 7, 7));
            MainFarmManager.RemoveManagedClumps(farm, plot, 600, new Rectangle(31, 11, 7, 7));

            MainFarmManager.AddClump(farm, 602, MainFarmManager.Offset(15, 15, plot));
            foreach (var tree in new[] { new Point(32,3), new Point(35,3), new Point(32,7), new Point(35,7) })
                MainFarmManager.AddClump(farm, 672, MainFarmManager.Offset(tree.X, tree.Y, plot));
            foreach (var rock in new[] { new Point(31,11), new Point(35,11), new Point(31,15), new Point(35,15) })
                MainFarmManager.AddClump(farm, 600, MainFarmManager.Offset(rock.X, rock.Y, plot));
        }
    }

    private static void RemoveManagedClumps(Farm farm, int plot, int index, Rectangle localArea)
    {
        Rectangle area = new(localArea.X, localArea.Y + (plot - 1) * PlotHeight, localArea.Width, localArea.Height);
        foreach (var clump in farm.resourceClumps.Where(clump => clump.parentSheetIndex.Value == index && area.Contains(clump.Tile.ToPoint())).ToList())
            farm.resourceClumps.Remove(clump);
    }

    private static void AddClump(Farm farm, int index, Point tile)
    {
        // A clump with the same index already on that tile prevents a duplicate, and every new
        // clump is 2 by 2.
        if (farm.resourceClumps.Any(clump => clump.parentSheetIndex.Value == index && clump.Tile == new Vector2(tile.X, tile.Y))) return;
        farm.resourceClumps.Add(new ResourceClump(index, 2, 2, new Vector2(tile.X, tile.Y)));
    }

    // Fill each plot up to a fixed number of mature trees and debris, in a per-plot random order.
    private void ScatterStarterGrowth(Farm farm, bool reflowPreviousStarterTrees)
    {
        string[] allowed = new[] { Tree.bushyTree, Tree.leafyTree, Tree.pineTree };
        string[] debris = new[] { "(O)294", "(O)295", "(O)343", "(O)450" };
        for (int plot = 1; plot <= MainFarmManager.PlotCount; plot++)
        {
            // The seed depends on the game ID and the plot, so one save always gets the same order
            // for a plot while plots differ from one another.
            var random = Utility.CreateRandom(Game1.uniqueIDForThisGame, plot * 7919);
            ClearReservedStarterGrowth(farm, plot, debris);
            NormalizeExistingStarterTrees(farm, plot, allowed, reflowPreviousStarterTrees);
            // Candidates are local rows 1 through 16 and columns 1 through 36 that are not
            // reserved and are clear, in random order.
            var candidates = Enumerable.Range(1, 16)
                .SelectMany(y => Enumerable.Range(1, 36).Select(x => new Vector2(x, y + (plot - 1) * MainFarmManager.PlotHeight)))
                .Where(tile => !MainFarmManager.IsReserved(tile, plot) && MainFarmManager.IsClear(farm, tile))
                .OrderBy(tile => random.Next()).ToList();

            int trees = farm.terrainFeatures.Pairs
                .Where(pair => MainFarmManager.IsInGrowthArea(pair.Key, plot) && pair.Value is Tree)
                .Count();
            int treesToAdd = Math.Max(0, StarterTreeCountPerPlot - trees);
            for (int i = 0; i < treesToAdd && candidates.Count > 0; i++)
            {
                // The first candidate with no tree on or around it is taken; if every candidate
                // has one, the first is used anyway.
                int index = candidates.FindIndex(tile => !MainFarmManager.HasAdjacentTree(farm, tile));
                if (index < 0) index = 0;
                Vector2 tile = candidates[index];
                candidates.RemoveAt(index);
                // Types cycle through the allowed list starting from the existing count. With 46
                // trees, 2 are added, as types "2" and "3", at growth stage 5.
                farm.terrainFeatures[tile] = new Tree(allowed[(trees + i) % allowed.Length], Tree.treeStage);
            }

            int debrisCount = farm.objects.Pairs
                .Where(pair => MainFarmManager.IsInGrowthArea(pair.Key, plot) && debris.Contains(pair.Value.QualifiedItemId))
                .Count();
            int debrisToAdd = Math.Max(0, StarterDebrisCountPerPlot - debrisCount);
            // Leftover candidates are checked again, though tiles taken by new trees were already
            // removed from the list. Each debris object is chosen by the same seeded random.
            foreach (var tile in candidates.Where(tile => MainFarmManager.IsClear(farm, tile)).Take(debrisToAdd))
                farm.objects[tile] = ItemRegistry.Create<StardewValley.Object>(debris[random.Next(debris.Length)]);
        }
    }

    /// <summary>
    /// Fills the plots back up to their quotas without reflow and without touching the stored setup
    /// version.
    /// </summary>
    internal void RestoreStarterGrowthForValidation(Farm farm)
    {
        if (farm is null || !IsActive(farm)) return;
        ScatterStarterGrowth(farm, false);
        monitor.Log("Restored any consumed starter trees or debris before validating the destructive main-farm fixture.", LogLevel.Debug);
    }

    private static void ClearReservedStarterGrowth(Farm farm, int plot, string[] debrisIds)
    {
        // Keys are copied to a list first, because removing from the collection while enumerating
        // it would fail.
        foreach (var tile in farm.terrainFeatures.Pairs
            .Where(pair => pair.Value is Tree && IsReserved(pair.Key, plot)).Select(pair => pair.Key).ToList())
            farm.terrainFeatures.Remove(tile);
        foreach (var tile in farm.objects.Pairs
            .Where(pair => debrisIds.Contains(pair.Value.QualifiedItemId) && IsReserved(pair.Key, plot)).Select(pair => pair.Key).ToList())
            farm.objects.Remove(tile);
    }

    private static void NormalizeExistingStarterTrees(Farm farm, int plot, string[] allowedTypes, bool reflowPreviousStarterTrees)
    {
        // Trees are visited top to bottom, then left to right, so during a reflow the first tree
        // in that order wins over its neighbours.
        List<Vector2> acceptedTrees = new();
        foreach (var pair in farm.terrainFeatures.Pairs
            .Where(pair => MainFarmManager.IsInGrowthArea(pair.Key, plot) && pair.Value is Tree)
            .OrderBy(pair => pair.Key.Y).ThenBy(pair => pair.Key.X))
        {
            Tree tree = (Tree)pair.Value;
            // Without a reflow, every starter tree is grown to maturity.
            if (!reflowPreviousStarterTrees && tree.growthStage.Value < Tree.treeStage)
                tree.growthStage.Value = Tree.treeStage;
            // On a reflow, mature trees next to an already accepted tree are removed.
            if (reflowPreviousStarterTrees && tree.growthStage.Value >= Tree.treeStage &&
                !farm.objects.ContainsKey(pair.Key) &&
                acceptedTrees.Any(accepted => Math.Abs(pair.Key.X - accepted.X) <= 1 && Math.Abs(pair.Key.Y - accepted.Y) <= 1))
                farm.terrainFeatures.Remove(pair.Key);
            else
            {
                if (reflowPreviousStarterTrees && tree.growthStage.Value >= Tree.treeStage &&
                    !farm.objects.ContainsKey(pair.Key) && !allowedTypes.Contains(tree.treeType.Value))
                {
                    // Replacement types come from the tile and plot. Tile (10, 40) on plot 3 gives
                    // 310 + 680 + 3 = 993, and 993 % 3 = 0, so type "1".
                    int replacement = ((int)pair.Key.X * 31 + (int)pair.Key.Y * 17 + plot) % allowedTypes.Length;
                    farm.terrainFeatures[pair.Key] = new Tree(allowedTypes[replacement], tree.growthStage.Value);
                }
                acceptedTrees.Add(pair.Key);
            }
        }
    }

    /// <summary>
    /// The 3 by 3 test includes the tile itself, so a tree already on the tile also counts.
    /// </summary>
    private static bool HasAdjacentTree(Farm farm, Vector2 tile) =>
        farm.terrainFeatures.Pairs.Any(pair => pair.Value is Tree && Math.Abs(pair.Key.X - tile.X) <= 1 && Math.Abs(pair.Key.Y - tile.Y) <= 1);

    /// <summary>
    /// Local y is the tile's row minus the plot's first row. Tile (5, 37) on plot 3 is local row 1
    /// and counts when not reserved.
    /// </summary>
    private static bool IsInGrowthArea(Vector2 tile, int plot)
    {
        int local = (int)tile.Y - (plot - 1) * MainFarmManager.PlotHeight;
        return tile.X is >= 1 and <= 36 && local is >= 1 and <= 16 &&
            !IsReserved(tile, plot);
    }

    /// <summary>
    /// A tile is clear only if it is on the map, placeable under every collision mask, free of
    /// objects and terrain features, and not under any resource clump's width and height.
    /// </summary>
    private static bool IsClear(Farm farm, Vector2 tile) => farm.isTileOnMap(tile) &&
        farm.CanItemBePlacedHere(tile, collisionMask: CollisionMask.All) &&
        !farm.objects.ContainsKey(tile) && !farm.terrainFeatures.ContainsKey(tile) &&
        !farm.resourceClumps.Any(clump => new Rectangle(
            Convert.ToInt32(clump.Tile.X), Convert.ToInt32(clump.Tile.Y),
            clump.width.Value, clump.height.Value).Contains((int)tile.X, (int)tile.Y));

    /// <summary>
    /// Rectangle bounds exclude the right and bottom edges, so the areas are x 10 to 13 by y 8 to
    /// 10, x 13 to 15 by y 6 to 18, and x 29 to 31 by y 1 to 6, all in plot-local rows.
    /// </summary>
    private static bool IsReserved(Vector2 tile, int plot)
    {
        int x = (int)tile.X, y = (int)tile.Y - (plot - 1) * MainFarmManager.PlotHeight;
        // Areas of each plot kept free of starter trees and debris.
        Rectangle pond = new(10, 8, 4, 3);
        if (pond.Contains(x, y)) return true;
        Rectangle core = new(13, 6, 3, 13);
        if (core.Contains(x, y)) return true;
        Rectangle secretWoods = new(29, 1, 3, 6);
        return secretWoods.Contains(x, y);
    }

    /// <summary>
    /// Index 602 counts as the secret log only on the active farm and only at local (15, 15) of
    /// some plot, so plot 2's log must sit at (15, 33).
    /// </summary>
    internal bool IsSecretLog(ResourceClump clump, Vector2 tile)
    {
        if (clump?.Location is not Farm farm || !this.IsActive(farm) || clump.parentSheetIndex.Value != 602)
            return false;
        for (int plot = 1; plot <= MainFarmManager.PlotCount; plot++)
            if (clump.Tile == new Vector2(MainFarmManager.Offset(15, 15, plot).X, MainFarmManager.Offset(15, 15, plot).Y))
                return true;
        return false;
    }

    /// <summary>
    /// Plot numbers are clamped to 1 through 12, so 0 or a negative number maps to plot 1 and 13
    /// maps to plot 12.
    /// </summary>
    internal static Point Offset(int x, int y, int plot) => new(x, y + (Math.Clamp(plot, 1, PlotCount) - 1) * PlotHeight);

    /// <summary>
    /// Null until ApplyPatches runs. Until then the static patch methods defer to the game, since
    /// their Instance checks fail.
    /// </summary>
    internal static MainFarmManager? Instance { get; private set; }

    internal void ApplyPatches(Harmony harmony)
    {
        // Instance is set before any patch is installed, so a patched method never sees a null
        // Instance once patching has begun.
        Instance = this;
        harmony.Patch(
            original: AccessTools.Method(typeof(Farm), "getFrontDoorPositionForFarmer"),
            postfix: new HarmonyMethod(typeof(MainFarmManager), nameof(MainFarmManager.AfterGetFrontDoorPositionForFarmer)));
        harmony.Patch(
            original: AccessTools.Method(typeof(ResourceClump), nameof(ResourceClump.performToolAction)),
            prefix: new HarmonyMethod(typeof(MainFarmManager), nameof(MainFarmManager.BeforeResourceClumpTool)));
        harmony.Patch(
            original: AccessTools.Method(typeof(Farm), "CacheOffBasePatioArea"),
            prefix: new HarmonyMethod(typeof(MainFarmManager), nameof(MainFarmManager.BeforeFarmPatioCache)));
        // ReapplyBasePatioArea shares the cache prefix, so both patio methods are skipped on the
        // active farm.
        harmony.Patch(
            original: AccessTools.Method(typeof(Farm), nameof(Farm.ReapplyBasePatioArea)),
            prefix: new HarmonyMethod(typeof(MainFarmManager), nameof(MainFarmManager.BeforeFarmPatioCache)));
        harmony.Patch(
            original: AccessTools.Method(typeof(Farm), "UpdatePatio"),
            prefix: new HarmonyMethod(typeof(MainFarmManager), nameof(MainFarmManager.BeforeFarmUpdatePatio)));
        harmony.Patch(
            original: AccessTools.Method(typeof(Farm), "addSpouseOutdoorArea"),
            prefix: new HarmonyMethod(typeof(MainFarmManager), nameof(MainFarmManager.BeforeFarmSpouseOutdoorArea)));
        harmony.Patch(
            original: AccessTools.Method(typeof(Farm), "addGrandpaCandles"),
            prefix: new HarmonyMethod(typeof(MainFarmManager), nameof(MainFarmManager.BeforeMainFarmFeature)));
        harmony.Patch(
            original: AccessTools.Method(typeof(Farm), "GetGrandpaShrinePosition"),
            postfix: new HarmonyMethod(typeof(MainFarmManager), nameof(MainFarmManager.AfterGrandpaShrinePosition)));
        harmony.Patch(
            original: AccessTools.Method(typeof(NPC), nameof(NPC.setUpForOutdoorPatioActivity)),
            prefix: new HarmonyMethod(typeof(MainFarmManager), nameof(MainFarmManager.BeforeSpousePatioActivity)));
        harmony.Patch(
            original: AccessTools.Method(typeof(GameLocation), nameof(GameLocation.checkEventPrecondition), new[] { typeof(string), typeof(bool) }),
            prefix: new HarmonyMethod(typeof(MainFarmManager), nameof(MainFarmManager.BeforeCheckEventPrecondition)));
        harmony.Patch(
            original: AccessTools.Method(typeof(StardewValley.Event), "hostActionChooseCave", new[] { typeof(Farmer), typeof(System.IO.BinaryReader) }),
            prefix: new HarmonyMethod(typeof(MainFarmManager), nameof(MainFarmManager.BeforeHostActionChooseCave)));
        harmony.Patch(
            original: AccessTools.Method(typeof(StardewValley.Event), "hostActionNamePet", new[] { typeof(Farmer), typeof(System.IO.BinaryReader) }),
            prefix: new HarmonyMethod(typeof(MainFarmManager), nameof(MainFarmManager.BeforeHostActionNamePet)));
    }

}
