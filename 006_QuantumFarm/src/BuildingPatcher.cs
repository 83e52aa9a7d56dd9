/*
 * Hooks game methods with Harmony so homestead and main-farm rules govern planting, building,
 * doors, mail, the hoe and special items. ApplyPatches registers the hooks, and SetManagers fills
 * the static manager and config fields they read; hooks that depend on a manager leave the game's
 * behaviour alone while it is null. Prefixes that return false skip the game method and set
 * __result themselves, while postfixes only adjust the result the game already produced. Building
 * limits come from CanPlaceBuildingType, which gathers the current player's buildings on every
 * homestead and active main farm and hands them to BuildingPlacementPolicy.
 */
using HarmonyLib;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.Locations;
using StardewValley.Menus;
using StardewValley.Objects;
using StardewValley.Tools;
using xTile.Dimensions;

namespace QuantumFarm
{
    public class BuildingPatcher
    {
        private readonly IModHelper helper;
        private readonly IMonitor monitor;
        /// <summary>
        /// These are static because every Harmony hook below is a static method and can only reach
        /// state through static fields; they stay null until SetManagers runs.
        /// </summary>
        private static HomesteadManager? homesteadManager;
        private static HomeTravelManager? homeTravelManager;
        private static MainFarmManager? mainFarmManager;
        private static AdminToolManager? adminToolManager;
        private static PairedStableManager? pairedStableManager;
        private static ModConfig? config;

        public BuildingPatcher(IModHelper helper, IMonitor monitor)
        {
            this.helper = helper;
            this.monitor = monitor;
        }

        /// <summary>
        /// The first two hooks call harmony.Patch directly with no null check, while the rest go
        /// through PatchIfFound, which logs a warning and skips any target AccessTools couldn't
        /// find.
        /// </summary>
        public void ApplyPatches(Harmony harmony)
        {
            monitor.Log("Applying building patches...", LogLevel.Debug);

            harmony.Patch(
                original: AccessTools.Method(typeof(GameLocation), nameof(GameLocation.CanPlantSeedsHere)),
                prefix: new HarmonyMethod(typeof(BuildingPatcher), nameof(GameLocation_CanPlantSeedsHere_Prefix))
            );

            harmony.Patch(
                original: AccessTools.Method(typeof(Farm), nameof(Farm.AddDefaultBuildings)),
                prefix: new HarmonyMethod(typeof(BuildingPatcher), nameof(Farm_AddDefaultBuildings_Prefix))
            );

            PatchIfFound(harmony,
                AccessTools.Method(typeof(GameLocation), nameof(GameLocation.draw), [typeof(SpriteBatch)]),
                nameof(GameLocation_Draw_Prefix));

            PatchIfFound(harmony,
                AccessTools.Method(typeof(GameLocation), nameof(GameLocation.performAction), [typeof(string[]), typeof(Farmer), typeof(Location)]),
                nameof(GameLocation_PerformAction_Prefix));

            PatchIfFound(harmony,
                AccessTools.Method(typeof(Building), nameof(Building.doAction), [typeof(Vector2), typeof(Farmer)]),
                nameof(Building_DoAction_Prefix));

            PatchIfFound(harmony,
                AccessTools.Method(typeof(Building), nameof(Building.OnUseHumanDoor)),
                nameof(Building_OnUseHumanDoor_Prefix));

            // An empty parameter-type array selects the parameterless overload, just as the
            // explicit arrays elsewhere pick one specific overload.
            PatchIfFound(harmony,
                AccessTools.Method(typeof(Farmer), nameof(Farmer.getMailboxPosition), []),
                postfix: nameof(Farmer_GetMailboxPosition_Postfix));

            PatchIfFound(harmony,
                AccessTools.Method(typeof(Hoe), nameof(Hoe.DoFunction)),
                nameof(Hoe_DoFunction_Prefix));

            PatchIfFound(harmony,
                AccessTools.Method(typeof(Item), nameof(Item.canBeTrashed)),
                postfix: nameof(Item_CanBeTrashed_Postfix));

            PatchIfFound(harmony,
                AccessTools.Method(typeof(Item), nameof(Item.canBeDropped)),
                postfix: nameof(Item_CanBeDropped_Postfix));

            PatchIfFound(harmony,
                AccessTools.Method(typeof(Item), nameof(Item.canBeShipped)),
                postfix: nameof(Item_CanBeShipped_Postfix));

            PatchIfFound(harmony,
                AccessTools.Method(typeof(ShopMenu), nameof(ShopMenu.highlightItemToSell)),
                postfix: nameof(ShopMenu_HighlightItemToSell_Postfix));

            PatchIfFound(harmony,
                AccessTools.Method(typeof(Furniture), nameof(Furniture.checkForAction), [typeof(Farmer), typeof(bool)]),
                nameof(Furniture_CheckForAction_Prefix));
            PatchIfFound(harmony,
                AccessTools.Method(typeof(Furniture), nameof(Furniture.canBeRemoved), [typeof(Farmer)]),
                postfix: nameof(Furniture_CanBeRemoved_Postfix));

            // Three methods that change the farmhouse layout share one postfix, so renovations,
            // upgrade-level changes and the spouse room all reach OnFarmhouseLayoutChanged.
            PatchIfFound(harmony,
                AccessTools.Method(typeof(FarmHouse), nameof(FarmHouse.UpdateForRenovation), []),
                postfix: nameof(FarmHouse_LayoutChanged_Postfix));
            PatchIfFound(harmony,
                AccessTools.Method(typeof(FarmHouse), nameof(FarmHouse.setMapForUpgradeLevel), [typeof(int)]),
                postfix: nameof(FarmHouse_LayoutChanged_Postfix));
            PatchIfFound(harmony,
                AccessTools.Method(typeof(FarmHouse), nameof(FarmHouse.showSpouseRoom), []),
                postfix: nameof(FarmHouse_LayoutChanged_Postfix));

            PatchIfFound(harmony,
                AccessTools.Constructor(typeof(CarpenterMenu), [typeof(string), typeof(GameLocation)]),
                postfix: nameof(CarpenterMenu_Constructor_Postfix));
            PatchIfFound(harmony,
                AccessTools.Method(typeof(CarpenterMenu), nameof(CarpenterMenu.CanBuildCurrentBlueprint), []),
                postfix: nameof(CarpenterMenu_CanBuildCurrentBlueprint_Postfix));
            // tryToBuild gets both a prefix and a postfix: the prefix records the pending
            // placement and may block it, and the postfix receives the final outcome.
            PatchIfFound(harmony,
                AccessTools.Method(typeof(CarpenterMenu), nameof(CarpenterMenu.tryToBuild), []),
                prefix: nameof(CarpenterMenu_TryToBuild_Prefix),
                postfix: nameof(CarpenterMenu_TryToBuild_Postfix));

            // The demolish, move and paint checks all share one permission postfix, and
            // CanDemolishThis is patched in both its parameterless and its Building overload.
            PatchIfFound(harmony,
                AccessTools.Method(typeof(CarpenterMenu), nameof(CarpenterMenu.CanDemolishThis), []),
                postfix: nameof(CarpenterMenu_Permission_Postfix));
            PatchIfFound(harmony,
                AccessTools.Method(typeof(CarpenterMenu), nameof(CarpenterMenu.CanDemolishThis), [typeof(Building)]),
                postfix: nameof(CarpenterMenu_Permission_Postfix));
            PatchIfFound(harmony,
                AccessTools.Method(typeof(CarpenterMenu), nameof(CarpenterMenu.hasPermissionsToMove), [typeof(Building)]),
                postfix: nameof(CarpenterMenu_Permission_Postfix));
            PatchIfFound(harmony,
                AccessTools.Method(typeof(CarpenterMenu), nameof(CarpenterMenu.HasPermissionsToPaint), [typeof(Building)]),
                postfix: nameof(CarpenterMenu_Permission_Postfix));
            PatchIfFound(harmony,
                AccessTools.Method(typeof(PurchaseAnimalsMenu), nameof(PurchaseAnimalsMenu.setUpForAnimalPlacement)),
                nameof(PurchaseAnimalsMenu_SetUpForPlacement_Prefix));
        }

        /// <summary>
        /// original may be null because AccessTools lookups return null when nothing matches;
        /// prefix and postfix are names of methods on this class.
        /// </summary>
        private static void PatchIfFound(
            Harmony harmony,
            System.Reflection.MethodBase original,
            string? prefix = null,
            string? postfix = null)
        {
            if (original == null)
            {
                ModEntry.Log("A QuantumFarm compatibility patch target wasn't found.", LogLevel.Warn);
                return;
            }

            harmony.Patch(
                original: original,
                prefix: prefix == null ? null : new HarmonyMethod(typeof(BuildingPatcher), prefix),
                postfix: postfix == null ? null : new HarmonyMethod(typeof(BuildingPatcher), postfix));
        }

        /// <summary>
        /// This must run before any hook can enforce homestead or main-farm rules, and calling it
        /// again replaces all six references at once.
        /// </summary>
        internal static void SetManagers(
            HomesteadManager homesteads,
            HomeTravelManager homeTravel,
            MainFarmManager mainFarm,
            AdminToolManager adminTool,
            PairedStableManager pairedStables,
            ModConfig modConfig)
        {
            homesteadManager = homesteads;
            homeTravelManager = homeTravel;
            mainFarmManager = mainFarm;
            adminToolManager = adminTool;
            pairedStableManager = pairedStables;
            config = modConfig;
        }

        /// <summary>
        /// Two cases replace the game's check. A visitor without modify rights on a homestead they
        /// are accessing gets false plus a denial message. On any other homestead case the plant
        /// rules are rerun directly. Everywhere else the original method runs.
        /// </summary>
        private static bool GameLocation_CanPlantSeedsHere_Prefix(GameLocation __instance, string itemId, bool isGardenPot, ref bool __result, ref string? deniedMessage)
        {
            if (__instance != null
                && homesteadManager?.GetAccessHomestead(__instance, Game1.player) is not null
                && !homesteadManager.CanModify(__instance, Game1.player))
            {
                deniedMessage = "This homestead doesn't allow visitors to make changes.";
                __result = false;
                return false;
            }

            if (__instance != null && homesteadManager?.IsHomestead(__instance) == true)
            {
                // This is reached by owners and permitted visitors on a homestead; the result
                // comes from CheckItemPlantRules called with true as its third argument, and the
                // original method is skipped.
                __result = __instance.CheckItemPlantRules(itemId, isGardenPot, true, out deniedMessage);
                return false;
            }

            return true;
        }

        /// <summary>
        /// This applies the same visitor test as the planting hook and gives false whenever the
        /// location, the farmer or the homestead manager is null.
        /// </summary>
        internal static bool IsPlacementDeniedForPlayer(GameLocation location, Farmer farmer)
        {
            return location != null
                && farmer != null
                && homesteadManager?.GetAccessHomestead(location, farmer) is not null
                && !homesteadManager.CanModify(location, farmer);
        }

        /// <summary>
        /// Active main farms never receive default buildings. Otherwise the defaults are added
        /// unless the farm is a homestead and RemoveDefaultBuildings isn't explicitly false; with
        /// no config set, a homestead also skips them, because null == false evaluates to false.
        /// </summary>
        private static bool Farm_AddDefaultBuildings_Prefix(Farm __instance)
        {
            if (mainFarmManager?.IsActive(__instance) == true)
                return false;
            return config?.RemoveDefaultBuildings == false
                || homesteadManager?.IsHomestead(__instance) != true;
        }

        /// <summary>
        /// This prefix returns void, so the game's draw always runs afterwards, after the kitchen
        /// portal has been drawn.
        /// </summary>
        private static void GameLocation_Draw_Prefix(GameLocation __instance, SpriteBatch b)
        {
            homeTravelManager?.DrawKitchenPortal(__instance, b);
        }

        /// <summary>
        /// Priority.First makes this run ahead of other prefixes; when the travel manager opens its
        /// carpenter menu, the action counts as handled and the game's handler is skipped.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool GameLocation_PerformAction_Prefix(
            GameLocation __instance,
            string[] action,
            Farmer who,
            ref bool __result)
        {
            if (homeTravelManager?.TryOpenRobinCarpenterMenu(__instance, action, who) == true)
            {
                __result = true;
                return false;
            }
            return true;
        }

        /// <summary>
        /// An unassigned home is reconciled with the player before the door handler runs, so the
        /// handler sees any assignment that reconciliation made.
        /// </summary>
        private static bool Building_OnUseHumanDoor_Prefix(Building __instance, Farmer who, ref bool __result)
        {
            if (mainFarmManager?.IsUnassignedHome(__instance) == true)
                mainFarmManager.TryReconcileHomeAssignment(__instance, who);
            if (homeTravelManager?.TryHandleDoor(__instance, who) == true)
            {
                __result = true;
                return false;
            }

            return true;
        }

        /// <summary>
        /// This follows the same order as the human-door hook and also passes the clicked tile on
        /// to the travel manager.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Building_DoAction_Prefix(Building __instance, Vector2 tileLocation, Farmer who, ref bool __result)
        {
            if (mainFarmManager?.IsUnassignedHome(__instance) == true)
                mainFarmManager.TryReconcileHomeAssignment(__instance, who);
            if (homeTravelManager?.TryHandleDoorAction(__instance, who, tileLocation) == true)
            {
                __result = true;
                return false;
            }
            return true;
        }

        /// <summary>
        /// On an active main farm the manager's mailbox replaces the game's result outright;
        /// elsewhere a homestead mailbox replaces it only when TryGetHomesteadMailbox finds one,
        /// and otherwise the game's position stands.
        /// </summary>
        private static void Farmer_GetMailboxPosition_Postfix(Farmer __instance, ref Point __result)
        {
            if (mainFarmManager?.IsActive(__instance?.currentLocation as Farm) == true)
            {
                __result = mainFarmManager.GetMailbox(__instance);
                return;
            }
            if (homesteadManager?.TryGetHomesteadMailbox(__instance, out var mailbox) == true)
                __result = mailbox;
        }

        /// <summary>
        /// The hoe's normal effect is skipped only when the admin tool manager reports that it
        /// handled the use; with no manager, null != true is true, so the hoe works normally.
        /// </summary>
        private static bool Hoe_DoFunction_Prefix(Hoe __instance, GameLocation location, int x, int y, Farmer who)
        {
            return adminToolManager?.TryUse(__instance, location, x, y, who) != true;
        }

        /// <summary>
        /// The checks run in order, so rugs and protected portal items stay untrashable even if
        /// they are also admin tools, while an admin tool is forced trashable whatever the game
        /// decided.
        /// </summary>
        private static void Item_CanBeTrashed_Postfix(Item __instance, ref bool __result)
        {
            if (EnchantedGroveRugManager.IsRug(__instance))
            {
                __result = false;
                return;
            }
            if (homeTravelManager?.IsProtectedPortalItem(__instance) == true)
            {
                __result = false;
                return;
            }
            if (adminToolManager?.IsAdminTool(__instance) == true)
                __result = true;
        }

        /// <summary>
        /// Rugs can't be dropped, shipped or highlighted for sale; these three postfixes only ever
        /// lower the result to false and never raise it.
        /// </summary>
        private static void Item_CanBeDropped_Postfix(Item __instance, ref bool __result)
        {
            if (EnchantedGroveRugManager.IsRug(__instance))
                __result = false;
        }

        private static void Item_CanBeShipped_Postfix(Item __instance, ref bool __result)
        {
            if (EnchantedGroveRugManager.IsRug(__instance))
                __result = false;
        }

        private static void ShopMenu_HighlightItemToSell_Postfix(Item i, ref bool __result)
        {
            if (EnchantedGroveRugManager.IsRug(i))
                __result = false;
        }

        /// <summary>
        /// When the portal handler claims the furniture, the game's check is skipped and reported
        /// as handled; otherwise the original runs unchanged.
        /// </summary>
        private static bool Furniture_CheckForAction_Prefix(Furniture __instance, Farmer who, bool justCheckingForActivity, ref bool __result)
        {
            if (homeTravelManager?.TryHandlePortalAction(__instance, who, justCheckingForActivity) != true)
                return true;
            __result = true;
            return false;
        }

        private static void Furniture_CanBeRemoved_Postfix(Furniture __instance, ref bool __result)
        {
            if (homeTravelManager?.IsPortalFurniture(__instance) == true)
                __result = false;
        }

        private static void FarmHouse_LayoutChanged_Postfix(FarmHouse __instance)
        {
            homeTravelManager?.OnFarmhouseLayoutChanged(__instance);
        }

        /// <summary>
        /// This limits the main farm's carpenter menu to types that IsAllowedOnMainFarm accepts.
        /// Select renumbers the survivors from 0 and keeps each chosen skin, so if 4 of 10
        /// blueprints pass, their indices become 0 to 3. The list is only rebuilt when something
        /// was removed. An empty result clears the list and logs a warning instead of selecting
        /// blueprint 0, which wouldn't exist.
        /// </summary>
        private static void CarpenterMenu_Constructor_Postfix(CarpenterMenu __instance)
        {
            // Only the menu whose target is the object Game1.getFarm() returns is filtered; menus
            // for every other location keep all their blueprints.
            if (!ReferenceEquals(__instance.TargetLocation, Game1.getFarm())) return;
            var blueprints = __instance.Blueprints
                .Where(entry => IsAllowedOnMainFarm(entry.Id, entry.Data))
                .Select((entry, index) => new CarpenterMenu.BlueprintEntry(index, entry.Id, entry.Data, entry.Skin?.Id))
                .ToArray();
            if (blueprints.Length == 0)
            {
                __instance.Blueprints.Clear();
                ModEntry.Log("No unlocked utility buildings were available for the main farm carpenter menu.", LogLevel.Warn);
                return;
            }
            if (blueprints.Length != __instance.Blueprints.Count)
            {
                __instance.Blueprints.Clear();
                __instance.Blueprints.AddRange(blueprints);
                __instance.SetNewActiveBlueprint(0);
            }
        }

        /// <summary>
        /// This only ever turns a true result into false. The vetoes apply in order: the per-family
        /// limit, a blueprint that isn't allowed on the main farm, and a homestead with placement
        /// disabled or a player who can't modify the target.
        /// </summary>
        private static void CarpenterMenu_CanBuildCurrentBlueprint_Postfix(CarpenterMenu __instance, ref bool __result)
        {
            if (!__result || __instance.TargetLocation == null)
                return;
            if (!CanPlaceBuildingType(__instance))
                __result = false;
            else if (ReferenceEquals(__instance.TargetLocation, Game1.getFarm())
                && __instance.Blueprint != null
                && !IsAllowedOnMainFarm(__instance.Blueprint.Id, __instance.Blueprint.Data))
                __result = false;
            else if ((homesteadManager?.IsHomestead(__instance.TargetLocation) == true
                    && config?.AllowBuildingPlacement == false)
                || homesteadManager?.CanModify(__instance.TargetLocation, Game1.player) == false)
                __result = false;
        }

        /// <summary>
        /// The placement is captured before the limit check, so the postfix still has it when this
        /// prefix refuses the build; in that case the game's tryToBuild is skipped and reports
        /// false.
        /// </summary>
        private static bool CarpenterMenu_TryToBuild_Prefix(CarpenterMenu __instance, ref bool __result)
        {
            pairedStableManager?.CapturePlacement(__instance);
            if (CanPlaceBuildingType(__instance)) return true;
            __result = false;
            return false;
        }

        private static bool CanPlaceBuildingType(CarpenterMenu menu)
        {
            // Because && binds tighter than ||, the last clause means "neither a homestead nor an
            // active main farm"; upgrades, non-Farm targets and such farms are never limited.
            if (menu.Blueprint?.IsUpgrade == true || menu.TargetLocation is not Farm farm
                || homesteadManager?.IsHomestead(farm) != true && mainFarmManager?.IsActive(farm) != true)
            {
                return true;
            }

            var playerId = Game1.player.UniqueMultiplayerID;
            // The count covers the current player's buildings across all homesteads and active
            // main farms together, not only the target farm; the query is lazy and only runs when
            // CanPlace counts it.
            var existing = Game1.locations.OfType<Farm>()
                .Where(farm => homesteadManager?.IsHomestead(farm) == true
                    || mainFarmManager?.IsActive(farm) == true)
                .SelectMany(farm => farm.buildings)
                .Where(building => building.owner.Value == playerId)
                .Select(building => building.buildingType.Value);
            return BuildingPlacementPolicy.CanPlace(
                menu.Blueprint?.Id,
                existing,
                GetTypeBeingUpgraded);
        }

        /// <summary>
        /// This serves as the upgrade-chain lookup for BuildingPlacementPolicy and returns the
        /// data's BuildingToUpgrade, or null for an id that has no building data.
        /// </summary>
        private static string? GetTypeBeingUpgraded(string buildingId)
        {
            return Game1.buildingData.TryGetValue(buildingId, out var data)
                ? data.BuildingToUpgrade
                : null;
        }

        /// <summary>
        /// This receives the final result, including false when the prefix blocked the build, so
        /// both managers learn whether the placement they captured went through.
        /// </summary>
        private static void CarpenterMenu_TryToBuild_Postfix(CarpenterMenu __instance, bool __result)
        {
            adminToolManager?.CompleteAdminCoopPlacement(__instance, __result);
            pairedStableManager?.CompletePlacement(__instance, __result);
        }

        /// <summary>
        /// Ids are matched by suffix, case-insensitively, after every non-alphanumeric character is
        /// removed: "Gold Clock" becomes "GoldClock" and passes, and any custom id ending in "Silo"
        /// passes too; a null id becomes empty and fails.
        /// </summary>
        internal static bool IsAllowedOnMainFarm(string? id, StardewValley.GameData.Buildings.BuildingData data)
        {
            var normalized = new string((id ?? "").Where(char.IsLetterOrDigit).ToArray());
            return normalized.EndsWith("Well", StringComparison.OrdinalIgnoreCase)
                || normalized.EndsWith("Stable", StringComparison.OrdinalIgnoreCase)
                || normalized.EndsWith("Silo", StringComparison.OrdinalIgnoreCase)
                || normalized.EndsWith("ShippingBin", StringComparison.OrdinalIgnoreCase)
                || normalized.EndsWith("PetBowl", StringComparison.OrdinalIgnoreCase)
                || normalized.EndsWith("Obelisk", StringComparison.OrdinalIgnoreCase)
                || normalized.EndsWith("GoldClock", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// This is shared by the demolish, move and paint checks. A true result becomes false on a
        /// homestead where placement is disabled, or wherever the player can't modify the target.
        /// </summary>
        private static void CarpenterMenu_Permission_Postfix(CarpenterMenu __instance, ref bool __result)
        {
            if (__result && __instance.TargetLocation != null
                && (homesteadManager?.IsHomestead(__instance.TargetLocation) == true
                    && config?.AllowBuildingPlacement == false
                    || homesteadManager?.CanModify(__instance.TargetLocation, Game1.player) == false))
            {
                __result = false;
            }
        }

        /// <summary>
        /// This uses the same test as the carpenter permission postfix, so it also applies to
        /// owners when placement is disabled; on refusal it shows an error and returns the menu to
        /// the shop instead of starting placement.
        /// </summary>
        private static bool PurchaseAnimalsMenu_SetUpForPlacement_Prefix(PurchaseAnimalsMenu __instance)
        {
            if (__instance.TargetLocation != null
                && (homesteadManager?.IsHomestead(__instance.TargetLocation) == true
                    && config?.AllowBuildingPlacement == false
                    || homesteadManager?.CanModify(__instance.TargetLocation, Game1.player) == false))
            {
                Game1.addHUDMessage(new HUDMessage(
                    "This homestead doesn't allow visitors to place animals.",
                    HUDMessage.error_type));
                __instance.setUpForReturnToShopMenu();
                return false;
            }
            return true;
        }

    }
}
