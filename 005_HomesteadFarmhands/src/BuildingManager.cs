/*
 * Registers a Worker Farmhouse building and its texture through asset edits, and keeps a
 * per-screen index of those buildings and their station-tagged role chests on every farm. Lookups
 * call UpdateWorldIndex first, which rebuilds only when the refresh policy is due; code that
 * changes buildings or chests calls InvalidateWorldIndex afterwards. On the main player,
 * EnsureStations creates, migrates or moves the Supply and Harvest chests onto each building's
 * porch tiles and empties the old interior. Porch clicks open a chest only after its mutex is
 * granted, and per-screen menu state ensures each lock is released when its menu goes away.
 */
using DalroVel.Automation;
using DalroVel.Multiplayer;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewModdingAPI.Utilities;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.GameData.Buildings;
using StardewValley.GameData.Shops;
using StardewValley.Menus;
using StardewValley.Objects;
using StardewValley.TerrainFeatures;
using Object = StardewValley.Object;

namespace HomesteadFarmhands;

/// <summary>Owns the Worker Farmhouse building, index, and station chests.</summary>
internal sealed class BuildingManager(
    IMonitor monitor,
    ModConfig config,
    IModContentHelper content,
    AquariumManager aquariums
)
{
    /// <summary>The owned texture asset name.</summary>
    public const string WorkerTextureAsset =
        "Mods/garnovex.HomesteadFarmhands/WorkerFarmhouse";

    /// <summary>Modded worker houses and their parent farms.</summary>
    private List<(Farm Farm, Building Building)> workerHouses => worldIndexes.Value.WorkerHouses;

    /// <summary>Parent-farm lookup keyed by building instance.</summary>
    private Dictionary<Building, Farm> parentFarms => worldIndexes.Value.ParentFarms;

    /// <summary>Station-matched role chests keyed by building instance.</summary>
    private Dictionary<Building, Dictionary<string, Chest>> roleChests => worldIndexes.Value.RoleChests;

    /// <summary>Split-screen-ready chest menus keyed by opening client.</summary>
    private readonly PerScreen<ChestMenuState> chestMenus =
        new(() => new ChestMenuState());

    /// <summary>Per-screen world discovery indexes and refresh state.</summary>
    private readonly PerScreen<WorldIndex> worldIndexes = new(
        () => new WorldIndex()
    );

    /// <summary>Gets the current per-screen index rate limit.</summary>
    private WorldIndexRefreshPolicy worldIndexPolicy => worldIndexes.Value.Policy;

    /// <summary>Gets or sets when the current screen's index was last observed dirty.</summary>
    private TimeSpan lastIndexTick
    {
        get => worldIndexes.Value.LastTick;
        set => worldIndexes.Value.LastTick = value;
    }

    /// <summary>Edits and owns the modded building asset.</summary>
    public void OnAssetRequested(AssetRequestedEventArgs e)
    {
        // The texture is loaded with exclusive priority, so this handler alone supplies the asset
        // and returns before any data edits are considered.
        if (e.NameWithoutLocale.IsEquivalentTo(WorkerTextureAsset))
        {
            e.LoadFrom(
                () => content.Load<Texture2D>("assets/worker-farmhouse.png"),
                AssetLoadPriority.Exclusive
            );
            return;
        }
        // Every shop loses each entry whose ItemId is either the unqualified ID or its
        // big-craftable-qualified form, so neither spelling of that item stays on sale anywhere.
        if (e.NameWithoutLocale.IsEquivalentTo("Data/Shops"))
        {
            e.Edit(asset =>
            {
                var data = asset.AsDictionary<string, ShopData>().Data;
                foreach (var shop in data.Values)
                {
                    shop.Items.RemoveAll(item =>
                        item.ItemId == "165" || item.ItemId == "(BC)165"
                    );
                }
            });
            return;
        }
        // Any asset other than the texture, Data/Shops and Data/Buildings is ignored.
        if (!e.NameWithoutLocale.IsEquivalentTo("Data/Buildings"))
        {
            return;
        }
        // Late priority applies this edit after edits at default priority, so the Shed template it
        // copies and the entry it writes reflect changes other edits have already made.
        e.Edit(asset =>
        {
            var buildings = asset.AsDictionary<string, BuildingData>().Data;
            if (buildings.TryGetValue("Silo", out var silo))
            {
                // The Silo change is independent of the Shed lookup below, so it still applies
                // when the Worker Farmhouse can't be registered.
                silo.HayCapacity = FarmhandAnimalCarePolicy.SiloCapacity;
            }
            else
            {
                monitor.Log(
                    "Data/Buildings has no Silo entry, so its capacity couldn't be raised to 999.",
                    LogLevel.Error
                );
            }
            // The Shed entry is the template for the new building; without it nothing is
            // registered, but the Silo edit above is kept.
            if (!buildings.TryGetValue("Shed", out var shed))
            {
                monitor.Log(
                    "Data/Buildings has no Shed entry, so the Worker Farmhouse couldn't be registered.",
                    LogLevel.Error
                );
                return;
            }
            // Collections below are assigned new instances rather than edited in place, so the
            // Shed entry's own lists and custom fields stay unchanged even if the clone shares
            // references with it.
            var definition = PublicMemberCloner.ShallowClone(shed);
            definition.Name = "Worker Farmhouse";
            definition.Description = "A shared home for up to four workers who care for this player's Homestead and Main Farm plot.";
            definition.Texture = WorkerTextureAsset;
            // New buildings get no interior map; EnsureStations deals with interiors that still
            // exist in older saves.
            definition.IndoorMap = null;
            definition.IndoorMapType = null;
            // The source rectangle is 112 by 100 pixels, taken from the top-left of the texture.
            definition.SourceRect = new Rectangle(0, 0, 112, 100);
            definition.SeasonOffset = Point.Zero;
            definition.DrawOffset = Vector2.Zero;
            definition.Skins = [];
            definition.DrawLayers = [];
            definition.Builder = "Robin";
            definition.BuildCost = config.BuildingCost;
            definition.BuildDays = 3;
            definition.BuildingToUpgrade = null;
            definition.BuildCondition = null;
            definition.MagicalConstruction = false;
            // AddMaterial skips non-positive amounts, so setting a configured material to 0
            // removes that row from the recipe.
            definition.BuildMaterials = [];
            AddMaterial(definition.BuildMaterials, "(O)388", config.BuildingWood);
            AddMaterial(definition.BuildMaterials, "(O)390", config.BuildingStone);
            AddMaterial(definition.BuildMaterials, "(O)428", config.BuildingCloth);
            // A null CustomFields is treated as empty, and the copy uses an ordinal comparer
            // before the worker-house marker key is added on top of any inherited fields.
            definition.CustomFields = new Dictionary<string, string>(
                definition.CustomFields ?? [],
                StringComparer.Ordinal
            )
            {
                ["garnovex.HomesteadFarmhands/WorkerHouse"] = "true",
            };
            buildings["garnovex.HomesteadFarmhands_WorkerLodge"] = definition;
        }, AssetEditPriority.Late);
    }

    /// <summary>Marks discovered worker buildings and station chests stale.</summary>
    public void InvalidateWorldIndex()
    {
        // This only marks the index stale; the rebuild happens on the next UpdateWorldIndex call,
        // so repeated invalidations in one tick cost a single rebuild.
        worldIndexPolicy.Invalidate();
    }

    /// <summary>Rebuilds modded building discovery when the refresh policy is due.</summary>
    public void UpdateWorldIndex()
    {
        // Outside a loaded world all indexes are emptied and LastTick is reset, so the first call
        // after a world loads counts as a new tick.
        if (!Context.IsWorldReady || Game1.locations == null)
        {
            workerHouses.Clear();
            parentFarms.Clear();
            roleChests.Clear();
            lastIndexTick = TimeSpan.MinValue;
            return;
        }
        var gameTime = Game1.currentGameTime.TotalGameTime;
        // Later calls in the same game tick skip all policy bookkeeping unless something made the
        // policy due in that tick, such as an invalidation.
        if (gameTime == lastIndexTick && !worldIndexPolicy.IsDue())
        {
            return;
        }
        // ObserveTick runs at most once per distinct game time, so the policy's rate limit counts
        // ticks rather than calls.
        if (gameTime != lastIndexTick)
        {
            lastIndexTick = gameTime;
            worldIndexPolicy.ObserveTick();
        }
        if (!worldIndexPolicy.IsDue())
        {
            return;
        }

        // The rebuild starts from empty collections, so buildings or chests removed from the world
        // drop out of the index.
        workerHouses.Clear();
        parentFarms.Clear();
        roleChests.Clear();
        foreach (var farm in Game1.locations.OfType<Farm>())
        {
            var newlyFound = farm.buildings.Where(FarmhandData.IsWorkerHouse).ToArray();
            // Candidate chests come only from the same farm's objects and must carry a ChestRole
            // key; chests placed elsewhere are never indexed.
            var stationChests = farm.Objects.Values.Where(obj => obj is Chest
                && obj.modData.ContainsKey("garnovex.HomesteadFarmhands/ChestRole")
            ).ToArray();
            foreach (var building in newlyFound)
            {
                workerHouses.Add((farm, building));
                parentFarms[building] = farm;
                var stationId = building.modData.GetValueOrDefault("garnovex.HomesteadFarmhands/StationId");
                var byRole = new Dictionary<string, Chest>(StringComparer.Ordinal);
                foreach (var chest in stationChests.OfType<Chest>())
                {
                    var role = chest.modData.GetValueOrDefault("garnovex.HomesteadFarmhands/ChestRole");
                    // A building without a StationId accepts any role chest on its farm, while a
                    // stamped building only accepts chests stamped with the same ID; TryAdd keeps
                    // the first chest found for each role.
                    if (role != null && IsRole(chest, role)
                        && (string.IsNullOrEmpty(stationId)
                            || string.Equals(
                                chest.modData.GetValueOrDefault("garnovex.HomesteadFarmhands/StationId"),
                                stationId, StringComparison.Ordinal)))
                    {
                        byRole.TryAdd(role, chest);
                    }
                }
                roleChests[building] = byRole;
            }
        }
        // The refresh is recorded only after every farm has been scanned, so the policy doesn't
        // treat a partial pass as complete.
        worldIndexPolicy.MarkRefreshed();
    }

    /// <summary>Gets modded worker homes on every farm.</summary>
    public IEnumerable<(Farm Farm, Building Building)> GetWorkerHouses()
    {
        // The returned list is the live index, which the next rebuild clears, so callers that
        // refresh the index while iterating must copy it first.
        UpdateWorldIndex();
        return workerHouses;
    }

    /// <summary>Finds a worker home by its anchor tile.</summary>
    public Building? FindBuilding(string? locationName, int tileX, int tileY)
    {
        // Both the farm name and the anchor tile must match exactly; location names are compared
        // ordinally.
        return GetWorkerHouses()
            .Where(pair => string.Equals(
                pair.Farm.NameOrUniqueName,
                locationName,
                StringComparison.Ordinal
            ))
            .Select(pair => pair.Building)
            .FirstOrDefault(building =>
                building.tileX.Value == tileX && building.tileY.Value == tileY
            );
    }

    /// <summary>Determines whether a tile is one of a worker home's exterior station tiles.</summary>
    public bool TryGetExteriorStation(
        Farm farm,
        Point tile,
        out Building? building,
        out ExteriorStation station
    )
    {
        // Buildings are read straight from the farm rather than from the index, so no refresh is
        // triggered; the first worker house whose station logic claims the tile wins.
        foreach (var home in farm.buildings.Where(FarmhandData.IsWorkerHouse))
        {
            // The tile and the human door are both converted to offsets from the building's
            // top-left tile before the station is resolved.
            var humanDoor = home.getPointForHumanDoor();
            var resolved = ExteriorInteractionLogic.GetStation(
                tile.X - home.tileX.Value,
                tile.Y - home.tileY.Value,
                home.tilesWide.Value,
                humanDoor.X - home.tileX.Value,
                humanDoor.Y - home.tileY.Value
            );
            if (resolved != ExteriorStation.None)
            {
                building = home;
                station = resolved;
                return true;
            }
        }
        building = null;
        station = ExteriorStation.None;
        return false;
    }

    /// <summary>Opens the role chest for a worker home's supply or harvest porch tile.</summary>
    public bool TryOpenExteriorChest(Farm farm, Point tile)
    {
        // Only the Supplies and Harvest stations open a chest; other stations, or tiles not on any
        // station, return false so the caller can handle the click.
        if (!TryGetExteriorStation(farm, tile, out var building, out var station)
            || building == null
            || station != ExteriorStation.Supplies
                && station != ExteriorStation.Harvest)
        {
            return false;
        }

        var role = station == ExteriorStation.Supplies
            ? "Supply" : "Harvest";
        var chest = GetRoleChest(building, role);
        // A missing chest still consumes the click, showing a dialogue instead of falling through
        // to other tile actions.
        if (chest == null)
        {
            Game1.drawObjectDialogue(
                $"The {FarmhandData.GetRoleLabel(role)} chest isn't available yet.");
            return true;
        }
        var mutex = chest.GetMutex();
        var menus = chestMenus.Value;
        // A second click while a lock request for the same chest is pending, or when no new
        // request ticket is granted, is swallowed without side effects.
        if (menus.PendingChests.ContainsKey(chest)
            || !menus.Requests.TryBegin(out var ticket))
        {
            return true;
        }
        // The player, screen and farm are captured because the lock may be granted in a later
        // tick, when any of them may have changed.
        var player = Game1.player;
        var screen = Context.ScreenId;
        menus.PendingChests[chest] = farm;
        mutex.RequestLock(() =>
        {
            // Leaving PendingChests stops UpdateChestMenuLocks from polling this mutex any
            // further.
            menus.PendingChests.Remove(chest);
            var acquired = false;
            try
            {
                // Each condition checks that the click still makes sense when the lock arrives; if
                // any has changed, the method returns and the finally block releases the lock
                // unopened.
                if (!menus.Requests.IsCurrent(ticket)
                    || !Context.IsWorldReady
                    || Context.ScreenId != screen
                    || Game1.player != player
                    || player.currentLocation != farm
                    || Game1.activeClickableMenu != null
                    || !farm.buildings.Contains(building)
                    || GetRoleChest(building, role) != chest
                    || !farm.Objects.Values.Any(obj => obj == chest))
                {
                    return;
                }
                Game1.playSound("openChest");
                chest.ShowMenu();
                // Supply menus highlight only inventory items that pass the Supply allowlist,
                // while Harvest menus highlight nothing and clear the behavior function, so items
                // in the player's inventory can't be deposited.
                if (Game1.activeClickableMenu is ItemGrabMenu menu)
                {
                    if (role == "Supply")
                    {
                        menu.inventory.highlightMethod = item =>
                            CanStoreInSupply(chest, item);
                    }
                    else if (role == "Harvest")
                    {
                        menu.inventory.highlightMethod = _ => false;
                        menu.behaviorFunction = null;
                    }
                }
                // The release callback removes itself from Releases before unlocking, so whichever
                // path calls it first (the menu's exit function, UpdateChestMenuLocks or
                // ReleaseAllChestMenuLocks) releases once and later calls do nothing.
                if (Game1.activeClickableMenu is { } openedMenu)
                {
                    IClickableMenu.onExit? releaseMenu = null;
                    releaseMenu = () =>
                    {
                        if (!menus.Releases.Remove(openedMenu))
                        {
                            return;
                        }
                        if (mutex.IsLockHeld())
                        {
                            mutex.ReleaseLock();
                        }
                    };
                    menus.Releases[openedMenu] = releaseMenu;
                    openedMenu.exitFunction += releaseMenu;
                    // Ownership of the lock passes to the menu only when one actually opened;
                    // otherwise it stays false and the lock is released below.
                    acquired = true;
                }
            }
            finally
            {
                // The ticket is completed on every path, including the early return, so the
                // request scope can accept the next click.
                menus.Requests.Complete(ticket);
                if (!acquired && mutex.IsLockHeld())
                {
                    mutex.ReleaseLock();
                }
            }
        }, () =>
        {
            // On a refused lock the "in use" message appears only if the same player is still on
            // the same screen and farm and the request hasn't been superseded.
            menus.PendingChests.Remove(chest);
            if (menus.Requests.IsCurrent(ticket)
                && Context.IsWorldReady
                && Context.ScreenId == screen
                && Game1.player == player
                && player.currentLocation == farm)
            {
                Game1.showRedMessage(
                    $"The {FarmhandData.GetRoleLabel(role)} chest is in use.");
            }
            menus.Requests.Complete(ticket);
        });
        // Returning true means the click was handled even though the menu may open in a later
        // tick.
        return true;
    }

    /// <summary>Refreshes pending chest locks and releases menus whose close callback was skipped.</summary>
    public void UpdateChestMenuLocks()
    {
        var state = chestMenus.Value;
        if (Context.IsWorldReady)
        {
            // Pending mutexes are driven forward each update while the world is ready; the
            // snapshot is needed because grant or refusal callbacks remove entries from
            // PendingChests during Update.
            foreach (var (chest, farm) in state.PendingChests.ToArray())
            {
                chest.GetMutex().Update(farm);
            }
        }
        // A menu that is no longer the active one has closed or been replaced, possibly without
        // its exit function running, so its lock is released here; the snapshot is needed because
        // each release removes its own entry.
        foreach (var (menu, release) in state.Releases.ToArray())
        {
            if (Game1.activeClickableMenu != menu)
            {
                release();
            }
        }
    }

    /// <summary>Releases every mutex owned by the current screen's chest menus.</summary>
    public void ReleaseAllChestMenuLocks()
    {
        var state = chestMenus.Value;
        // Invalidating the request scope first makes any lock grant still in flight fail its
        // IsCurrent check, so that grant releases the lock instead of opening a menu.
        state.Requests.Invalidate();
        foreach (var release in state.Releases.Values.ToArray())
        {
            release();
        }
    }

    /// <summary>Releases menu locks and clears caches for a destroyed split-screen client.</summary>
    public void ResetScreen()
    {
        // Locks must be released before the state objects are replaced, because the release
        // callbacks live only in the old ChestMenuState.
        ReleaseAllChestMenuLocks();
        chestMenus.Value = new ChestMenuState();
        worldIndexes.Value = new WorldIndex();
    }

    /// <summary>Finds the farm containing a worker building's parent building entry.</summary>
    public Farm? GetParentFarm(Building building)
    {
        // Buildings that the index doesn't know about, such as non-worker buildings, fall back to
        // a scan of every farm.
        UpdateWorldIndex();
        if (parentFarms.TryGetValue(building, out var farm))
        {
            return farm;
        }
        farm = Game1.locations?.OfType<Farm>()
            .FirstOrDefault(candidate => candidate.buildings.Contains(building));
        if (farm != null)
        {
            // The fallback result is cached only until the next index rebuild clears ParentFarms.
            parentFarms[building] = farm;
        }
        return farm;
    }

    /// <summary>Ensures the station chests of every worker home.</summary>
    public void EnsureAllStations()
    {
        // Only the main player creates, moves or fills station chests, so farmhands never mutate
        // shared world objects here.
        if (!Context.IsMainPlayer)
        {
            return;
        }
        // The list is copied because EnsureStations refreshes the index, which could clear the
        // live list during enumeration.
        foreach (var (_, building) in GetWorkerHouses().ToList())
        {
            EnsureStations(building);
        }
        InvalidateWorldIndex();
    }

    /// <summary>Reapplies the active texture override after a Data/Buildings edit.</summary>
    public void RefreshAllVisuals()
    {
        // Resetting each building's texture makes it pick up the texture named in the current
        // building data.
        foreach (var (_, building) in GetWorkerHouses())
        {
            building.resetTexture();
        }
    }

    /// <summary>Anchors a worker home's exterior station chests and moves its old interior storage out.</summary>
    public void EnsureStations(Building building)
    {
        // Buildings still under construction are skipped; a later call handles them once they are
        // finished.
        if (!Context.IsMainPlayer || building.isUnderConstruction(true))
        {
            return;
        }
        // The footprint is repaired first because the porch chest tiles are computed from
        // tilesWide and the human door.
        RepairIncompleteBuilding(building);
        var farm = GetParentFarm(building);
        if (farm == null)
        {
            return;
        }
        var interior = building.GetIndoors();
        var stationId = GetOrCreateStationId(building);
        // If any chest of this station, or any chest inside the old interior, is busy, the whole
        // pass is skipped and left for a later call, so no open chest is moved or emptied.
        if (farm.Objects.Values.OfType<Chest>().Any(chest =>
                chest.modData.GetValueOrDefault("garnovex.HomesteadFarmhands/StationId") == stationId
                && FarmhandChestAccess.IsBusy(chest))
            || interior != null
                && interior.Objects.Values.OfType<Chest>().Any(chest => FarmhandChestAccess.IsBusy(chest)))
        {
            return;
        }
        // Each call returns null when its porch tile is blocked or its chests are busy; the
        // interior steps below run only for chests that were actually anchored.
        var supply = EnsureExteriorChest(
            farm,
            interior,
            building,
            stationId,
            "Supply",
            "Farmhand Supply Locker",
            new Color(92, 130, 74)
        );
        var harvest = EnsureExteriorChest(
            farm,
            interior,
            building,
            stationId,
            "Harvest",
            "Farmhand Harvest Bin",
            new Color(176, 111, 47)
        );
        // The interior is migrated step by step: the ledger goes to Supply, remaining items go to
        // Supply and then Harvest, and the interior is dropped only when no player items are left.
        if (interior != null)
        {
            if (supply != null)
            {
                RemoveInteriorLedger(interior, supply);
            }
            if (supply != null && harvest != null)
            {
                MigrateLegacyInteriorContents(interior, supply, harvest);
            }
            if (supply != null && harvest != null
                && !HasInteriorPlayerItems(interior))
            {
                // Clearing indoors removes the saved room, which is why this happens only after
                // both exterior chests exist and HasInteriorPlayerItems reports nothing left.
                building.indoors.Value = null;
            }
        }
        InvalidateWorldIndex();
    }

    /// <summary>Gets the current station role chest, refreshing the index when stale.</summary>
    public Chest? GetRoleChest(Building building, string role)
    {
        UpdateWorldIndex();
        return roleChests.TryGetValue(building, out var byRole)
            && byRole.TryGetValue(role, out var chest)
                ? chest
                : null;
    }

    /// <summary>Determines whether an item is one of the worker-home station chests.</summary>
    public static bool IsRole(Object obj, string role)
    {
        // The role must match exactly and ordinally, so "supply" isn't treated as "Supply".
        return obj is Chest
            && obj.modData.TryGetValue("garnovex.HomesteadFarmhands/ChestRole", out var value)
            && string.Equals(value, role, StringComparison.Ordinal);
    }

    /// <summary>Applies the shared Supply-storage allowlist to one chest copy.</summary>
    public bool CanStoreInSupply(Chest chest, Item item)
    {
        // Chests that aren't Supply chests have no restriction, so every item passes.
        if (!IsRole(chest, "Supply"))
        {
            return true;
        }
        UpdateWorldIndex();
        // The chest's farm is found by searching the index for a building whose Supply chest is
        // this instance; if none is found, no aquarium requests are allowed.
        var home = roleChests
            .Where(pair => pair.Value.TryGetValue("Supply", out var candidate)
                && candidate == chest)
            .Select(pair => parentFarms.GetValueOrDefault(pair.Key))
            .FirstOrDefault(candidate => candidate != null);
        var pendingAquarium = home != null
            ? aquariums.GetPendingRequestItemIds(home)
            : new HashSet<string>(StringComparer.Ordinal);
        // Null or empty stacks are always refused; seeds that are fruit-tree saplings are reported
        // through the sapling flag rather than the seed flag.
        return item != null
            && item.Stack > 0
            && FarmhandSupplyPolicy.CanStore(
                item.QualifiedItemId,
                item is Tool,
                (item as Object)?.IsFenceItem() == true,
                item.Category == Object.baitCategory
                    || item.HasContextTag("bait_item"),
                item.Category == Object.SeedsCategory
                    && !FruitTree.TryGetData(item.ItemId, out _),
                item.Category == Object.fertilizerCategory,
                FruitTree.TryGetData(item.ItemId, out _),
                pendingAquarium.Contains(item.QualifiedItemId)
            );
    }

    /// <summary>Migrates and strictly anchors one exterior chest on its designated porch tile.</summary>
    private Chest? EnsureExteriorChest(
        Farm farm,
        GameLocation? interior,
        Building building,
        string stationId,
        string role,
        string name,
        Color color
    )
    {
        // Example: a building at tileX 10 that is 7 tiles wide puts Supply at x 10 and Harvest at
        // x 16, both on the human door's row.
        var porch = GetExteriorChestTile(building, role);
        var tile = porch.ToVector2();
        // The exterior chest must match both the role and this building's station ID, so another
        // building's chest of the same role on the farm isn't taken over.
        var chest = farm.Objects.Values
            .OfType<Chest>()
            .FirstOrDefault(candidate => IsRole(candidate, role)
                && string.Equals(
                    candidate.modData.GetValueOrDefault("garnovex.HomesteadFarmhands/StationId"),
                    stationId,
                    StringComparison.Ordinal
                ));
        // The old interior chest is matched by role only, because interior chests belong to this
        // building alone.
        var interiorChest = interior?.Objects.Values
            .OfType<Chest>()
            .FirstOrDefault(candidate => IsRole(candidate, role));
        // A same-role chest already sitting on the porch tile is adopted and restamped below; any
        // other object there blocks anchoring, and the interior is left untouched.
        if (farm.Objects.TryGetValue(tile, out var existing) && existing != chest)
        {
            if (existing is Chest occupyingChest && IsRole(occupyingChest, role))
            {
                chest = occupyingChest;
            }
            else
            {
                monitor.Log(
                    $"Couldn't anchor {name} at {tile}; that porch tile contains {existing.DisplayName}. Existing interior storage was left untouched.",
                    LogLevel.Error
                );
                return null;
            }
        }
        // A busy chest is never moved, converted or emptied; the caller retries on a later pass.
        if (FarmhandChestAccess.IsBusy(chest) || FarmhandChestAccess.IsBusy(interiorChest))
        {
            return null;
        }
        // With no exterior chest, the interior chest itself is moved out, which carries its
        // contents and modData with it.
        if (chest == null && interiorChest != null)
        {
            interior!.Objects.Remove(interiorChest.TileLocation);
            chest = interiorChest;
        }
        if (chest == null)
        {
            // The new chest is created at the zero tile; the placement step below moves it to the
            // porch tile.
            chest = new Chest(
                playerChest: true,
                Vector2.Zero,
                itemId: "130"
            ) { Name = name };
        }
        // Items that don't fit stay in the interior chest, which is removed only once it is empty,
        // so nothing is discarded.
        if (interiorChest != null && interiorChest != chest)
        {
            MoveContents(interiorChest, chest);
            if (interiorChest.isEmpty())
            {
                interior!.Objects.Remove(interiorChest.TileLocation);
            }
        }
        // A Harvest chest of any other type is replaced by a new chest of the required type that
        // copies its modData and takes its contents, and the old instance is removed from the
        // farm.
        if (role == "Harvest"
            && chest.QualifiedItemId != "(BC)BigStoneChest")
        {
            var standardChest = new Chest(true, tile, "BigStoneChest");
            foreach (var entry in chest.modData.Pairs)
            {
                standardChest.modData[entry.Key] = entry.Value;
            }
            MoveContents(chest, standardChest);
            var oldLocation = farm.Objects.Pairs
                .Where(pair => pair.Value == chest)
                .Select(pair => (Vector2?)pair.Key)
                .FirstOrDefault();
            if (oldLocation is Vector2 mappedOldLocation)
            {
                farm.Objects.Remove(mappedOldLocation);
            }
            chest = standardChest;
        }
        // The placement is found by reference rather than by TileLocation, which may be stale for
        // chests that were just moved or created.
        var actualLocation = farm.Objects.Pairs
            .Where(pair => pair.Value == chest)
            .Select(pair => (Vector2?)pair.Key)
            .FirstOrDefault();
        // A chest not already on the porch tile is removed from its old farm key and re-added at
        // the porch tile, keeping at most one farm entry per chest.
        if (actualLocation != tile)
        {
            if (actualLocation is Vector2 mappedActualLocation)
            {
                farm.Objects.Remove(mappedActualLocation);
            }
            chest.TileLocation = tile;
            farm.Objects.Add(tile, chest);
        }
        // Role settings, station ID and invisibility are reapplied on every pass, so edited or
        // migrated chests are brought back into line.
        ConfigureRoleChest(chest, role, name, color);
        chest.modData["garnovex.HomesteadFarmhands/StationId"] = stationId;
        chest.isTemporarilyInvisible = true;
        return chest;
    }

    /// <summary>Stamps a worker home's exclusive exterior station identity.</summary>
    private static string GetOrCreateStationId(Building building)
    {
        // A blank or whitespace ID is replaced; a new ID is a GUID in its 32-hex-digit form
        // without hyphens, written to the building so later passes reuse it.
        var stationId = building.modData.GetValueOrDefault("garnovex.HomesteadFarmhands/StationId");
        if (!string.IsNullOrWhiteSpace(stationId))
        {
            return stationId;
        }
        stationId = Guid.NewGuid().ToString("N");
        building.modData["garnovex.HomesteadFarmhands/StationId"] = stationId;
        return stationId;
    }

    /// <summary>Gets the farm chest tile beside the worker-home porch for a role.</summary>
    private static Point GetExteriorChestTile(Building building, string role)
    {
        var humanDoor = building.getPointForHumanDoor();
        // Supply sits on the building's leftmost column and any other role on its rightmost
        // column, both on the human door's row.
        var x = role == "Supply"
            ? building.tileX.Value
            : building.tileX.Value + building.tilesWide.Value - 1;
        return new Point(x, humanDoor.Y);
    }

    /// <summary>Moves known contracts into SUPPLY only while preserving any unexpected contents.</summary>
    private void RemoveInteriorLedger(GameLocation interior, Chest supply)
    {
        // Only the first Ledger-role chest found is migrated; if it can't be fully emptied, it is
        // kept and a warning is logged.
        var ledger = interior.Objects.Values.OfType<Chest>()
            .FirstOrDefault(chest => IsRole(chest, "Ledger"));
        if (ledger == null)
        {
            return;
        }
        MoveContents(ledger, supply);
        if (ledger.isEmpty())
        {
            interior.Objects.Remove(ledger.TileLocation);
        }
        else
        {
            monitor.Log(
                "The old interior CONTRACTS chest still contains items which didn't fit in SUPPLIES, so it was preserved.",
                LogLevel.Warn
            );
        }
    }

    /// <summary>Moves pre-v4 interior furniture and worker loose items to exterior storage without cloning them.</summary>
    private void MigrateLegacyInteriorContents(GameLocation interior, Chest supply, Chest harvest)
    {
        // Furniture carrying the furnished marker is removed without being stored, while other
        // furniture goes to Supply, then Harvest, and is put back in the room only if the leftover
        // is still furniture.
        foreach (var furniture in interior.furniture.ToArray())
        {
            interior.furniture.Remove(furniture);
            if (furniture.modData.ContainsKey("garnovex.HomesteadFarmhands/InteriorFurnishedV2"))
            {
                continue;
            }
            if (supply.addItem(furniture) is { } leftover
                && harvest.addItem(leftover) is Furniture placeableLeftover)
            {
                interior.furniture.Add(placeableLeftover);
            }
        }
        // Station-role chests and marker objects stay in place; every other object is removed,
        // stored, and any leftover is put back on its original tile.
        foreach (var (position, obj) in interior.Objects.Pairs.ToArray())
        {
            if (IsRole(obj, "Supply")
                || IsRole(obj, "Harvest")
                || IsRole(obj, "Ledger")
                || obj.modData.ContainsKey("garnovex.HomesteadFarmhands/InteriorFurnishedV2"))
            {
                continue;
            }
            interior.Objects.Remove(position);
            if (supply.addItem(obj) is { } leftover
                && harvest.addItem(leftover) is Object mapObject)
            {
                mapObject.TileLocation = position;
                interior.Objects.Add(position, mapObject);
            }
        }
        // The warning goes out once per pass whenever anything remains, and the room is kept so a
        // later pass can finish the migration.
        if (HasInteriorPlayerItems(interior))
        {
            monitor.Log(
                "Some lodge-interior items couldn't fit in the exterior chests. The saved room was preserved for the next migration attempt.",
                LogLevel.Warn
            );
        }
    }

    /// <summary>Detects player-owned furniture or ordinary loose items remaining inside a saved lodge.</summary>
    private static bool HasInteriorPlayerItems(GameLocation interior)
    {
        // Any non-empty chest counts, including role chests, as does any unmarked object that
        // isn't a role chest; marked furniture and marked objects never count.
        return interior.furniture.Any(item =>
            !item.modData.ContainsKey("garnovex.HomesteadFarmhands/InteriorFurnishedV2")
        ) || interior.Objects.Values.Any(obj =>
            obj is Chest chest && !chest.isEmpty()
            || !obj.modData.ContainsKey("garnovex.HomesteadFarmhands/InteriorFurnishedV2")
            && !IsRole(obj, "Supply")
            && !IsRole(obj, "Harvest")
            && !IsRole(obj, "Ledger")
        );
    }

    /// <summary>Moves existing items between station chests while preserving what fits in the destination.</summary>
    private static void MoveContents(Chest source, Chest destination)
    {
        // The item list is copied before removal; whatever addItem can't take is added back to the
        // source, and nulls are cleared from both chests afterwards.
        foreach (var item in source.Items.Where(item => item != null).ToArray())
        {
            source.Items.Remove(item);
            if (destination.addItem(item) is { } leftover)
            {
                source.addItem(leftover);
            }
        }
        source.clearNulls();
        destination.clearNulls();
    }

    /// <summary>Applies exactly one exterior station role and its network relay settings.</summary>
    private static void ConfigureRoleChest(
        Chest chest,
        string role,
        string name,
        Color color
    )
    {
        // Both roles become strong, unmovable chests with the given name and color, and the role
        // key always overwrites any earlier role.
        chest.Name = name;
        chest.playerChoiceColor.Value = color;
        chest.fragility.Value = Object.fragility_Strong;
        chest.CanBeGrabbed = false;
        chest.modData["garnovex.HomesteadFarmhands/ChestRole"] = role;
        // Harvest chests have relay input off and locked and output on but unlocked, and they
        // block player stores.
        if (role == "Harvest")
        {
            NetworkRelayContract.SetChestInputEnabled(chest.modData, false);
            NetworkRelayContract.SetChestOutputEnabled(chest.modData, true);
            NetworkRelayContract.SetInputControlLocked(chest.modData, true);
            NetworkRelayContract.SetOutputControlLocked(chest.modData, false);
            chest.modData["garnovex.HomesteadFarmhands/HarvestPlayerStore"] = "Disable";
            return;
        }
        // Supply chests have relay input and output both off and locked, and the Harvest-only
        // player-store key is removed in case the chest held that role before.
        NetworkRelayContract.SetChestInputEnabled(chest.modData, false);
        NetworkRelayContract.SetChestOutputEnabled(chest.modData, false);
        NetworkRelayContract.SetInputControlLocked(chest.modData, true);
        NetworkRelayContract.SetOutputControlLocked(chest.modData, true);
        chest.modData.Remove("garnovex.HomesteadFarmhands/HarvestPlayerStore");
    }

    /// <summary>Reloads the building data of worker homes whose footprint collapsed to a single row or column.</summary>
    private void RepairIncompleteBuilding(Building building)
    {
        // Only footprints that have collapsed to a single row or column are reloaded; normal
        // buildings return at once.
        if (building.tilesWide.Value > 1 && building.tilesHigh.Value > 1)
        {
            return;
        }
        var data = building.GetData();
        if (data == null)
        {
            monitor.LogOnce(
                "Couldn't reload the Worker Farmhouse building data.",
                LogLevel.Error
            );
            return;
        }
        building.LoadFromBuildingData(data, false, false);
    }

    /// <summary>Adds a positive-amount material row to a cloned construction recipe.</summary>
    private static void AddMaterial(
        ICollection<BuildingMaterial> materials,
        string itemId,
        int amount
    )
    {
        // Zero or negative amounts add no row at all rather than a material with a zero count.
        if (amount > 0)
        {
            materials.Add(new BuildingMaterial
            {
                ItemId = itemId,
                Amount = amount,
            });
        }
    }

    /// <summary>Per-screen world data recomputed from the current farm roster.</summary>
    private sealed class WorldIndex
    {
        /// <summary>Modded worker houses and their parent farms.</summary>
        public readonly List<(Farm Farm, Building Building)> WorkerHouses = [];

        /// <summary>Parent-farm lookup keyed by building instance.</summary>
        public readonly Dictionary<Building, Farm> ParentFarms = [];

        /// <summary>Station-matched role chests keyed by building instance.</summary>
        public readonly Dictionary<Building, Dictionary<string, Chest>> RoleChests = [];

        /// <summary>Maximum discovery rate for the current screen.</summary>
        public readonly WorldIndexRefreshPolicy Policy = new(30);

        /// <summary>In-world time of the previous dirty/tick observation.</summary>
        public TimeSpan LastTick = TimeSpan.MinValue;
    }

    /// <summary>Menu, exit callback, and completion-ticket state for one client screen.</summary>
    private sealed class ChestMenuState
    {
        /// <summary>Mutex release callbacks keyed by menu.</summary>
        public readonly Dictionary<IClickableMenu, IClickableMenu.onExit> Releases = [];

        /// <summary>The chest and farm of a mutex request whose menu has not opened yet.</summary>
        public readonly Dictionary<Chest, Farm> PendingChests = [];

        /// <summary>Cancels lock completions from superseded or disconnected chest actions.</summary>
        public readonly DeferredRequestScope Requests = new();
    }
}
