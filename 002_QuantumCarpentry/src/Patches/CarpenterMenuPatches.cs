using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewModdingAPI.Utilities;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.GameData;
using StardewValley.GameData.Buildings;
using StardewValley.GameData.Minecarts;
using StardewValley.Locations;
using StardewValley.Objects;
using StardewValley.Internal;
using StardewValley.TokenizableStrings;
using StardewValley.Menus;
using StardewValley.Mods;
using StardewValley.Network;

namespace QuantumCarpentry.Patches
{
    /// <summary>
    /// Each method names its CarpenterMenu target in its own HarmonyPatch attribute, so this
    /// class-level attribute only supplies the target type.
    /// </summary>
    [HarmonyPatch(typeof(CarpenterMenu))]
    public static class CarpenterMenuPatches
    {
        /// <summary>
        /// Key in the farmer's modData. Its value is compared with the menu's target location name
        /// to detect the second placement of a paired stable.
        /// </summary>
        private const string PairedStableSecondPlacementKey = "dortatro.QuantumFarm/PairedStableSecondPlacement";

        /// <summary>
        /// Snapshot taken when a premium-upgrade move starts: the building, its footprint before it
        /// was enlarged, and the upgrade's BuildingData used for placement checks.
        /// CancelPremiumUpgradeMove uses the original width and height to shrink the building back.
        /// </summary>
        public sealed class PremiumUpgradeMoveState
        {
            public PremiumUpgradeMoveState(Building building, int originalWidth, int originalHeight, BuildingData upgradeData)
            {
                Building = building;
                OriginalWidth = originalWidth;
                OriginalHeight = originalHeight;
                UpgradeData = upgradeData;
            }

            public Building Building { get; }
            public int OriginalWidth { get; }
            public int OriginalHeight { get; }
            public BuildingData UpgradeData { get; }
        }

        /// <summary>
        /// Keyed by menu instance, so a pending move belongs to one menu. The weak table does not
        /// keep a closed menu alive. Add throws for an existing key, so entries are only added
        /// after TryGetValue has found none.
        /// </summary>
        private static readonly ConditionalWeakTable<CarpenterMenu, PremiumUpgradeMoveState> PremiumUpgradeMoves = new();

        /// <summary>
        /// Set while chest counting, drawing or consumption runs. When set, the chest-aware paths
        /// return early or fall back to plain inventory checks so nested calls do not scan chests
        /// again.
        /// </summary>
        private static bool _isCheckingChests = false;
        /// <summary>
        /// Null means the next GetAccessibleChestsCached call rebuilds the list.
        /// </summary>
        private static List<Chest>? _cachedChests = null;
        /// <summary>
        /// Player id the cached list was built for; -1 means no list is cached.
        /// </summary>
        private static long _cachePlayerID = -1;
        /// <summary>
        /// Start of the current cache window in whole seconds (DateTime ticks divided by
        /// TicksPerSecond). It starts at 0, so the first freshness check always opens a new window.
        /// </summary>
        private static long _cacheTimestamp = 0;

        // Patch receiveLeftClick to move a building into a spot with room before a premium upgrade
        [HarmonyPatch(nameof(CarpenterMenu.receiveLeftClick))]
        [HarmonyPrefix]
        public static bool ReceiveLeftClick_PremiumUpgradeMove_Prefix(CarpenterMenu __instance, int x, int y,
            out PremiumUpgradeMoveState? __state)
        {
            // Null tells the postfix to do nothing. It is set only when a pending move's drop tile
            // has passed the footprint check.
            __state = null;

            CarpenterMenu.BlueprintEntry? blueprint = __instance.Blueprint;
            // Only blueprints the premium policy maps to a source building type are handled here.
            // Any other blueprint goes straight to the vanilla click handler.
            if (blueprint == null || !PremiumBuildingUpgradePolicy.TryGetSource(blueprint.Id, out string sourceBuilding))
                return true;

            // A move is already pending for this menu, so this click cancels it, abandons stale
            // state, or tries to drop the building.
            if (PremiumUpgradeMoves.TryGetValue(__instance, out PremiumUpgradeMoveState? pending))
            {
                // Returning false after cancelling keeps vanilla from also handling the cancel
                // button, which would leave the menu instead of returning to upgrade mode.
                if (__instance.cancelButton.containsPoint(x, y))
                {
                    CancelPremiumUpgradeMove(__instance, pending);
                    Game1.playSound("cancel");
                    return false;
                }

                // Another code path changed the action or the building being moved. The snapshot
                // is stale, so the footprint is restored and vanilla handles the click as usual.
                if (__instance.Action != CarpenterMenu.CarpentryAction.Move || __instance.buildingToMove != pending.Building)
                {
                    CancelPremiumUpgradeMove(__instance, pending);
                    return true;
                }

                // Cursor tile: screen pixels plus viewport offset, then integer-divided by tile
                // size. Example: viewport X 640, mouse X 100, tile size 64 gives 740 / 64 = 11.
                Vector2 destination = new((Game1.viewport.X + Game1.getMouseX()) / Game1.tileSize, (Game1.viewport.Y + Game1.getMouseY()) / Game1.tileSize);
                // Rejecting the click here stops vanilla from dropping the building where the
                // upgraded footprint, extra tiles or door do not fit.
                if (!CanPlacePremiumUpgrade(__instance, pending, destination))
                {
                    Game1.addHUDMessage(new HUDMessage(
                        "The upgraded building needs more clear space at that location.", HUDMessage.error_type));
                    Game1.playSound("cancel");
                    return false;
                }

                // Vanilla runs the drop. The postfix then checks from the menu and building flags
                // whether the building actually landed.
                __state = pending;
                return true;
            }

            // New moves start only on an upgrade click in the farm view while no screen fade is
            // running. Anything else is left to vanilla.
            if (__instance.Action != CarpenterMenu.CarpentryAction.Upgrade || !__instance.onFarm || Game1.IsFading())
                return true;

            Vector2 clickedTile = new((Game1.viewport.X + Game1.getOldMouseX()) / Game1.tileSize,
                (Game1.viewport.Y + Game1.getOldMouseY()) / Game1.tileSize);
            // The clicked building must match the source type exactly, by ordinal comparison.
            // Other buildings, or empty tiles, get the vanilla upgrade handling.
            Building? building = __instance.TargetLocation?.getBuildingAt(clickedTile);
            if (building == null || !string.Equals(building.buildingType.Value, sourceBuilding,
                    StringComparison.Ordinal))
                return true;

            // Uses the same permission check vanilla applies before a move. The click is consumed
            // so no upgrade starts.
            if (!__instance.hasPermissionsToMove(building))
            {
                Game1.addHUDMessage(new HUDMessage(
                    "You don't have permission to move that building for its upgrade.", HUDMessage.error_type));
                return false;
            }

            // A building still being built or already upgrading cannot start a second job.
            if (building.daysOfConstructionLeft.Value > 0 || building.daysUntilUpgrade.Value > 0)
            {
                Game1.addHUDMessage(new HUDMessage("That building is already under construction.", HUDMessage.error_type));
                return false;
            }

            // Width and height are captured before the footprint is enlarged below, so a cancel
            // can restore them.
            pending = new PremiumUpgradeMoveState(
                building,
                building.tilesWide.Value,
                building.tilesHigh.Value,
                blueprint.Data);
            // Registering the move before changing the building means later clicks, the back
            // prefix and the postfix can all find it.
            PremiumUpgradeMoves.Add(__instance, pending);

            // Enlarging the footprint to the blueprint size makes the vanilla move preview and
            // placement use the upgraded dimensions. isMoving and buildingToMove put the menu into
            // its normal move mode holding this building.
            building.tilesWide.Value = blueprint.TilesWide;
            building.tilesHigh.Value = blueprint.TilesHigh;
            building.isMoving = true;
            __instance.buildingToMove = building;
            __instance.Action = CarpenterMenu.CarpentryAction.Move;
            Game1.playSound("axchop");
            Game1.addHUDMessage(new HUDMessage(
                "Choose a location with room for the larger upgraded building.", HUDMessage.newQuest_type));
            // Skipping vanilla for this click keeps it from running the normal in-place upgrade.
            return false;
        }

        [HarmonyPatch(nameof(CarpenterMenu.receiveLeftClick))]
        [HarmonyPostfix]
        public static void ReceiveLeftClick_PremiumUpgradeMove_Postfix(CarpenterMenu __instance,
            PremiumUpgradeMoveState? __state)
        {
            // Continues only when the prefix approved a drop and vanilla has since cleared
            // buildingToMove and the building's isMoving flag, meaning the building was placed.
            // Otherwise the move stays pending for the next click.
            if (__state == null || __instance.buildingToMove != null || __state.Building.isMoving)
                return;

            // The entry is removed before the upgrade starts, so later clicks on this menu are not
            // treated as part of the move.
            PremiumUpgradeMoves.Remove(__instance);
            BeginPremiumUpgrade(__instance, __state.Building);
        }

        [HarmonyPatch(nameof(CarpenterMenu.returnToCarpentryMenu))]
        [HarmonyPrefix]
        public static void ReturnToCarpentryMenu_PremiumUpgradeMove_Prefix(CarpenterMenu __instance)
        {
            // Going back to the carpentry menu during a pending move restores the footprint and
            // mode. This prefix returns void, so vanilla always runs afterwards.
            if (PremiumUpgradeMoves.TryGetValue(__instance, out PremiumUpgradeMoveState? pending))
                CancelPremiumUpgradeMove(__instance, pending);
        }

        private static bool CanPlacePremiumUpgrade(CarpenterMenu menu, PremiumUpgradeMoveState pending,
            Vector2 destination)
        {
            // Animals are pushed out of the candidate footprint, extra tiles and door area first,
            // then the buildability test runs on the cleared tiles.
            ConstructionAnimalDisplacer.MoveAnimalsOutOfFootprint(
                menu.TargetLocation,
                destination,
                pending.UpgradeData.Size.X,
                pending.UpgradeData.Size.Y,
                pending.UpgradeData.AdditionalPlacementTiles,
                pending.UpgradeData.HumanDoor);

            // Each additional placement rectangle is flattened into single tiles, row by row.
            // Example: TileArea X 2, Y 5, width 2, height 1 yields (2,5) and (3,5). A null list
            // yields no extra tiles.
            IEnumerable<(int X, int Y)> additionalTiles = (pending.UpgradeData.AdditionalPlacementTiles
                    ?? new List<BuildingPlacementTile>())
                .SelectMany(tile => Enumerable.Range(tile.TileArea.Y, tile.TileArea.Height)
                    .SelectMany(tileY => Enumerable.Range(tile.TileArea.X, tile.TileArea.Width)
                        .Select(tileX => (tileX, tileY))));
            // The policy gets the footprint origin and size, a predicate for ordinary tiles, the
            // extra tiles, the door offset, and a looser door predicate that also accepts path
            // tiles.
            return PremiumBuildingUpgradePolicy.CanPlace(
                (int)destination.X,
                (int)destination.Y,
                pending.UpgradeData.Size.X,
                pending.UpgradeData.Size.Y,
                (tileX, tileY) => menu.TargetLocation.isBuildable(new Vector2(tileX, tileY)),
                additionalTiles,
                pending.UpgradeData.HumanDoor.X,
                pending.UpgradeData.HumanDoor.Y,
                (tileX, tileY) => menu.TargetLocation.isBuildable(new Vector2(tileX, tileY), true)
                    || menu.TargetLocation.isPath(new Vector2(tileX, tileY)));
        }

        private static void CancelPremiumUpgradeMove(CarpenterMenu menu, PremiumUpgradeMoveState pending)
        {
            // Undoes every change the prefix made to enter move mode, then drops the table entry
            // so no later click sees a pending move.
            pending.Building.tilesWide.Value = pending.OriginalWidth;
            pending.Building.tilesHigh.Value = pending.OriginalHeight;
            pending.Building.isMoving = false;
            menu.buildingToMove = null;
            menu.Action = CarpenterMenu.CarpentryAction.Upgrade;
            PremiumUpgradeMoves.Remove(menu);
        }

        private static void BeginPremiumUpgrade(CarpenterMenu menu, Building building)
        {
            // The menu was in Move mode to place the building, so it is switched back before the
            // vanilla-style upgrade steps run.
            menu.Action = CarpenterMenu.CarpentryAction.Upgrade;
            // This call goes through the ConsumeResources prefix below, so materials may be taken
            // from chests as well as the inventory.
            menu.ConsumeResources();

            // Tags the building with the upgrade blueprint id under the mod's footprint key.
            building.modData["dortatro.QuantumFarm/PremiumUpgradeFootprint"] = menu.Blueprint.Id;
            building.upgradeName.Value = menu.Blueprint.Id;
            // At least one day. Example: BuildDays 0 becomes 1 here, but the check below then
            // finishes construction at once.
            building.daysUntilUpgrade.Value = Math.Max(menu.Blueprint.BuildDays, 1);
            building.showUpgradeAnimation(menu.TargetLocation);
            Game1.playSound("axe");
            // After 1500 ms the menu returns to the carpentry list, and it stays frozen until
            // then.
            DelayedAction.functionAfterDelay(
                new Action(menu.returnToCarpentryMenuAfterSuccessfulBuild), 1500);
            menu.freeze = true;
            // Multiplayer chat notice built from the player name, the article-prefixed display
            // name, the display name and the farm name.
            Game1.Multiplayer.globalChatInfoMessage("BuildingBuild",
                Game1.player.Name,
                "aOrAn:" + menu.Blueprint.TokenizedDisplayName,
                menu.Blueprint.TokenizedDisplayName,
                Game1.player.farmName.Value);

            // Blueprints with fewer than one build day complete right away. Otherwise the building
            // is registered under the menu's builder in the shared world state.
            if (menu.Blueprint.BuildDays < 1)
                building.FinishConstruction(false);
            else
                Game1.netWorldState.Value.MarkUnderConstruction(menu.Builder, building);
        }

        private static string GetBuilderKey(string baseBuilder)
        {
            // A player-scoped key is requested in multiplayer or testing mode; otherwise the
            // policy receives usePlayerScope false. A missing config counts as testing mode off.
            var config = ModEntry.GetConfig();
            bool usePlayerScope = Context.IsMultiplayer || (config?.EnableTestingMode ?? false);
            return BuilderKeyPolicy.GetBuilderKey(
                baseBuilder,
                Game1.player.UniqueMultiplayerID,
                usePlayerScope);
        }

        private static bool PlayerHasBuildingUnderConstruction(string baseBuilder)
        {
            string builderKey = GetBuilderKey(baseBuilder);

            // The player counts as busy when the shared builders table already holds their key.
            return Game1.netWorldState.Value.Builders.ContainsKey(builderKey);
        }

        // Post-fix CanBuildCurrentBlueprint to add our custom building limit check
        [HarmonyPatch("CanBuildCurrentBlueprint")]
        [HarmonyPostfix]
        public static void CanBuildCurrentBlueprint_Postfix(CarpenterMenu __instance, ref bool __result)
        {
            // The second placement of a paired stable is always allowed, even when vanilla refused
            // it.
            if (IsPairedStableSecondPlacement(__instance))
            {
                __result = true;
                return;
            }

            // Outside that case, a vanilla refusal is never turned into permission.
            if (!__result)
                return;

            // The one-building limit applies only in multiplayer or with testing mode on.
            if (!Context.IsMultiplayer)
            {
                var config = ModEntry.GetConfig();
                if (config == null || !config.EnableTestingMode)
                    return;
            }

            try
            {
                // A null builder falls back to the default builder name, so the key still matches
                // the one used when construction was registered.
                string baseBuilder = __instance.Builder ?? "Robin";

                // Refuses when the player's builder key is already present, so each player has at
                // most one building under construction through this menu.
                if (PlayerHasBuildingUnderConstruction(baseBuilder))
                {
                    __result = false;

                    var cfg = ModEntry.GetConfig();
                    if (cfg != null && cfg.EnableDebugLogging)
                        ModEntry.Log($"Player {Game1.player.Name} already has a building under construction", LogLevel.Debug);
                }
            }
            catch (Exception ex)
            {
                // On an exception the result stays as vanilla set it, which is true at this point.
                ModEntry.Log($"Error in CanBuildCurrentBlueprint patch: {ex}", LogLevel.Error);
            }
        }

        // Patch DoesFarmerHaveEnoughResourcesToBuild to include chest materials
        [HarmonyPatch("DoesFarmerHaveEnoughResourcesToBuild")]
        [HarmonyPostfix]
        public static void DoesFarmerHaveEnoughResourcesToBuild_Postfix(CarpenterMenu __instance, ref bool __result)
        {
            // Prevent recursion
            if (_isCheckingChests)
                return;

            // Clear cache if it's stale
            EnsureFreshCache();

            // If vanilla says we have enough, don't double-count
            if (__result)
                return;

            // Only reached when vanilla said no, so chest counting only ever turns a refusal into
            // permission.
            var config = ModEntry.GetConfig();
            if (config == null || !config.UseChestMaterials)
                return;

            // Set before any chest work. The finally block clears it on every exit, including the
            // early returns inside the try.
            _isCheckingChests = true;

            try
            {
                // Gold is checked before any ingredient. A negative cost or too little money
                // returns with the result still false.
                var blueprint = __instance.Blueprint;

                // Check gold requirement first
                if (blueprint.BuildCost < 0 || Game1.player.Money < blueprint.BuildCost)
                    return;

                // Get accessible chests only
                var accessibleChests = GetAccessibleChestsCached();

                // Check each ingredient
                foreach (var ingredient in __instance.ingredients)
                {
                    // Inventory is subtracted first. If it covers the need, required drops to zero
                    // or below and the chests are skipped. Example: need 100 wood, hold 60,
                    // leaving 40.
                    int required = ingredient.Stack;
                    string itemId = ingredient.QualifiedItemId;
                    int inventoryCount = Game1.player.Items.CountId(itemId);
                    required -= inventoryCount;

                    // Check accessible chests
                    int chestCount = 0;
                    // Per-chest details for the current ingredient, rebuilt for each ingredient.
                    var accessibleChestData = new List<(Chest chest, int count, string location, string building, string type)>();

                    if (required > 0)
                    {
                        // Each chest holding the item lowers the remainder. Continuing the
                        // example: chests with 25 and 30 wood take 40 to -15, which is enough.
                        foreach (var chest in accessibleChests)
                        {
                            if (chest.Items == null) continue;

                            int count = chest.Items.CountId(itemId);
                            if (count > 0)
                            {
                                // Labels naming where the chest is, which building it sits in, and
                                // what kind of container it is, gathered with its count.
                                string locationInfo = GetChestLocationInfo(chest);
                                string buildingInfo = GetChestBuildingInfo(chest);
                                string chestType = GetChestTypeInfo(chest);

                                accessibleChestData.Add((chest, count, locationInfo, buildingInfo, chestType));
                                chestCount += count;
                                required -= count;
                            }
                        }
                    }

                    // One short ingredient is enough to leave the result false.
                    if (required > 0)
                    {
                        return; // Still not enough
                    }
                }

                // We have enough with chests!
                __result = true;
            }
            finally
            {
                _isCheckingChests = false;
            }
        }

        // Patch the draw method to replace ContainsId calls with our custom check
        [HarmonyPatch("draw")]
        [HarmonyTranspiler]
        public static IEnumerable<CodeInstruction> Draw_Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // The instruction stream is copied to a list so one element can be replaced in place.
            var codes = new List<CodeInstruction>(instructions);
            try
            {
                // Find and replace the ContainsId calls in the ingredient drawing code
                for (int i = 0; i < codes.Count - 4; i++)
                {
                    // Only the first call or callvirt whose operand text contains ContainsId is
                    // replaced, and break stops the scan. The static replacement takes the
                    // inventory instance plus the same two arguments, so the evaluation stack
                    // matches the original instance call.
                    if ((codes[i].opcode == OpCodes.Call || codes[i].opcode == OpCodes.Callvirt) &&
                        codes[i].operand != null &&
                        codes[i].operand.ToString().Contains("ContainsId"))
                    {
                        // Replace with our custom method call
                        codes[i] = new CodeInstruction(OpCodes.Call,
                            typeof(CarpenterMenuPatches).GetMethod(nameof(HasMaterialIncludingChestsForInventory),
                            BindingFlags.NonPublic | BindingFlags.Static));
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // If anything throws, the list is returned as it stands, which may be unchanged.
                ModEntry.Log($"Error in Draw_Transpiler: {ex}", LogLevel.Error);
            }

            return codes;
        }

        // Takes the inventory instance left on the stack by the replaced ContainsId call
        private static bool HasMaterialIncludingChestsForInventory(object inventory, string qualifiedItemId, int requiredAmount)
        {
            // The inventory argument only consumes the stack slot the replaced instance call used.
            // Counting always uses the local player's items.
            return HasMaterialIncludingChests(qualifiedItemId, requiredAmount);
        }

        // Custom method that our transpiler calls instead of ContainsId
        public static bool HasMaterialIncludingChests(string qualifiedItemId, int requiredAmount)
        {
            var config = ModEntry.GetConfig();
            // With chest materials off, this behaves exactly like the replaced inventory
            // ContainsId call.
            if (config == null || !config.UseChestMaterials)
                return Game1.player.Items.ContainsId(qualifiedItemId, requiredAmount);

            // Prevent recursion/infinite loops
            if (_isCheckingChests)
                return Game1.player.Items.ContainsId(qualifiedItemId, requiredAmount);

            try
            {
                // Setting the flag inside try means the finally block clears it even when a chest
                // lookup throws.
                _isCheckingChests = true;

                // Check inventory first
                int inventoryCount = Game1.player.Items.CountId(qualifiedItemId);
                // When the inventory alone is enough, no chest list is built or scanned.
                if (inventoryCount >= requiredAmount)
                    return true;

                // Check accessible chests only
                var accessibleChests = GetAccessibleChestsCached();

                int chestCount = 0;
                foreach (var chest in accessibleChests)
                {
                    if (chest.Items != null)
                    {
                        chestCount += chest.Items.CountId(qualifiedItemId);
                    }
                }

                // Example: need 10, inventory 4, chests 7, so 11 >= 10 returns true.
                return (inventoryCount + chestCount) >= requiredAmount;
            }
            finally
            {
                _isCheckingChests = false;
            }
        }

        // Ensure cache is fresh - called before any operations that need materials
        private static void EnsureFreshCache()
        {
            // Time in whole seconds from the local clock. The window restarts only when it is
            // cleared, not when the list is rebuilt. Example: window starts at 100 and the list is
            // built at 104; at 106 the age is 6, so it is cleared after two seconds of use.
            long currentTime = DateTime.Now.Ticks / TimeSpan.TicksPerSecond;
            long cacheAge = currentTime - _cacheTimestamp;

            // Clear cache if it's stale (older than 5 seconds) - detect changes quickly
            if (cacheAge > 5)
            {
                _cachedChests = null;
                _cachePlayerID = -1;
                _cacheTimestamp = currentTime;
            }
        }

        // Post-fix Draw to show chest materials
        [HarmonyPatch("draw")]
        [HarmonyPostfix]
        public static void Draw_Postfix(CarpenterMenu __instance, SpriteBatch b)
        {
            var config = ModEntry.GetConfig();
            // Also skips while another chest operation is running, so the panel is not drawn from
            // inside a nested call.
            if (config == null || !config.UseChestMaterials || _isCheckingChests)
                return;

            // Clear cache if it's stale
            EnsureFreshCache();

            // Draw our custom ingredient display
            if (!__instance.onFarm)
            {
                DrawCustomIngredientDisplay(__instance, b);

                // Draw the cursor
                __instance.drawMouse(b, false);

                // Draw any hover text if present
                string hoverText = __instance.GetType().GetField("hoverText",
                    BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(__instance) as string ?? "";
                if (hoverText.Length > 0)
                {
                    IClickableMenu.drawHoverText(b, hoverText, Game1.dialogueFont);
                }
            }
        }

        private static void DrawCustomIngredientDisplay(CarpenterMenu menu, SpriteBatch b)
        {
            try
            {
                var blueprint = menu.Blueprint;
                if (blueprint == null) return;

                // The flag makes HasMaterialIncludingChests fall back to inventory-only checks
                // while this panel draws. The finally block clears it.
                _isCheckingChests = true;
                var accessibleChests = GetAccessibleChestsCached();

                // Replicate the vanilla viewing details layout but with chest quantities
                var LanguageCode = LocalizedContentManager.CurrentLanguageCode;
                // Panel width follows per-language and per-blueprint padding for the vanilla
                // layout. Example: French with Deluxe Coop gives maxWidthOfDescription + 96 + 72.
                int text_width = (int)(LanguageCode switch
                {
                    LocalizedContentManager.LanguageCode.es => (float)menu.maxWidthOfDescription + 64f + (float)(blueprint.Id == "Deluxe Barn" ? 96 : 0),
                    LocalizedContentManager.LanguageCode.it => (float)menu.maxWidthOfDescription + 96f,
                    LocalizedContentManager.LanguageCode.fr => (float)menu.maxWidthOfDescription + 96f + (float)(blueprint.Id == "Slime Hutch" || blueprint.Id == "Deluxe Coop" || blueprint.Id == "Deluxe Barn" ? 72 : 0),
                    LocalizedContentManager.LanguageCode.ko => (float)menu.maxWidthOfDescription + 96f + (float)(blueprint.Id == "Slime Hutch" ? 64 : blueprint.Id == "Deluxe Coop" ? 96 : blueprint.Id == "Deluxe Barn" ? 112 : blueprint.Id == "Big Barn" ? 64 : 0),
                    _ => (float)menu.maxWidthOfDescription + 64f,
                });

                // Magical construction tints the panel RoyalBlue; otherwise it is white.
                IClickableMenu.drawTextureBox(b, menu.xPositionOnScreen + menu.maxWidthOfBuildingViewer - 16, menu.yPositionOnScreen + 80, text_width, menu.maxHeightOfBuildingViewer - 32, blueprint.MagicalConstruction ? Color.RoyalBlue : Color.White);

                // For magical blueprints, two faint copies of the description are drawn slightly
                // offset behind the main text.
                if (blueprint.MagicalConstruction)
                {
                    Utility.drawTextWithShadow(b, Game1.parseText(blueprint.Description, Game1.dialogueFont, text_width - 32), Game1.dialogueFont,
                        new Vector2(menu.xPositionOnScreen + menu.maxWidthOfBuildingViewer - 4, menu.yPositionOnScreen + 80 + 16 + 4),
                        Game1.textColor * 0.25f, 1f, -1f, -1, -1, 0f);
                    Utility.drawTextWithShadow(b, Game1.parseText(blueprint.Description, Game1.dialogueFont, text_width - 32), Game1.dialogueFont,
                        new Vector2(menu.xPositionOnScreen + menu.maxWidthOfBuildingViewer - 1, menu.yPositionOnScreen + 80 + 16 + 4),
                        Game1.textColor * 0.25f, 1f, -1f, -1, -1, 0f);
                }

                // Main description text, pale gold with no shadow for magical blueprints, and
                // normal text colour with a shadow otherwise.
                Utility.drawTextWithShadow(b, Game1.parseText(blueprint.Description, Game1.dialogueFont, text_width - 32), Game1.dialogueFont,
                    new Vector2(menu.xPositionOnScreen + menu.maxWidthOfBuildingViewer, menu.yPositionOnScreen + 80 + 16),
                    blueprint.MagicalConstruction ? Color.PaleGoldenrod : Game1.textColor,
                    1f, -1f, -1, -1, blueprint.MagicalConstruction ? 0f : 0.75f);

                // Draw ingredients with chest quantities
                Vector2 ingredient_position = new Vector2(menu.xPositionOnScreen + menu.maxWidthOfBuildingViewer + 16, menu.yPositionOnScreen + 256 + 32);

                // Maybe move down if less than 3 ingredients
                if (menu.ingredients.Count < 3)
                {
                    if (LocalizedContentManager.CurrentLanguageCode == LocalizedContentManager.LanguageCode.fr ||
                        LocalizedContentManager.CurrentLanguageCode == LocalizedContentManager.LanguageCode.ko ||
                        LocalizedContentManager.CurrentLanguageCode == LocalizedContentManager.LanguageCode.pt)
                    {
                        ingredient_position.Y += 64f;
                    }
                }

                // Draw gold cost
                if (blueprint.BuildCost >= 0)
                {
                    // Coin icon taken from a 14 by 13 region of the 1.6 cursor sheet, drawn at 4x
                    // scale.
                    b.Draw(Game1.mouseCursors_1_6, ingredient_position + new Vector2(-8 * 1, -4 * 1),
                        new Rectangle(241, 303, 14, 13), Color.White, 0f, Vector2.Zero, 4f,
                        SpriteEffects.None, 0.89f);

                    string cost = Utility.getNumberWithCommas(blueprint.BuildCost);
                    // Cost turns red when the player's money is below the build cost.
                    Color text_color = Game1.player.Money < blueprint.BuildCost ? Color.Red :
                        blueprint.MagicalConstruction ? Color.PaleGoldenrod : Game1.textColor;

                    if (blueprint.MagicalConstruction)
                    {
                        // The cost is formatted into a localized game string. Magical blueprints
                        // get two faint offset copies first, as with the description.
                        Utility.drawTextWithShadow(b, Game1.content.LoadString("Strings\\StringsFromCSFiles:LoadGameMenu.cs.11020", cost), Game1.dialogueFont,
                            new Vector2(ingredient_position.X + 64f, ingredient_position.Y + 8f), Game1.textColor * 0.5f, 1f, -1f, -1, -1, 0f);
                        Utility.drawTextWithShadow(b, Game1.content.LoadString("Strings\\StringsFromCSFiles:LoadGameMenu.cs.11020", cost), Game1.dialogueFont,
                            new Vector2(ingredient_position.X + 64f + 4f - 1f, ingredient_position.Y + 8f), Game1.textColor * 0.25f, 1f, -1f, -1, -1, 0f);
                    }

                    Utility.drawTextWithShadow(b, Game1.content.LoadString("Strings\\StringsFromCSFiles:LoadGameMenu.cs.11020", cost), Game1.dialogueFont,
                        new Vector2(ingredient_position.X + 64f + 4f, ingredient_position.Y + 4f), text_color, 1f, -1f, -1, -1,
                        blueprint.MagicalConstruction ? 0f : 0.25f);
                }

                // The list moves up and left before the loop, because each ingredient adds 68
                // first. The first row lands 47 pixels below the gold row.
                ingredient_position.X -= 16f;
                ingredient_position.Y -= 21f;

                // Draw each ingredient with chest quantity
                foreach (Item ingredient in menu.ingredients)
                {
                    ingredient_position.Y += 68f;

                    // Get inventory count
                    int inventoryCount = Game1.player.Items.CountId(ingredient.QualifiedItemId);

                    // Get chest count
                    int chestCount = 0;
                    foreach (var chest in accessibleChests)
                    {
                        if (chest.Items != null)
                            chestCount += chest.Items.CountId(ingredient.QualifiedItemId);
                    }

                    int totalCount = inventoryCount + chestCount;
                    // Example: 60 in inventory and 55 in chests against 100 needed gives a total
                    // of 115, so the row is not red.
                    bool hasEnough = totalCount >= ingredient.Stack;

                    // Draw ingredient
                    ingredient.drawInMenu(b, ingredient_position, 1f);

                    // Choose color based on availability
                    Color text_color = !hasEnough ? Color.Red :
                        blueprint.MagicalConstruction ? Color.PaleGoldenrod : Game1.textColor;

                    // Draw count
                    float shadowAlpha = blueprint.MagicalConstruction ? 0f : 0.25f;
                    // Shows the combined count, not only the inventory count, e.g. "Wood 115/100".
                    string displayText = $"{ingredient.DisplayName} {totalCount}/{ingredient.Stack}";

                    if (blueprint.MagicalConstruction)
                    {
                        Utility.drawTextWithShadow(b, displayText, Game1.dialogueFont,
                            new Vector2(ingredient_position.X + 64f + 12f, ingredient_position.Y + 24f), Game1.textColor * 0.25f, 1f, -1f, -1, -1, 0f);
                        Utility.drawTextWithShadow(b, displayText, Game1.dialogueFont,
                            new Vector2(ingredient_position.X + 64f + 16f - 1f, ingredient_position.Y + 24f), Game1.textColor * 0.25f, 1f, -1f, -1, -1, 0f);
                    }

                    Utility.drawTextWithShadow(b, displayText, Game1.dialogueFont,
                        new Vector2(ingredient_position.X + 64f + 16f, ingredient_position.Y + 20f), text_color, 1f, -1f, -1, -1, shadowAlpha);
                }
            }
            catch (Exception ex)
            {
                ModEntry.Log($"Error in DrawCustomIngredientDisplay: {ex}", LogLevel.Error);
            }
            finally
            {
                // Cleared even when drawing throws, so later checks do not stay stuck on the
                // inventory-only path.
                _isCheckingChests = false;
            }
        }

        /// <summary>
        /// Sizes a box to the widest line, with line height taken from the letter A plus 2 pixels
        /// and 16 pixels of padding. Lines are drawn in white, or light coral when materials are
        /// short.
        /// </summary>
        private static void DrawTooltip(SpriteBatch b, List<string> lines, int mouseX, int mouseY, bool hasEnoughMaterials)
        {
            if (lines.Count == 0) return;

            int padding = 16;
            int lineHeight = (int)Game1.smallFont.MeasureString("A").Y + 2;
            int maxWidth = 0;

            // Calculate tooltip size
            foreach (string line in lines)
            {
                int lineWidth = (int)Game1.smallFont.MeasureString(line).X;
                if (lineWidth > maxWidth) maxWidth = lineWidth;
            }

            int tooltipWidth = maxWidth + padding * 2;
            int tooltipHeight = lines.Count * lineHeight + padding * 2;

            // Position tooltip near mouse but keep it on screen
            int x = mouseX + 20;
            int y = mouseY - tooltipHeight - 20;

            if (x + tooltipWidth > Game1.uiViewport.Width)
                x = mouseX - tooltipWidth - 20;
            if (y < 0)
                y = mouseY + 20;

            // Draw background
            Color bgColor = hasEnoughMaterials ? new Color(0, 0, 0, 200) : new Color(50, 0, 0, 200);
            IClickableMenu.drawTextureBox(b, Game1.menuTexture, new Rectangle(0, 256, 60, 60), x, y, tooltipWidth, tooltipHeight, bgColor);

            // Draw text
            Color textColorLocal = hasEnoughMaterials ? Color.White : Color.LightCoral;
            for (int i = 0; i < lines.Count; i++)
            {
                b.DrawString(Game1.smallFont, lines[i], new Vector2(x + padding, y + padding + i * lineHeight), textColorLocal);
            }
        }

        // Prefix to consume resources from inventory and chests
        [HarmonyPatch("ConsumeResources")]
        [HarmonyPrefix]
        public static bool ConsumeResources_Prefix(CarpenterMenu __instance)
        {
            // The paired-stable state is passed to the purchase policy. When the policy declines,
            // returning false skips vanilla too, so nothing is taken.
            if (!LinkedStablePurchasePolicy.ShouldConsumeResources(IsPairedStableSecondPlacement(__instance)))
                return false;

            var config = ModEntry.GetConfig();
            // With chest materials off, or while another chest operation runs, vanilla consumption
            // runs unchanged.
            if (config == null || !config.UseChestMaterials)
                return true;

            // Prevent recursion
            if (_isCheckingChests)
                return true;

            var blueprint = __instance.Blueprint;
            // Uses the same cached list as the checks, so items come from the chests that were
            // counted, unless the window expired in between.
            var accessibleChests = GetAccessibleChestsCached();

            // Consume ingredients from inventory first, then chests
            foreach (var ingredient in __instance.ingredients)
            {
                int required = ingredient.Stack;
                string itemId = ingredient.QualifiedItemId;

                // Take from inventory first
                int consumed = Game1.player.Items.ReduceId(itemId, required);
                required -= consumed;

                // Take from chests if needed
                if (required > 0)
                {
                    foreach (var chest in accessibleChests)
                    {
                        if (chest.Items != null && required > 0)
                        {
                            int chestConsumed = chest.Items.ReduceId(itemId, required);
                            required -= chestConsumed;
                            if (required <= 0) break;
                        }
                    }
                }
            }

            // Consume gold
            Game1.player.Money -= blueprint.BuildCost;

            return false; // Skip original method
        }

        private static bool IsPairedStableSecondPlacement(CarpenterMenu menu)
        {
            // False when there is no target location, no marker in modData, the marker names
            // another location, or there is no blueprint.
            if (menu?.TargetLocation == null
                || !Game1.player.modData.TryGetValue(PairedStableSecondPlacementKey, out string? expectedLocation)
                || expectedLocation != menu.TargetLocation.NameOrUniqueName
                || menu.Blueprint == null)
            {
                return false;
            }

            // Non-alphanumeric characters are stripped before the suffix test. Example:
            // "Mod.Big-Stable" becomes "ModBigStable", which ends with Stable, so it matches
            // unless the id contains Tractor.
            string blueprintId = new(
                (menu.Blueprint.Id ?? string.Empty).Where(char.IsLetterOrDigit).ToArray());
            return blueprintId.EndsWith("Stable", StringComparison.OrdinalIgnoreCase)
                && !blueprintId.Contains("Tractor", StringComparison.OrdinalIgnoreCase);
        }

        // Cache method for better performance
        internal static List<Chest> GetAccessibleChestsCached()
        {
            // Ensure cache is fresh before returning cached data
            EnsureFreshCache();

            long currentPlayerID = Game1.player.UniqueMultiplayerID;

            // Invalidate cache if player changed (belt and suspenders)
            if (_cachedChests != null && _cachePlayerID == currentPlayerID)
            {
                return _cachedChests;
            }

            _cachePlayerID = currentPlayerID;
            _cachedChests = GetAccessibleChests();
            return _cachedChests;
        }

        private static List<Chest> GetAccessibleChests()
        {
            // Chests come from the player's home, its fridge, the cellar when the home upgrade
            // level is 3 or more, and any location whose modData owner id equals the player's id.
            var accessibleChests = new List<Chest>();
            var currentPlayer = Game1.player;

            // Get player's home
            var playerHome = Utility.getHomeOfFarmer(currentPlayer);
            // Without a home, a warning is logged and an empty list is returned, so the chest
            // features count nothing extra.
            if (playerHome == null)
            {
                ModEntry.Log($"Could not find home for player {currentPlayer.Name}", LogLevel.Warn);
                return accessibleChests;
            }

            // Track search locations
            var searchLocations = new List<(GameLocation location, string type)>();

            // Check farmhouse
            searchLocations.Add((playerHome, "Player Home"));
            CheckLocationForChests(playerHome, accessibleChests, "Player Home");

            // Include farmhouse fridge
            if (playerHome != null)
            {
                // The fridge is added directly because it is not among the home's placed objects,
                // and it must pass the same storage filter.
                var fridge = playerHome.fridge.Value;
                if (fridge != null && IsStorageChest(fridge))
                {
                    accessibleChests.Add(fridge);
                }
            }

            // Check player's basement if they have it unlocked
            if (playerHome.upgradeLevel >= 3)
            {
                var basement = playerHome.GetCellar();
                if (basement != null)
                {
                    searchLocations.Add((basement, "Player Basement"));
                    CheckLocationForChests(basement, accessibleChests, "Player Basement");
                }
            }

            // Check for personal homesteads owned by this player
            string ownerId = currentPlayer.UniqueMultiplayerID.ToString();
            // Matches the owner id stored as the player's numeric id converted to text.
            var homesteadLocations = Game1.locations.Where(location =>
                location.modData.TryGetValue("dortatro.QuantumFarm/OwnerId", out var homesteadOwnerId)
                && homesteadOwnerId == ownerId);

            foreach (var homesteadLocation in homesteadLocations)
            {
                searchLocations.Add((homesteadLocation, "Personal Homestead"));
                CheckLocationForChests(homesteadLocation, accessibleChests, "Personal Homestead");
            }

            // Remove duplicates
            return accessibleChests.Distinct().ToList();
        }

        private static void CheckLocationForChests(GameLocation location, List<Chest> chests, string locationDescription)
        {
            // Scans the location's placed objects, then the objects inside each of its buildings'
            // interiors. Buildings inside those interiors are not scanned.
            if (location == null) return;

            // Check objects placed directly in the location
            foreach (var obj in location.Objects.Values)
            {
                if (obj is Chest chest)
                {
                    // Only include general storage chests, exclude Mini-Shipping Bins and other special containers
                    if (IsStorageChest(chest))
                    {
                        chests.Add(chest);
                    }
                }
            }

            // Check storage chests inside buildings that have indoor areas
            foreach (var building in location.buildings)
            {
                var buildingIndoors = building.GetIndoors();
                if (buildingIndoors != null)
                {
                    foreach (var obj in buildingIndoors.Objects.Values)
                    {
                        if (obj is Chest chest && IsStorageChest(chest))
                        {
                            chests.Add(chest);
                        }
                    }
                }
            }
        }

        private static bool IsStorageChest(Chest chest)
        {
            // Exclude Mini-Shipping Bins and other special containers
            var specialType = chest.SpecialChestType;
            // Excludes the special container types that use the chest class, whatever their name.
            if (specialType == Chest.SpecialChestTypes.MiniShippingBin ||
                specialType == Chest.SpecialChestTypes.AutoLoader ||
                specialType == Chest.SpecialChestTypes.Enricher)
            {
                return false;
            }

            // Check by name patterns as fallback
            string itemName = chest.Name?.ToLower() ?? "";
            string displayName = chest.DisplayName?.ToLower() ?? "";

            if (itemName.Contains("chest") || itemName.Contains("fridge") ||
                itemName.Contains("refrigerator") || itemName.Contains("storage") ||
                displayName.Contains("chest") || displayName.Contains("fridge") ||
                displayName.Contains("refrigerator") || displayName.Contains("storage"))
            {
                return true;
            }

            // Handle specific storage IDs that might not be detected by name
            string qualifiedId = chest.QualifiedItemId;
            // Fixed qualified ids accepted even when neither name contains a keyword.
            if (qualifiedId == "(BC)130" ||  // Chest
                qualifiedId == "(BC)216" ||  // Mini-Fridge
                qualifiedId == "(BC)223" ||
                qualifiedId == "(BC)224" ||
                qualifiedId == "(BC)125" ||  // Refrigerator
                qualifiedId == "(F)JojaColaFridge" ||  // Joja Cola Fridge
                qualifiedId == "(O)216")
            {
                return true;
            }

            // Anything else, such as a container whose name and id match none of the rules above,
            // is excluded.
            return false;
        }

        private static string GetChestLocationInfo(Chest chest)
        {
            var location = chest.Location;
            // Chests with no location are labelled Unknown.
            if (location == null) return "Unknown";

            // Simply return the actual location name/type
            if (location.Name == "FarmHouse" || location is FarmHouse)
            {
                return "Player Home";
            }
            else if (location.Name == "Cellar" || location.Name.Contains("Cellar"))
            {
                return "Player Basement";
            }
            else if (location is Cabin)
            {
                return "Player Cabin";
            }
            else
            {
                // Return the actual location name for other locations
                return location.Name;
            }
        }

        private static string GetChestBuildingInfo(Chest chest)
        {
            var location = chest.Location;
            if (location == null) return "Unknown";

            // Check if it's part of player's home
            if (location.Name == "FarmHouse" || location is FarmHouse)
            {
                return "Home";
            }
            else if (location.Name == "Cellar" || location.Name.Contains("Cellar"))
            {
                return "Basement";
            }
            else if (location is Cabin)
            {
                return "Cabin";
            }

            // Try to determine building type more simply
            var playerHome = Utility.getHomeOfFarmer(Game1.player);
            if (playerHome != null)
            {
                foreach (var building in playerHome.buildings)
                {
                    var buildingIndoors = building.GetIndoors();
                    if (buildingIndoors == location)
                    {
                        return building.buildingType.Value;
                    }
                }
            }

            // Default fallback
            return "Home";
        }

        private static string GetChestTypeInfo(Chest chest)
        {
            // The fridge flag wins over the id. Known fridge ids get fixed labels, and other
            // chests use the display name, or the qualified id when that is null.
            if (chest.fridge.Value)
                return "Kitchen Fridge";

            string itemId = chest.QualifiedItemId;
            return itemId switch
            {
                "(BC)125" => "Refrigerator",
                "(BC)216" => "Mini-Fridge",
                "(F)JojaColaFridge" => "Joja Cola Fridge",
                _ => chest.DisplayName ?? chest.QualifiedItemId
            };
        }
    }
}
