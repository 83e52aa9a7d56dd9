/*
 * Adds a movable 1x1 furniture rug that, once any farmer has seen the unlock event, warps a player
 * who steps on it inside a farmhouse to the grove location; a touch action in the grove brings
 * them back beside the same rug. InjectAssets defines the furniture entry and its texture, and
 * RegisterDataActions binds both touch-action names to their handlers. Each second, every client
 * normalizes its own inventory rugs and grants one rug per farmer, recorded by a modData flag. On
 * world ready and day start, the host reconciles ownership across all farmers and returns missing
 * rugs through the team lost-and-found. Touch actions are written onto Back-layer tiles under
 * placed rugs and rebuilt only when a per-screen signature of rug positions changes, with
 * ScreenState holding that cache, the return target and the warning flag.
 */
namespace QuantumFarm;

using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewModdingAPI.Utilities;
using StardewValley;
using StardewValley.Locations;
using StardewValley.Objects;

// Adds one enchanted rug which behaves as an in-house Nexus Pad leading to
// SVE's Enchanted Grove. A missing rug is returned through the
// lost-and-found.
internal sealed class EnchantedGroveRugManager {
    // Seeing this SVE event awakens the rug's warp.
    internal const string SveUnlockEventId = "908074";
    /// <summary>
    /// Used both to look up the warp destination and to check, case-insensitively, that the return
    /// touch happened inside the grove.
    /// </summary>
    internal const string SveGroveLocation = "Custom_EnchantedGrove";
    /// <summary>
    /// This value is also written into Back tiles as a TouchAction, and ClearTouchActions removes
    /// only tiles holding exactly this string, so other touch actions on the map are left alone.
    /// </summary>
    internal const string RugTouchAction = "dortatro.QuantumFarm_EnchantedGroveRug";
    internal const string GroveReturnTouchAction = RugTouchAction + "Return";
    internal const string RugItemId = RugTouchAction;
    /// <summary>
    /// The "(F)" prefix makes the qualified furniture id used by ItemRegistry.Create and by IsRug.
    /// </summary>
    internal const string RugQualifiedItemId = "(F)" + RugItemId;
    internal const string RugTextureAsset = "Mods\\dortatro.QuantumFarm\\EnchantedGroveRug";
    /// <summary>
    /// Stores the owner's UniqueMultiplayerID as a decimal string; a rug without this key counts as
    /// unowned.
    /// </summary>
    internal const string RugOwnerKey = "dortatro.QuantumFarm/EnchantedGroveRugOwnerId";
    private const string SveContentPackId = "FlashShifter.StardewValleyExpandedCP";

    private readonly IModHelper helper;
    private readonly IMonitor monitor;
    /// <summary>
    /// Its presence in a farmer's modData means that farmer has been granted a rug. It stops
    /// further grants and marks which farmers the host must keep supplied.
    /// </summary>
    private string GrantKey => helper.ModRegistry.ModID + "/EnchantedGroveRugGranted";
    /// <summary>
    /// PerScreen gives each split-screen player an independent ScreenState.
    /// </summary>
    private readonly PerScreen<ScreenState> screens = new(() => new());

    internal EnchantedGroveRugManager(IModHelper helper, IMonitor monitor) {
        this.helper = helper;
        this.monitor = monitor;
    }

    internal void RegisterDataActions() {
        // The game finds these handlers by action name, so registration must happen before any
        // tile carrying either name is touched.
        GameLocation.RegisterTouchAction(RugTouchAction, this.OnRugTouched);
        GameLocation.RegisterTouchAction(GroveReturnTouchAction, this.OnGroveReturnTouched);
    }

    internal void InjectAssets(AssetRequestedEventArgs e) {
        if (e.NameWithoutLocale.IsEquivalentTo("Data/Furniture")) {
            e.Edit(asset => {
                // Defines a 1x1 rug whose sprite comes from RugTextureAsset; PrepareRug
                // re-initializes any rug that does not keep this 1x1, 16x16-pixel shape.
                asset.AsDictionary<string, string>().Data[RugItemId] =
                    "Nexus Pad/rug/1 1/1 1/1/0/0/Nexus Pad/0/"
                    + RugTextureAsset + "/true";
            });
            return;
        }

        if (e.NameWithoutLocale.IsEquivalentTo(RugTextureAsset)) {
            e.LoadFrom(
                () => this.helper.ModContent.Load<Texture2D>(
                    "assets/enchanted-grove-rug.png"),
                AssetLoadPriority.Exclusive
            );
        }
    }

    internal void ResetScreen() {
        // Replacing the whole object drops the cached touch home, the pending return target and
        // the warning flag for the current screen.
        this.screens.Value = new();
    }

    internal void OnUpdateTicked(object sender, UpdateTickedEventArgs e) {
        if (!Context.IsWorldReady)
            return;

        // Inventory scans and grants run once per second, while touch actions are checked every
        // tick but rebuilt only when their signature changes.
        if (e.IsOneSecond) {
            this.NormalizeLocalPlayerRugs();
            this.TryGrantLocalPlayerRug();
        }

        this.UpdateLocalTouchActions();
    }

    internal void OnWorldReady() {
        if (!Context.IsWorldReady)
            return;

        this.NormalizeLocalPlayerRugs();
        // Only the host reconciles, because that step reads every farmer's and every location's
        // items and writes to the shared lost-and-found.
        if (Context.IsMainPlayer)
            this.ReconcileOwnedRugs();
    }

    internal void OnDayStarted(object sender, DayStartedEventArgs e) {
        this.OnWorldReady();
    }

    internal void OnInventoryChanged(
        object sender,
        InventoryChangedEventArgs e
    ) {
        if (!Context.IsWorldReady || !e.IsLocalPlayer)
            return;

        // Each client handles only its own additions, so an unowned rug is claimed by whichever
        // player picks it up.
        foreach (Item item in e.Added.Where(IsRug))
            PrepareRug(item, e.Player);
    }

    // Placed rugs are normalized by the host without claiming an owner.
    internal void OnFurnitureListChanged(
        object sender,
        FurnitureListChangedEventArgs e
    ) {
        if (Context.IsWorldReady && Context.IsMainPlayer) {
            // claimIfUnowned is false, so placing a rug fixes its shape without assigning it to
            // anyone.
            foreach (Furniture rug in e.Location?.furniture?.Where(IsRug)
                    ?? Enumerable.Empty<Furniture>())
                PrepareRug(rug, null, claimIfUnowned: false);
        }

        // Touch properties are rebuilt only when the changed farmhouse is the one this screen is
        // standing in.
        if (Context.IsWorldReady
            && e.Location is FarmHouse changedHome
            && ReferenceEquals(changedHome, Game1.currentLocation)) {
            this.RefreshTouchActions(changedHome);
        }
    }

    internal void OnWarped(object sender, WarpedEventArgs e) {
        if (!e.IsLocalPlayer)
            return;

        // Entering a farmhouse repaints at once. Leaving clears the cache, so the next entry fails
        // UpdateLocalTouchActions' ReferenceEquals check and forces a rebuild.
        if (e.NewLocation is FarmHouse home) {
            this.RefreshTouchActions(home);
        } else {
            this.screens.Value.TouchHome = null;
            this.screens.Value.TouchSignature = string.Empty;
        }
    }

    // Prefer a rug already in the inventory that this player owns or that is
    // unowned, so a rug owned by another player is never claimed.
    private void TryGrantLocalPlayerRug() {
        Farmer player = Game1.player;
        // Grants wait until no event is running and the farm setup allows the rug.
        if (player is null || Game1.eventUp || Game1.CurrentEvent is not null
            || !this.IsRugAvailable())
            return;
        if (player.modData.ContainsKey(this.GrantKey))
            return;

        // Reusing a rug already held prevents a duplicate, and the ownership check stops it from
        // taking another player's rug.
        Item existing = player.Items.FirstOrDefault(
            item => IsRug(item) && IsOwnedByOrUnowned(item, player));
        if (existing is not null) {
            PrepareRug(existing, player);
            player.modData[this.GrantKey] = "true";
            return;
        }

        Furniture rug = ItemRegistry.Create<Furniture>(RugQualifiedItemId);
        // The new rug is claimed for the player before it enters the inventory.
        PrepareRug(rug, player);

        // Only the inventory-capacity argument varies here; the decision comes from the policy's
        // ShouldGrant.
        bool accepted = EnchantedGroveRugPolicy.ShouldGrant(
            rugAvailable: true,
            alreadyGranted: false,
            inventoryCanAccept: player.couldInventoryAcceptThisItem(rug)
        );
        if (!accepted) {
            // This method runs every second, so the flag limits the warning to one message until a
            // successful grant resets it.
            if (!this.screens.Value.InventoryWarningShown) {
                this.screens.Value.InventoryWarningShown = true;
                Game1.addHUDMessage(new(
                    "Make room in your inventory to receive the Nexus Pad.",
                    HUDMessage.error_type
                ));
            }
            return;
        }

        // The grant flag is set only after the add succeeds, so a failed add is retried on the
        // next one-second tick.
        if (!player.addItemToInventoryBool(rug))
            return;

        player.modData[this.GrantKey] = "true";
        this.screens.Value.InventoryWarningShown = false;
        string message = IsNexusUnlocked()
            ? "The farm warp has become a movable Nexus Pad for your farmhouse."
            : "You received a Nexus Pad for your farmhouse. Its magic has not awakened yet.";
        Game1.addHUDMessage(new(message, HUDMessage.newQuest_type));
        Game1.playSound("secret1");
        this.monitor.Log(
            $"Granted {player.Name} a movable Nexus Pad; its warp activates after SVE event {SveUnlockEventId}.",
            LogLevel.Info
        );
    }

    private void NormalizeLocalPlayerRugs() {
        Farmer player = Game1.player;
        if (player is null)
            return;

        // Claims any unowned rug in the local inventory for the local player and corrects its
        // shape.
        foreach (Item item in player.Items.Where(IsRug))
            PrepareRug(item, player);
    }

    private void ReconcileOwnedRugs() {
        List<Item> rugs = FindAllRugs();
        // Selects farmers with the grant flag, removes duplicate ids and sorts them by ascending
        // id, so lower ids pick unowned rugs first. The query is lazy and is only evaluated by
        // ToList after the normalize pass.
        IEnumerable<Farmer> owningFarmers = Game1.getAllFarmers()
            .Where(player => player?.modData.ContainsKey(this.GrantKey) ?? false)
            .GroupBy(player => player.UniqueMultiplayerID)
            .Select(group => group.First())
            .OrderBy(player => player.UniqueMultiplayerID);

        foreach (Item rug in rugs)
            PrepareRug(rug, null, claimIfUnowned: false);

        List<Farmer> priorityOrder = owningFarmers.ToList();
        // First pass: each granted farmer claims the first unowned rug in their own inventory.
        foreach (Farmer farmer in priorityOrder) {
            Item exactRug = farmer.Items.FirstOrDefault(
                item => IsRug(item)
                    && !item.modData.ContainsKey(RugOwnerKey)
            );
            if (exactRug is not null)
                PrepareRug(exactRug, farmer);
        }

        // Second pass: a farmer with no rug carrying their id takes the first unowned rug from
        // anywhere in rugs. For example, if farmers 5 and 9 both lack rugs and one unowned rug is
        // placed in a house, farmer 5 gets it and farmer 9 falls through to recovery.
        foreach (Farmer farmer in priorityOrder) {
            string ownerId = farmer.UniqueMultiplayerID.ToString();
            bool hasRug = rugs.Any(
                rug => rug.modData.TryGetValue(RugOwnerKey, out string value)
                    && value == ownerId
            );
            if (hasRug)
                continue;

            Item unowned = rugs.FirstOrDefault(
                rug => !rug.modData.ContainsKey(RugOwnerKey)
            );
            if (unowned is not null) {
                PrepareRug(unowned, farmer);
                continue;
            }

            // Only rugAvailable varies here, since this branch is reached only for a granted
            // farmer with no owned rug.
            bool recoverWarrant = EnchantedGroveRugPolicy.ShouldRecover(
                rugAvailable: this.IsRugAvailable(),
                grantRecorded: true,
                ownedRugExists: false
            );
            if (!recoverWarrant)
                continue;

            Furniture recovered = ItemRegistry.Create<Furniture>(
                RugQualifiedItemId
            );
            PrepareRug(recovered, farmer);
            // The recovered rug goes into the team's returned donations, and setting
            // newLostAndFoundItems marks it as new.
            Game1.player.team.returnedDonations.Add(recovered);
            Game1.player.team.newLostAndFoundItems.Value = true;
            // Adding it to rugs keeps the list a complete view of known rugs for the remaining
            // farmers in the loop.
            rugs.Add(recovered);
            this.monitor.Log(
                $"Returned {farmer.Name}'s missing Nexus Pad to Mayor Lewis's lost-and-found.",
                LogLevel.Warn
            );
            // The HUD message appears only when the recovered farmer is this client's own player;
            // other cases are reported only in the log.
            if (farmer.UniqueMultiplayerID == Game1.player.UniqueMultiplayerID) {
                Game1.addHUDMessage(new(
                    "Your missing Nexus Pad was sent to Mayor Lewis's lost-and-found.",
                    HUDMessage.newQuest_type
                ));
            }
        }
    }

    /// <summary>
    /// Gathers rugs from several sources that can overlap; seen drops an item reached more than
    /// once, so each appears once in the returned list.
    /// </summary>
    private static List<Item> FindAllRugs() {
        List<Item> rugs = new();
        HashSet<Item> seen = new();

        void consider(Item item) {
            if (IsRug(item) && seen.Add(item))
                rugs.Add(item);
        }

        // Returning true keeps ForEachItem iterating over the rest of the world.
        Utility.ForEachItem(item => {
            consider(item);
            return true;
        });

        foreach (GameLocation location in Game1.locations ?? new List<GameLocation>()) {
            foreach (Furniture rug in location?.furniture ?? Enumerable.Empty<Furniture>())
                consider(rug);
        }

        foreach (Farmer player in Game1.getAllFarmers()) {
            foreach (Item item in player?.Items ?? Enumerable.Empty<Item>())
                consider(item);
        }

        foreach (Item item in Game1.player?.team?.returnedDonations
                ?? Enumerable.Empty<Item>()) {
            consider(item);
        }

        return rugs;
    }

    private static void PrepareRug(
        Item item,
        Farmer owner,
        bool claimIfUnowned = true
    ) {
        if (!IsRug(item))
            return;

        item.specialItem = true;
        // An existing owner is never overwritten; only an unowned rug is claimed, and only when an
        // owner is given and claiming is allowed.
        if (claimIfUnowned && owner is not null
            && !item.modData.ContainsKey(RugOwnerKey)) {
            item.modData[RugOwnerKey] =
                owner.UniqueMultiplayerID.ToString();
        }

        // A rug whose size or sprite rectangle differs from 1x1 tiles and 16x16 pixels, such as
        // one with a 32-pixel-wide sourceRect, is rebuilt at its current tile by InitializeAtTile.
        if (item is Furniture furniture
            && (furniture.getTilesWide() != 1
                || furniture.getTilesHigh() != 1
                || furniture.sourceRect.Value.Width != 16
                || furniture.sourceRect.Value.Height != 16)) {
            furniture.InitializeAtTile(furniture.TileLocation);
        }
    }

    private static bool IsOwnedByOrUnowned(Item item, Farmer player) {
        // True when the owner key is absent or equals the player's id string.
        return !item.modData.TryGetValue(RugOwnerKey, out string ownerId)
            || ownerId == player.UniqueMultiplayerID.ToString();
    }

    // The rug is only available when SVE is loaded and the farm uses its
    // Homestead map.
    private bool IsRugAvailable() {
        if (!this.helper.ModRegistry.IsLoaded(SveContentPackId))
            return false;

        // Backslashes are converted to slashes, so paths using either separator compare equal,
        // ignoring case.
        string farmMap = Game1.getFarm()?.mapPath.Value?.Replace('\\', '/');
        return string.Equals(
            farmMap,
            "Maps/Farm_HomesteadMain",
            StringComparison.OrdinalIgnoreCase
        );
    }

    // Register fresh, non-synchronized Back TouchActions for exactly the rug
    // present in this home. Fixed home actions remain separate.
    private void UpdateLocalTouchActions() {
        if (Game1.currentLocation is not FarmHouse home) {
            this.screens.Value.TouchHome = null;
            this.screens.Value.TouchSignature = string.Empty;
            return;
        }

        // Each rug becomes "x,y,w,h", sorted ordinally and joined with ';'. Two 1x1 rugs at (3,5)
        // and (10,2) give "10,2,1,1;3,5,1,1", and a house with no rugs gives an empty string.
        string signature = string.Join(';',
            home.furniture.Where(IsRug)
                .Select(rug =>
                    $"{rug.TileLocation.X},{rug.TileLocation.Y},{rug.getTilesWide()},{rug.getTilesHigh()}"
                )
                .OrderBy(value => value, StringComparer.Ordinal)
        );
        // A rebuild is needed when the player has entered a different farmhouse or when rugs were
        // added, removed or moved.
        if (!ReferenceEquals(this.screens.Value.TouchHome, home)
            || this.screens.Value.TouchSignature != signature) {
            this.RefreshTouchActions(home, signature);
        }
    }

    private void RefreshTouchActions(FarmHouse home, string signature = null) {
        // Clearing first removes the action from tiles under rugs that have moved or gone.
        ClearTouchActions(home);
        if (home?.Map is null)
            return;

        foreach (Furniture rug in home.furniture.Where(IsRug)) {
            int left = (int)rug.TileLocation.X;
            int top = (int)rug.TileLocation.Y;
            // Math.Max guarantees that at least one tile is covered even if a size reads as zero.
            int width = Math.Max(1, rug.getTilesWide());
            int height = Math.Max(1, rug.getTilesHigh());
            for (int y = top; y < top + height; y++) {
                for (int x = left; x < left + width; x++) {
                    // Tile properties need a real Back tile, so out-of-map or empty positions are
                    // skipped.
                    if (!IsMapTile(home, x, y) || home.Map.GetLayer("Back")
                            ?.Tiles[x, y] is null) {
                        continue;
                    }

                    string action = home.doesTileHaveProperty(
                        x, y, "TouchAction", "Back"
                    );
                    // Another touch action already on the tile is kept; only empty tiles, or tiles
                    // already holding this action, are written.
                    if (string.IsNullOrEmpty(action) || action == RugTouchAction)
                        home.setTileProperty(x, y, "Back", "TouchAction", RugTouchAction);
                }
            }
        }

        this.screens.Value.TouchHome = home;
        // Builds the signature in the same format as UpdateLocalTouchActions, so the next tick
        // matches it and does not rebuild again.
        this.screens.Value.TouchSignature = signature ?? string.Join(';',
            home.furniture.Where(IsRug)
                .Select(rug =>
                    $"{rug.TileLocation.X},{rug.TileLocation.Y},{rug.getTilesWide()},{rug.getTilesHigh()}"
                )
                .OrderBy(value => value, StringComparer.Ordinal)
        );
    }

    private static void ClearTouchActions(FarmHouse home) {
        if (home?.Map is null)
            return;

        // Layer 0 gives the map size; the whole map is scanned, so stale rug actions are removed
        // wherever they are.
        int layerWidth = home.Map.Layers[0].LayerWidth;
        int layerHeight = home.Map.Layers[0].LayerHeight;
        for (int y = 0; y < layerHeight; y++) {
            for (int x = 0; x < layerWidth; x++) {
                if (home.doesTileHaveProperty(x, y, "TouchAction", "Back")
                        == RugTouchAction) {
                    home.removeTileProperty(x, y, "Back", "TouchAction");
                }
            }
        }
    }

    private void OnRugTouched(
        GameLocation location,
        string[] action,
        Farmer who,
        Vector2 tile
    ) {
        // A pending locationRequest means a warp is already under way, so repeated touches during
        // it are ignored.
        if (location is not FarmHouse home
            || who is null
            || Game1.locationRequest is not null
            || !IsNexusUnlocked())
            return;

        // The touched tile identifies which rug was used, since a house may hold several.
        Furniture touchedRug = home.furniture.FirstOrDefault(
            item => IsRug(item) && ContainsTile(item, tile)
        );
        if (touchedRug is null
            || Game1.getLocationFromName(SveGroveLocation) is null) {
            return;
        }

        // Remembering the origin house and rug on this screen lets the return trip land beside the
        // same rug.
        this.screens.Value.ReturnHome = home.NameOrUniqueName;
        this.screens.Value.ReturnRugTile = touchedRug.TileLocation;
        Game1.playSound("wand");
        Game1.warpFarmer(SveGroveLocation, 30, 15, false);
    }

    private void OnGroveReturnTouched(
        GameLocation location,
        string[] action,
        Farmer who,
        Vector2 tile
    ) {
        // Only touches inside the grove location count.
        if (who is null
            || Game1.locationRequest is not null
            || !string.Equals(
                location?.NameOrUniqueName,
                SveGroveLocation,
                StringComparison.OrdinalIgnoreCase)) {
            return;
        }

        FarmHouse home = this.ResolveReturnHome(who);
        if (home is null)
            return;

        Furniture home_rug = this.ResolveReturnRug(home);
        // With no rug left in the house, the player arrives at the house entry instead.
        Point arrival = home_rug is null
            ? home.getEntryLocation()
            : FindReturnArrival(home, home_rug);
        // Clearing the target means a later return without a new outbound trip uses
        // ResolveReturnHome's fallbacks.
        this.screens.Value.ReturnHome = string.Empty;
        this.screens.Value.ReturnRugTile = Vector2.Zero;
        Game1.playSound("wand");
        Game1.warpFarmer(home.NameOrUniqueName, arrival.X, arrival.Y, false);
    }

    /// <summary>
    /// Tries, in order, the house saved on the outbound trip, the farmer's homeLocation, then
    /// Utility.getHomeOfFarmer; the caller handles a null result.
    /// </summary>
    private FarmHouse ResolveReturnHome(Farmer who) {
        if (!string.IsNullOrWhiteSpace(this.screens.Value.ReturnHome)
            && Game1.getLocationFromName(this.screens.Value.ReturnHome)
                is FarmHouse active_home) {
            return active_home;
        }

        if (!string.IsNullOrWhiteSpace(who.homeLocation.Value)
            && Game1.getLocationFromName(who.homeLocation.Value)
                is FarmHouse remembered_home) {
            return remembered_home;
        }

        return Utility.getHomeOfFarmer(who);
    }

    private Furniture ResolveReturnRug(FarmHouse home) {
        List<Furniture> rugs = home.furniture.Where(IsRug).ToList();
        // Prefers the rug at the saved tile, falls back to the first rug in the house, and returns
        // null when there is none.
        return rugs.FirstOrDefault(
            rug => rug.TileLocation == this.screens.Value.ReturnRugTile
        ) ?? rugs.FirstOrDefault();
    }

    // Furniture placement has already rejected tiles occupied by objects or
    // other furniture. Check again at arrival in case time changed the tile.
    private static Point FindReturnArrival(FarmHouse home, Furniture rug) {
        // Takes the first policy candidate that lies on the map, has a Back tile, is passable and
        // is clear; if none qualifies, the house entry is used.
        foreach (Point candidate in EnchantedGroveRugPolicy.GetReturnCandidates(
            new((int)rug.TileLocation.X, (int)rug.TileLocation.Y),
            rug.getTilesWide(),
            rug.getTilesHigh())) {
            if (IsMapTile(home, candidate.X, candidate.Y)
                && home.Map.GetLayer("Back")?.Tiles[candidate.X, candidate.Y] is not null
                && home.isTilePassable(
                    new xTile.Dimensions.Location(candidate.X, candidate.Y), Game1.viewport
                )
                && IsArrivalClear(home, rug, candidate)) {
                return candidate;
            }
        }

        return home.getEntryLocation();
    }

    private static bool IsArrivalClear(
        FarmHouse home,
        Furniture rug,
        Point tile
    ) {
        Vector2 key = new(tile.X, tile.Y);
        if (home.objects.ContainsKey(key))
            return false;
        // Tests the tile's center pixel: with tileSize 64, tile (4,7) gives (288,480).
        int worldX = tile.X * Game1.tileSize + Game1.tileSize / 2;
        int worldY = tile.Y * Game1.tileSize + Game1.tileSize / 2;
        // The rug itself is excluded, so its own bounding box does not block an arrival tile.
        return !home.furniture.Any(
            item => !ReferenceEquals(item, rug)
                && item.GetBoundingBox().Contains(worldX, worldY)
        );
    }

    internal static bool IsRug(Item item) {
        return item is not null && item.QualifiedItemId == RugQualifiedItemId;
    }

    internal void OnRenderedWorld(object sender, RenderedWorldEventArgs e) {
        if (!Context.IsWorldReady || Game1.currentLocation is not FarmHouse home)
            return;

        // Draws a pulsing translucent copy of the rug sprite over each rug in the current
        // farmhouse.
        Texture2D purple = Game1.content.Load<Texture2D>(RugTextureAsset);
        Rectangle source = new(
            0,
            0,
            Math.Min(16, purple.Width),
            Math.Min(16, purple.Height)
        );
        // An empty texture leaves nothing to draw.
        if (source.Width <= 0 || source.Height <= 0)
            return;
        float pulseScale = EnchantedGroveRugPolicy.GetPulseScale(
            Game1.currentGameTime.TotalGameTime.TotalMilliseconds
        );
        // Maps pulse scales from 1.0 to 1.12 onto a 0 to 1 glow: at 1.06 the glow is 0.5 and the
        // tint alpha is 0.12 + 0.09 = 0.21.
        float glow = Math.Clamp((pulseScale - 1f) / 0.12f, 0f, 1f);
        Color tint = Color.White * (0.12f + glow * 0.18f);

        foreach (Furniture rug in home.furniture.Where(item => IsRug(item))) {
            Vector2 display = Game1.GlobalToLocal(
                Game1.viewport,
                rug.TileLocation * Game1.tileSize + new Vector2(Game1.tileSize / 2f)
            );
            // Centering the origin on the source rectangle makes the pulse grow around the tile
            // center, the scale of 4 times pulseScale matches the game's 4x pixel art, and the
            // depth grows with the rug's tile Y.
            e.SpriteBatch.Draw(
                purple,
                display,
                source,
                tint,
                0f,
                new Vector2(source.Width / 2f, source.Height / 2f),
                4f * pulseScale,
                SpriteEffects.None,
                2e-9f + rug.TileLocation.Y / 100000f
            );
        }
    }

    private static bool IsNexusUnlocked() {
        // Passes whether each farmer has seen the unlock event, and the policy decides from that
        // sequence.
        return EnchantedGroveRugPolicy.IsUnlocked(Game1.getAllFarmers()
            .Select(player => player.eventsSeen.Contains(SveUnlockEventId)));
    }

    private static bool ContainsTile(Furniture rug, Vector2 tile) {
        int left = (int)rug.TileLocation.X;
        int top = (int)rug.TileLocation.Y;
        // The ranges are half-open: a 1x1 rug at (3,5) contains only tile (3,5).
        return tile.X >= left
            && tile.X < left + Math.Max(1, rug.getTilesWide())
            && tile.Y >= top
            && tile.Y < top + Math.Max(1, rug.getTilesHigh());
    }

    private static bool IsMapTile(GameLocation location, int x, int y) {
        // A null location, a null map or a map with no layers gives false, because the lifted
        // comparison with null is false.
        return location?.Map?.Layers.Count > 0
            && x >= 0
            && y >= 0
            && x < location.Map.Layers[0].LayerWidth
            && y < location.Map.Layers[0].LayerHeight;
    }

    /// <summary>
    /// Holds one screen's touch-action cache (home and signature), the pending return target (house
    /// name and rug tile) and the once-only inventory warning flag.
    /// </summary>
    private sealed class ScreenState {
        public FarmHouse TouchHome;
        public string TouchSignature = string.Empty;
        public string ReturnHome = string.Empty;
        public Vector2 ReturnRugTile;
        public bool InventoryWarningShown;
    }
}
