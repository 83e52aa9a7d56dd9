/*
 * Manages a temporary wand tool that only the host may hold. It adds the tool's definition to
 * Data/Tools and grants it to the host. Inventory, chest and debris events are watched so any copy
 * found outside the host's inventory is destroyed and replaced there. Every copy is removed on
 * load and before the overnight save. TryUse routes a wand click to an animal, a building or empty
 * ground, which opens dialogue menus to rehome animals, move buildings, plant a greenhouse or
 * place a coop. Coop placement spans two calls that share the pending* fields. BeginCoopPlacement
 * must run before CompleteAdminCoopPlacement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.GameData;
using StardewValley.GameData.Buildings;
using StardewValley.GameData.Tools;
using StardewValley.Internal;
using StardewValley.Menus;
using StardewValley.Objects;
using StardewValley.TerrainFeatures;
using SObject = StardewValley.Object;

namespace QuantumFarm
{
    internal sealed class AdminToolManager
    {
        private readonly IModHelper helper;
        private readonly IMonitor monitor;
        private readonly HomesteadManager homesteadManager;
        private readonly ModConfig config;
        /// <summary>
        /// True while OnRecoveryCheckTick is subscribed to UpdateTicked. ScheduleRecoveryCheck and
        /// CancelRecoveryCheck use it so the handler is added at most once and removed only when it
        /// was added.
        /// </summary>
        private bool recoveryCheckScheduled;
        /// <summary>
        /// CompleteAdminCoopPlacement acts only when it receives this exact menu instance, so build
        /// completions from any other carpenter menu are ignored.
        /// </summary>
        private CarpenterMenu pendingCoopPlacementMenu;
        private Farm pendingCoopPlacementFarm;
        /// <summary>
        /// A snapshot of the farm's buildings taken before placement starts. The new coop is found
        /// as a Coop-type building that is not in this set.
        /// </summary>
        private HashSet<Building> buildingsBeforeCoopPlacement;

        /// <summary>
        /// The mod's own ID is part of the key, which keeps it apart from other entries in
        /// Data/Tools. The same key is used for injection and item creation.
        /// </summary>
        private string ToolItemId
            => $"{helper.ModRegistry.ModID}_HomesteadAdmin";

        /// <summary>
        /// The "(T)" prefix makes this the tool-qualified ID. ItemRegistry.Create uses it, and
        /// IsAdminTool compares against it.
        /// </summary>
        internal string ToolQualifiedItemId
            => $"(T){ToolItemId}";

        private string ToolTextureAsset
            => helper.ModContent.GetInternalAssetName("assets/admin-wand-tools.png").Name;

        public AdminToolManager(IModHelper helper, IMonitor monitor, HomesteadManager homesteadManager, ModConfig config)
        {
            this.helper = helper;
            this.monitor = monitor;
            this.homesteadManager = homesteadManager;
            this.config = config;
        }

        /// <summary>
        /// Acts only on requests for Data/Tools and adds or overwrites a single entry keyed by
        /// ToolItemId. Any other asset request passes through untouched.
        /// </summary>
        public void InjectAssets(AssetRequestedEventArgs e)
        {
            if (!e.NameWithoutLocale.IsEquivalentTo("Data/Tools"))
                return;

            e.Edit(asset =>
            {
                IAssetDataForDictionary<string, ToolData> data = asset.AsDictionary<string, ToolData>();
                // ClassName selects the Tool subclass that ItemRegistry creates. Wand behaviour is
                // decided by qualified ID in IsAdminTool and TryUse, not by this class.
                data.Data[ToolItemId] = new ToolData
                {
                    ClassName = "Hoe",
                    Name = "Homestead Administrator's Wand",
                    DisplayName = "Homestead Administrator's Wand",
                    Description = "Temporary host-only tool. Move farm assets or instantly create homestead setups. Expires tonight.",
                    Texture = ToolTextureAsset,
                    SpriteIndex = 0,
                    MenuSpriteIndex = 0,
                    AttachmentSlots = -1,
                    UpgradeLevel = 0,
                    CanBeLostOnDeath = false
                };
            });
        }

        /// <summary>
        /// Returns true when the host ends up holding exactly one copy, whether it was already
        /// there or is newly added. Returns false when the world isn't ready, the caller isn't the
        /// host, the config disables the tool, or the inventory is full. showStatus only controls
        /// the refusal and already-owned messages; the success message at the end always shows.
        /// </summary>
        public bool TryGrantAdminTool(bool showStatus = false)
        {
            if (!Context.IsWorldReady)
                return false;

            if (!Context.IsMainPlayer)
            {
                if (showStatus)
                    Game1.addHUDMessage(new HUDMessage("Only the host can obtain the Homestead Administrator's Wand.", HUDMessage.error_type));
                return false;
            }

            if (!config.EnableAdminTool)
            {
                if (showStatus)
                    Game1.addHUDMessage(new HUDMessage("The host admin wand is disabled in QuantumFarm's settings.", HUDMessage.error_type));
                return false;
            }

            // If the host already holds a copy, that instance is kept and every other copy in the
            // world is deleted, so duplicates left in chests or on the ground disappear.
            Item existingTool = Game1.player.Items.FirstOrDefault(IsAdminTool);
            if (existingTool is not null)
            {
                RemoveAdminToolsExcept(existingTool);
                if (showStatus)
                    Game1.addHUDMessage(new HUDMessage("The Homestead Administrator's Wand is already in your inventory.", HUDMessage.newQuest_type));
                return true;
            }

            // The host holds none here, so every copy elsewhere is deleted before a fresh one is
            // created. This keeps the world at one copy after the grant.
            RemoveAdminToolsExcept();

            if (Game1.player.freeSpotsInInventory() <= 0)
            {
                monitor.Log("The host inventory is full, so the Homestead Administrator's Wand couldn't be added.", LogLevel.Warn);
                if (showStatus)
                    Game1.addHUDMessage(new HUDMessage("Make room in your inventory, then press the admin-wand key again.", HUDMessage.error_type));
                return false;
            }

            Game1.player.addItemToInventory(ItemRegistry.Create<Tool>(ToolQualifiedItemId));
            Game1.addHUDMessage(new HUDMessage("The temporary Homestead Administrator's Wand was added to your inventory.", HUDMessage.newQuest_type));
            return true;
        }

        /// <summary>
        /// A null item yields a null ID, which never equals the qualified ID, so null returns
        /// false.
        /// </summary>
        public bool IsAdminTool(Item item)
            => item?.QualifiedItemId == ToolQualifiedItemId;

        /// <summary>
        /// Deletes every copy, since no instance is kept. Cancelling first stops a pending tick
        /// from acting on the freshly loaded world.
        /// </summary>
        public void RemoveAdminToolsOnLoad()
        {
            if (!Context.IsMainPlayer || !Context.IsWorldReady)
                return;

            CancelRecoveryCheck();
            int removed = RemoveAdminToolsExcept();
            if (removed > 0)
                monitor.Log($"Removed {removed} expired Homestead Administrator's Wand instance(s) while loading the save.", LogLevel.Debug);
        }

        /// <summary>
        /// The same full removal runs before the overnight save, so the wand never survives into
        /// the next day. If a removal still schedules a check, the tick finds no copy anywhere and
        /// restores nothing.
        /// </summary>
        public void OnDayEnding(object sender, DayEndingEventArgs e)
        {
            if (!Context.IsMainPlayer || !Context.IsWorldReady)
                return;

            CancelRecoveryCheck();
            int removed = RemoveAdminToolsExcept();
            if (removed > 0)
                monitor.Log($"Expired {removed} Homestead Administrator's Wand instance(s) before the overnight save.", LogLevel.Debug);
        }

        /// <summary>
        /// Unsubscribes any pending tick check so it cannot run after the world is unloaded.
        /// </summary>
        public void OnReturnedToTitle(object sender, ReturnedToTitleEventArgs e)
            => CancelRecoveryCheck();

        /// <summary>
        /// When a copy is added and the changed player is the master player holding one, the extras
        /// are purged. Any other addition is treated as misplaced. When a copy leaves the
        /// inventory, the decision is deferred one tick. By then the item has landed wherever it
        /// went, and a trashed wand no longer exists anywhere and is not restored.
        /// </summary>
        public void OnInventoryChanged(object sender, InventoryChangedEventArgs e)
        {
            if (!Context.IsMainPlayer || !Context.IsWorldReady)
                return;

            Item keep = Game1.player.Items.FirstOrDefault(IsAdminTool);
            if (e.Added.Any(IsAdminTool))
            {
                // Only the host's canonical inventory may retain an instance.
                if (keep is not null && e.Player.UniqueMultiplayerID == Game1.MasterPlayer.UniqueMultiplayerID)
                    RemoveAdminToolsExcept(keep);
                else
                    ReturnMisplacedAdminTool();
            }

            if (e.Removed.Any(IsAdminTool))
                ScheduleRecoveryCheck();
        }

        /// <summary>
        /// Any copy put into a chest is treated as misplaced and brought back to the host.
        /// </summary>
        public void OnChestInventoryChanged(object sender, ChestInventoryChangedEventArgs e)
        {
            if (Context.IsMainPlayer && Context.IsWorldReady && e.Added.Any(IsAdminTool))
                ReturnMisplacedAdminTool();
        }

        /// <summary>
        /// Debris is matched either by its item instance or by its item ID string, so dropped
        /// debris with only an ID still counts as the wand.
        /// </summary>
        public void OnDebrisListChanged(object sender, DebrisListChangedEventArgs e)
        {
            if (!Context.IsMainPlayer || !Context.IsWorldReady)
                return;

            bool adminDebris = e.Added.Any(debris =>
                IsAdminTool(debris?.item)
                || string.Equals(debris?.itemId?.Value, ToolQualifiedItemId, StringComparison.Ordinal));

            if (adminDebris)
                ReturnMisplacedAdminTool();
        }

        /// <summary>
        /// The misplaced copy is never moved back. All copies are deleted and a new one is created
        /// in the host's inventory. If the host already holds a copy, only the extras are deleted.
        /// </summary>
        private void ReturnMisplacedAdminTool()
        {
            Item keep = Game1.player.Items.FirstOrDefault(IsAdminTool);
            if (keep is not null)
            {
                RemoveAdminToolsExcept(keep);
                return;
            }

            RemoveAdminToolsExcept();
            // All copies are already gone at this point, so with a full inventory the host has no
            // wand until a new one is granted.
            if (Game1.player.freeSpotsInInventory() <= 0)
            {
                Game1.addHUDMessage(new HUDMessage("The admin wand couldn't return because your inventory is full. Press the recovery key after making room.", HUDMessage.error_type));
                return;
            }

            Game1.player.addItemToInventory(ItemRegistry.Create<Tool>(ToolQualifiedItemId));
            Game1.addHUDMessage(new HUDMessage("The temporary admin wand must stay in your inventory unless you trash it.", HUDMessage.error_type));
        }

        /// <summary>
        /// Walks every item context the game exposes and removes each wand except the one matched
        /// by reference to keep. With keep null, every copy is removed. Returning true keeps the
        /// walk going, and the return value is the number of removals.
        /// </summary>
        private int RemoveAdminToolsExcept(Item keep = null)
        {
            int removed = 0;

            Utility.ForEachItemContext((in ForEachItemContext context) =>
            {
                if (IsAdminTool(context.Item) && !ReferenceEquals(context.Item, keep))
                {
                    context.RemoveItem();
                    removed++;
                }

                return true;
            });

            return removed;
        }

        /// <summary>
        /// Returns true once any wand is found that isn't in the host's inventory. The lambda
        /// returns !found, so the walk stops at the first hit.
        /// </summary>
        private bool AdminToolExistsOutsideHostInventory()
        {
            bool found = false;

            Utility.ForEachItem(item =>
            {
                if (IsAdminTool(item) && !Game1.player.Items.Contains(item))
                    found = true;

                return !found;
            });

            return found;
        }

        private void ScheduleRecoveryCheck()
        {
            // Several removals in one tick only subscribe the handler once.
            if (recoveryCheckScheduled)
                return;

            recoveryCheckScheduled = true;
            helper.Events.GameLoop.UpdateTicked += OnRecoveryCheckTick;
        }

        /// <summary>
        /// Runs once per schedule. Cancelling first unsubscribes the handler before it acts. If the
        /// host still holds a copy, for example after moving it within the inventory, extras are
        /// purged. If a copy exists only elsewhere, it is returned. If none exist, nothing happens.
        /// </summary>
        private void OnRecoveryCheckTick(object sender, UpdateTickedEventArgs e)
        {
            CancelRecoveryCheck();

            if (!Context.IsMainPlayer || !Context.IsWorldReady)
                return;

            Item keep = Game1.player.Items.FirstOrDefault(IsAdminTool);
            if (keep is not null)
                RemoveAdminToolsExcept(keep);
            else if (AdminToolExistsOutsideHostInventory())
                ReturnMisplacedAdminTool();
        }

        private void CancelRecoveryCheck()
        {
            if (!recoveryCheckScheduled)
                return;

            recoveryCheckScheduled = false;
            helper.Events.GameLoop.UpdateTicked -= OnRecoveryCheckTick;
        }

        /// <summary>
        /// Returns false only for tools other than the wand. Any wand use returns true, including
        /// refusals and wrong-location messages. Targets are checked in a fixed order: an animal
        /// under the cursor first, then a farm building, then bare farm ground.
        /// </summary>
        public bool TryUse(Tool tool, GameLocation location, int pixelX, int pixelY, Farmer who)
        {
            if (!IsAdminTool(tool))
                return false;

            // Requires both that this instance is the main player and that the user is the master
            // player, so a farmhand's use is refused.
            if (!Context.IsMainPlayer || who.UniqueMultiplayerID != Game1.MasterPlayer.UniqueMultiplayerID)
            {
                Game1.addHUDMessage(new HUDMessage("Only the host can use the homestead administration tool.", HUDMessage.error_type));
                return true;
            }

            FarmAnimal animal = FindAnimal(location, pixelX, pixelY);
            if (animal is not null)
            {
                OpenAnimalFarmMenu(animal);
                return true;
            }

            if (location is Farm farm)
            {
                // Pixel coordinates become tile coordinates by integer division. With a 64-pixel
                // tile, pixel (200, 130) maps to tile (3, 2).
                Vector2 tile = new(pixelX / Game1.tileSize, pixelY / Game1.tileSize);
                Building building = farm.buildings.FirstOrDefault(candidate => candidate.occupiesTile(tile));
                if (building is not null)
                {
                    // Only greenhouses on homesteads get the strawberry option. A main-farm
                    // greenhouse goes to the move menu, which rejects it as essential.
                    if (homesteadManager.IsHomestead(farm) && IsGreenhouseBuilding(building))
                        OpenGreenhouseActionMenu(building);
                    else
                        OpenBuildingFarmMenu(farm, building);
                    return true;
                }

                OpenGroundActionMenu(farm, tile);
                return true;
            }

            // Reached for any non-farm location where no animal was hit, including an animal house
            // with no animal under the cursor.
            Game1.addHUDMessage(new HUDMessage("Use the wand on a farm, building, or farm animal.", HUDMessage.error_type));
            return true;
        }

        private void OpenGroundActionMenu(Farm farm, Vector2 tile)
        {
            Response[] responses =
            {
                new("Coop", "Build a coop with 3 chickens"),
                new("Cancel", "Cancel")
            };

            // The callback captures the farm and tile, so placement begins where the wand was
            // used.
            Game1.currentLocation.createQuestionDialogue(
                "What should the Administrator's Wand create here?",
                responses,
                (_, answer) =>
                {
                    if (answer == "Coop")
                        BeginCoopPlacement(farm, tile);
                });
        }

        /// <summary>
        /// Builds a free, instant variant of the game's Coop data. Visuals, skins and size are
        /// copied, while cost, build days and materials are zeroed. The carpenter menu's blueprints
        /// are replaced with this single entry, which is made active and centred on the clicked
        /// tile. The pending fields and the building snapshot are set before the menu opens,
        /// because CompleteAdminCoopPlacement depends on them. Starting another placement
        /// overwrites them, so only the latest menu can complete.
        /// </summary>
        private void BeginCoopPlacement(Farm farm, Vector2 initialTile)
        {
            if (!Game1.buildingData.TryGetValue("Coop", out BuildingData baseCoop))
            {
                Game1.addHUDMessage(new HUDMessage("The base coop building data could not be loaded.", HUDMessage.error_type));
                return;
            }

            BuildingData magicalCoop = new BuildingData
            {
                Name = baseCoop.Name,
                NameForGeneralType = baseCoop.NameForGeneralType,
                Description = "Instantly place a coop with three full-grown chickens.",
                Texture = baseCoop.Texture,
                Skins = baseCoop.Skins,
                Size = baseCoop.Size,
                SourceRect = baseCoop.SourceRect,
                BuildMenuDrawOffset = baseCoop.BuildMenuDrawOffset,
                BuildDays = 0,
                BuildCost = 0,
                BuildMaterials = new(),
                MagicalConstruction = true
            };

            CarpenterMenu carpenter = new("Robin", farm);
            carpenter.Blueprints.Clear();
            carpenter.Blueprints.Add(new CarpenterMenu.BlueprintEntry(0, "Coop", magicalCoop));
            carpenter.SetNewActiveBlueprint(0);
            carpenter.TargetViewportCenterOnTile = initialTile;

            pendingCoopPlacementMenu = carpenter;
            pendingCoopPlacementFarm = farm;
            buildingsBeforeCoopPlacement = farm.buildings.ToHashSet();
            carpenter.setUpForBuildingPlacement();
            Game1.activeClickableMenu = carpenter;
        }

        /// <summary>
        /// Acts only for a successful build from the menu recorded by BeginCoopPlacement. Otherwise
        /// it returns without touching the pending state. If the snapshot is null, any Coop-type
        /// building matches. The type comparison ignores case.
        /// </summary>
        internal void CompleteAdminCoopPlacement(CarpenterMenu menu, bool wasBuilt)
        {
            if (!wasBuilt || !ReferenceEquals(menu, pendingCoopPlacementMenu) || pendingCoopPlacementFarm is null)
                return;

            Building coop = pendingCoopPlacementFarm.buildings.FirstOrDefault(building =>
                (buildingsBeforeCoopPlacement is null || !buildingsBeforeCoopPlacement.Contains(building))
                && string.Equals(building.buildingType.Value, "Coop", StringComparison.OrdinalIgnoreCase));

            if (coop is null)
            {
                monitor.Log("The admin coop was built, but QuantumFarm couldn't identify the new building to add chickens.", LogLevel.Error);
                ClearPendingCoopPlacement();
                return;
            }

            // Owner and parent are set and construction counters cleared before UpdateIndoorParent
            // and load. This order gives GetIndoors a ready interior to adopt animals into.
            long ownerId = GetFarmOwnerId(pendingCoopPlacementFarm);
            coop.owner.Value = ownerId;
            coop.daysOfConstructionLeft.Value = 0;
            coop.daysUntilUpgrade.Value = 0;
            coop.parentLocationName.Value = pendingCoopPlacementFarm.NameOrUniqueName;
            coop.UpdateIndoorParent();
            coop.load();

            if (coop.GetIndoors() is not AnimalHouse animalHouse)
            {
                monitor.Log("The admin coop was placed, but its animal-house interior wasn't available.", LogLevel.Error);
                ClearPendingCoopPlacement();
                return;
            }

            // Three fully grown chickens with fresh multiplayer IDs are adopted. The occupant
            // count is then set from the interior's resident list rather than incremented, so it
            // matches the list exactly.
            for (int index = 0; index < 3; index++)
            {
                FarmAnimal chicken = new("White Chicken", Game1.Multiplayer.getNewID(), ownerId);
                chicken.growFully();
                animalHouse.adoptAnimal(chicken);
            }
            coop.currentOccupants.Value = animalHouse.animalsThatLiveHere.Count;

            Game1.addHUDMessage(new HUDMessage(
                $"Created a coop with 3 full-grown chickens on {GetFarmDisplayName(pendingCoopPlacementFarm)}.",
                HUDMessage.newQuest_type));
            monitor.Log($"Admin placed a coop with 3 full-grown chickens at ({coop.tileX.Value}, {coop.tileY.Value}) on {pendingCoopPlacementFarm.NameOrUniqueName} for owner {ownerId}.", LogLevel.Info);
            ClearPendingCoopPlacement();
        }

        private void ClearPendingCoopPlacement()
        {
            pendingCoopPlacementMenu = null;
            pendingCoopPlacementFarm = null;
            buildingsBeforeCoopPlacement = null;
        }

        /// <summary>
        /// A homestead's owner ID is stored as a string and parsed, so "12345" becomes 12345. A
        /// non-homestead farm, or an ID that fails to parse, falls back to the master player's ID.
        /// </summary>
        private long GetFarmOwnerId(Farm farm)
        {
            if (homesteadManager.IsHomestead(farm) && long.TryParse(homesteadManager.GetOwnerId(farm), out long ownerId))
                return ownerId;

            return Game1.MasterPlayer.UniqueMultiplayerID;
        }

        private void OpenGreenhouseActionMenu(Building greenhouseBuilding)
        {
            Response[] responses =
            {
                new("Strawberries", "Plant 100 strawberries in four 5x5 patches"),
                new("Cancel", "Cancel")
            };

            Game1.currentLocation.createQuestionDialogue(
                "What should the Administrator's Wand do to this greenhouse?",
                responses,
                (_, answer) =>
                {
                    if (answer == "Strawberries")
                        PopulateGreenhouseWithStrawberries(greenhouseBuilding);
                });
        }

        /// <summary>
        /// Inside an 11x11 area, row 5 and column 5 are skipped. That leaves four 5x5 blocks split
        /// by a one-tile cross, giving 10 × 10 = 100 watered, fully grown crops.
        /// FindEmptyStrawberryPlot has already checked that none of these tiles holds a terrain
        /// feature, so the Add calls find free keys.
        /// </summary>
        private void PopulateGreenhouseWithStrawberries(Building greenhouseBuilding)
        {
            GameLocation greenhouse = greenhouseBuilding.GetIndoors();
            if (greenhouse?.Map is null)
            {
                Game1.addHUDMessage(new HUDMessage("That greenhouse interior is not available.", HUDMessage.error_type));
                return;
            }

            Point? plotOrigin = FindEmptyStrawberryPlot(greenhouse);
            if (!plotOrigin.HasValue)
            {
                Game1.addHUDMessage(new HUDMessage("No empty 11x11 diggable area is available for four separated 5x5 strawberry patches.", HUDMessage.error_type));
                return;
            }

            for (int row = 0; row < 11; row++)
            {
                if (row == 5)
                    continue;

                for (int column = 0; column < 11; column++)
                {
                    if (column == 5)
                        continue;

                    int tileX = plotOrigin.Value.X + column;
                    int tileY = plotOrigin.Value.Y + row;
                    Vector2 tile = new(tileX, tileY);
                    HoeDirt dirt = new(HoeDirt.watered, greenhouse);
                    greenhouse.terrainFeatures.Add(tile, dirt);
                    dirt.crop = new Crop("745", tileX, tileY, greenhouse);
                    dirt.crop.growCompletely();
                }
            }

            Game1.addHUDMessage(new HUDMessage(
                "Planted 100 harvest-ready strawberries in four 5x5 greenhouse patches.",
                HUDMessage.newQuest_type));
            monitor.Log($"Admin planted 100 strawberries in {greenhouse.NameOrUniqueName} at 11x11 origin {plotOrigin.Value}.", LogLevel.Info);
        }

        /// <summary>
        /// Scans origins row by row from the top-left corner, sized by the first map layer. It
        /// returns the first origin where all 100 planting tiles are diggable on the Back layer and
        /// free of objects, terrain features and furniture. The gap row and column are not checked.
        /// A map narrower or shorter than 11 tiles skips the loops and returns null.
        /// </summary>
        private static Point? FindEmptyStrawberryPlot(GameLocation greenhouse)
        {
            int mapWidth = greenhouse.Map.Layers[0].LayerWidth;
            int mapHeight = greenhouse.Map.Layers[0].LayerHeight;

            for (int originY = 0; originY <= mapHeight - 11; originY++)
            {
                for (int originX = 0; originX <= mapWidth - 11; originX++)
                {
                    bool isEmpty = true;
                    for (int row = 0; row < 11 && isEmpty; row++)
                    {
                        if (row == 5)
                            continue;

                        for (int column = 0; column < 11; column++)
                        {
                            if (column == 5)
                                continue;

                            Vector2 tile = new(originX + column, originY + row);
                            // Furniture is tested against the tile's centre pixel. With 64-pixel
                            // tiles, tile (3, 4) is checked at (224, 288).
                            Point pixel = new((int)tile.X * Game1.tileSize + Game1.tileSize / 2, (int)tile.Y * Game1.tileSize + Game1.tileSize / 2);
                            // A failed tile breaks the column loop, and isEmpty in the row loop's
                            // condition ends the remaining rows for this origin.
                            if (greenhouse.doesTileHaveProperty((int)tile.X, (int)tile.Y, "Diggable", "Back") is null
                                || greenhouse.Objects.ContainsKey(tile)
                                || greenhouse.terrainFeatures.ContainsKey(tile)
                                || greenhouse.furniture.Any(item => item.GetBoundingBox().Contains(pixel)))
                            {
                                isEmpty = false;
                                break;
                            }
                        }
                    }

                    if (isEmpty)
                        return new Point(originX, originY);
                }
            }

            return null;
        }

        /// <summary>
        /// A building counts either by its GreenhouseBuilding type or by a case-insensitive
        /// "Greenhouse" in its type name.
        /// </summary>
        private static bool IsGreenhouseBuilding(Building building)
            => building is GreenhouseBuilding || building.buildingType.Value?.Contains("Greenhouse", StringComparison.OrdinalIgnoreCase) == true;

        /// <summary>
        /// Only outdoor farm animals and animal-house interiors are searched. The first animal
        /// whose bounding box contains the clicked pixel wins.
        /// </summary>
        private FarmAnimal FindAnimal(GameLocation location, int pixelX, int pixelY)
        {
            IEnumerable<FarmAnimal> animals = location switch
            {
                Farm farm => farm.animals.Values,
                AnimalHouse house => house.animals.Values,
                _ => Enumerable.Empty<FarmAnimal>()
            };

            return animals.FirstOrDefault(animal => animal.GetBoundingBox().Contains(pixelX, pixelY));
        }

        /// <summary>
        /// The main farm comes first, followed by homesteads. Nulls and duplicates are dropped.
        /// This order fixes the indices used in the menu answer keys.
        /// </summary>
        private List<Farm> GetDestinationFarms()
            => new Farm[] { Game1.getFarm() }
                .Concat(homesteadManager.GetAllHomesteads().OfType<Farm>())
                .Where(farm => farm is not null)
                .Distinct()
                .ToList();

        /// <summary>
        /// Houses, greenhouses, shipping bins and pet bowls are refused. The dialogue's "Farm:n"
        /// keys index into the same farms list the callback captures, so an answer such as "Farm:2"
        /// resolves to farms[2]. Cancel, malformed keys and out-of-range indices do nothing. With
        /// no other farms, only Cancel is offered.
        /// </summary>
        private void OpenBuildingFarmMenu(Farm source, Building building)
        {
            if (IsEssentialBuilding(building))
            {
                Game1.addHUDMessage(new HUDMessage("Homes, greenhouses, shipping bins, and pet bowls stay attached to their farm.", HUDMessage.error_type));
                return;
            }

            List<Farm> farms = GetDestinationFarms().Where(farm => farm != source).ToList();
            Response[] responses = farms
                .Select((farm, index) => new Response($"Farm:{index}", GetFarmDisplayName(farm)))
                .Concat(new[] { new Response("Cancel", "Cancel") })
                .ToArray();

            Game1.currentLocation.createQuestionDialogue(
                $"Move {building.buildingType.Value} to which farm?",
                responses,
                (_, answer) =>
                {
                    if (answer?.StartsWith("Farm:") != true)
                        return;
                    if (!int.TryParse(answer["Farm:".Length..], out int index) || index < 0 || index >= farms.Count)
                        return;
                    MoveBuilding(source, farms[index], building);
                });
        }

        private static bool IsEssentialBuilding(Building building)
        {
            // A null type is treated as an empty string, so such a building is essential only if
            // it is a GreenhouseBuilding.
            string type = building.buildingType.Value ?? "";
            return building is GreenhouseBuilding
                || type.Contains("Farmhouse", StringComparison.OrdinalIgnoreCase)
                || type.Contains("Cabin", StringComparison.OrdinalIgnoreCase)
                || type.Contains("Shipping", StringComparison.OrdinalIgnoreCase)
                || type.Contains("Pet Bowl", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Nothing changes unless a safe spot is found first. The same Building object is moved
        /// rather than copied, which keeps its interior and residents. The order matters: it is
        /// detached from the source, repositioned and reparented, added to the target, and
        /// reloaded. Its outdoor animals are then pulled inside before OnEndMove.
        /// </summary>
        private void MoveBuilding(Farm source, Farm target, Building building)
        {
            Vector2? safeTile = FindSafeBuildingLocation(target, building);
            if (!safeTile.HasValue)
            {
                Game1.addHUDMessage(new HUDMessage($"No safe open area was found on {GetFarmDisplayName(target)}.", HUDMessage.error_type));
                return;
            }

            building.OnStartMove();
            source.buildings.Remove(building);
            building.tileX.Value = (int)safeTile.Value.X;
            building.tileY.Value = (int)safeTile.Value.Y;
            building.parentLocationName.Value = target.NameOrUniqueName;
            target.buildings.Add(building);
            building.UpdateIndoorParent();
            building.load();
            MoveOutdoorResidentsIntoBuilding(source, building);
            building.OnEndMove();
            Game1.addHUDMessage(new HUDMessage($"Moved {building.buildingType.Value} to {GetFarmDisplayName(target)} at {safeTile.Value}.", HUDMessage.newQuest_type));
        }

        /// <summary>
        /// The building's animals still wandering outside on the old farm would be stranded there
        /// after the move. Each resident is either moved from the source farm into the interior or
        /// found already inside. Either way it is reloaded against the building and given a random
        /// indoor position. The ID list is copied before the loop starts.
        /// </summary>
        private static void MoveOutdoorResidentsIntoBuilding(Farm source, Building building)
        {
            if (building.GetIndoors() is not AnimalHouse house)
                return;

            foreach (long animalId in house.animalsThatLiveHere.ToList())
            {
                FarmAnimal animal = null;
                if (source.animals.TryGetValue(animalId, out FarmAnimal outdoorAnimal))
                {
                    animal = outdoorAnimal;
                    source.animals.Remove(animalId);
                    house.animals[animalId] = animal;
                    building.currentOccupants.Value = house.animalsThatLiveHere.Count;
                }
                else if (house.animals.TryGetValue(animalId, out FarmAnimal indoorAnimal))
                {
                    animal = indoorAnimal;
                }

                if (animal is not null)
                {
                    animal.currentLocation = house;
                    animal.reload(building);
                    animal.setRandomPosition(house);
                }
            }
        }

        /// <summary>
        /// Scans tiles row by row for the first top-left corner where the footprint avoids every
        /// building's pixel rectangle. Each footprint tile must also be buildable and free of
        /// objects and terrain features, and the game's own construction check must return null or
        /// empty. For a footprint 6 wide on an 80-wide map, x runs from 0 to 74. Returns null when
        /// nothing fits.
        /// </summary>
        private static Vector2? FindSafeBuildingLocation(Farm farm, Building building)
        {
            int footprintWidth = building.tilesWide.Value;
            int footprintHeight = building.tilesHigh.Value;
            int mapWidth = farm.Map.Layers[0].LayerWidth;
            int mapHeight = farm.Map.Layers[0].LayerHeight;

            for (int y = 0; y <= mapHeight - footprintHeight; y++)
            {
                for (int x = 0; x <= mapWidth - footprintWidth; x++)
                {
                    Vector2 candidate = new(x, y);
                    Rectangle pixelFootprint = new(x * Game1.tileSize, y * Game1.tileSize, footprintWidth * Game1.tileSize, footprintHeight * Game1.tileSize);
                    if (farm.buildings.Any(other => other.intersects(pixelFootprint)))
                        continue;

                    bool blocked = false;
                    for (int row = y; row < y + footprintHeight && !blocked; row++)
                    {
                        for (int column = x; column < x + footprintWidth; column++)
                        {
                            Vector2 tile = new(column, row);
                            if (!farm.isBuildable(tile) || farm.Objects.ContainsKey(tile) || farm.terrainFeatures.ContainsKey(tile))
                            {
                                blocked = true;
                                break;
                            }
                        }
                    }

                    if (blocked)
                        continue;

                    if (string.IsNullOrEmpty(building.isThereAnythingtoPreventConstruction(farm, candidate)))
                        return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// Only farms with at least one compatible home that has room are offered. Picking a farm
        /// leads to the building choice on that farm.
        /// </summary>
        private void OpenAnimalFarmMenu(FarmAnimal animal)
        {
            List<Farm> farms = GetDestinationFarms()
                .Where(farm => farm.buildings.Any(building => IsCompatibleAnimalHome(animal, building)))
                .ToList();

            if (farms.Count == 0)
            {
                Game1.addHUDMessage(new HUDMessage("No compatible animal building has room.", HUDMessage.error_type));
                return;
            }

            Response[] responses = farms
                .Select((farm, index) => new Response($"Farm:{index}", GetFarmDisplayName(farm)))
                .Concat(new[] { new Response("Cancel", "Cancel") })
                .ToArray();

            Game1.currentLocation.createQuestionDialogue(
                $"Move {animal.Name} to which farm?",
                responses,
                (_, answer) =>
                {
                    if (answer?.StartsWith("Farm:") != true)
                        return;
                    if (!int.TryParse(answer["Farm:".Length..], out int index) || index < 0 || index >= farms.Count)
                        return;
                    OpenAnimalBuildingMenu(animal, farms[index]);
                });
        }

        /// <summary>
        /// Each option is labelled with the building type and its tile position. The captured homes
        /// list keeps answer indices aligned with the options shown.
        /// </summary>
        private void OpenAnimalBuildingMenu(FarmAnimal animal, Farm targetFarm)
        {
            List<Building> homes = targetFarm.buildings
                .Where(building => IsCompatibleAnimalHome(animal, building))
                .ToList();

            Response[] responses = homes
                .Select((building, index) => new Response(
                    $"Building:{index}",
                    $"{building.buildingType.Value} at {building.tileX.Value}, {building.tileY.Value}"))
                .Concat(new[] { new Response("Cancel", "Cancel") })
                .ToArray();

            Game1.currentLocation.createQuestionDialogue(
                $"Choose a new home for {animal.Name}",
                responses,
                (_, answer) =>
                {
                    if (answer?.StartsWith("Building:") != true)
                        return;
                    if (!int.TryParse(answer["Building:".Length..], out int index) || index < 0 || index >= homes.Count)
                        return;
                    MoveAnimal(animal, homes[index]);
                });
        }

        /// <summary>
        /// Requires an animal-house interior, finished construction and the animal's allowed
        /// building type. The building must also have a free slot or already list this animal, so
        /// the animal's current home still qualifies when full.
        /// </summary>
        private static bool IsCompatibleAnimalHome(FarmAnimal animal, Building building)
        {
            if (building.GetIndoors() is not AnimalHouse indoors)
                return false;

            return !building.isUnderConstruction()
                && animal.CanLiveIn(building)
                && (indoors.animalsThatLiveHere.Contains(animal.myID.Value) || indoors.animalsThatLiveHere.Count < building.maxOccupants.Value);
        }

        /// <summary>
        /// The animal's ID is removed from every farm's outdoor animals and from every animal house
        /// on those farms, so no stale entries remain before it is added to the target. The cast is
        /// valid because IsCompatibleAnimalHome only offers buildings with AnimalHouse interiors.
        /// Occupant counts change only when the home actually changes, and the old count is never
        /// pushed below zero.
        /// </summary>
        private void MoveAnimal(FarmAnimal animal, Building targetBuilding)
        {
            long animalId = animal.myID.Value;
            Building previousHome = animal.home;

            foreach (Farm farm in Game1.locations.OfType<Farm>())
            {
                farm.animals.Remove(animalId);
                foreach (AnimalHouse house in farm.buildings.Select(building => building.GetIndoors()).OfType<AnimalHouse>())
                {
                    house.animals.Remove(animalId);
                    house.animalsThatLiveHere.Remove(animalId);
                }
            }

            AnimalHouse targetHouse = (AnimalHouse)targetBuilding.GetIndoors();
            targetHouse.animals[animalId] = animal;
            targetHouse.animalsThatLiveHere.Add(animalId);
            animal.currentLocation = targetHouse;
            animal.reload(targetBuilding);

            if (previousHome is not null && previousHome != targetBuilding && previousHome.currentOccupants.Value > 0)
                previousHome.currentOccupants.Value--;
            if (previousHome != targetBuilding)
                targetBuilding.currentOccupants.Value++;

            animal.setRandomPosition(targetHouse);
            Game1.addHUDMessage(new HUDMessage($"Moved {animal.Name} to {targetBuilding.buildingType.Value}.", HUDMessage.newQuest_type));
        }

        /// <summary>
        /// Homesteads are labelled with their owner's name. Every other farm, including the main
        /// one, shows as "Main Farm".
        /// </summary>
        private string GetFarmDisplayName(Farm farm)
            => homesteadManager.IsHomestead(farm) ? $"{homesteadManager.GetOwnerName(farm)}'s Homestead" : "Main Farm";
    }
}
