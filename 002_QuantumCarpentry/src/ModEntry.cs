/*
 * Starts the mod. Entry loads the config into static fields, which the static Harmony patches read
 * through Log and GetConfig. It also registers two console commands and a Data/Buildings edit.
 * Patching and config-menu setup are deferred to GameLaunched. The asset edit turns two premium
 * buildings into upgrades of the deluxe coop and barn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewValley;
using StardewValley.GameData.Buildings;

namespace QuantumCarpentry
{
    /// <summary>
    /// For a linked pair of placements, only the first one consumes resources.
    /// ShouldConsumeResources(true) returns false.
    /// </summary>
    internal static class LinkedStablePurchasePolicy
    {
        internal static bool ShouldConsumeResources(bool isLinkedSecondPlacement)
            => !isLinkedSecondPlacement;
    }

    public class ModEntry : Mod
    {
        /// <summary>
        /// Kept static so static code such as the patches can log. It is null until Entry runs.
        /// </summary>
        private static IMonitor ModMonitor;
        /// <summary>
        /// The menu's reset replaces this instance, so callers fetch it through GetConfig on each
        /// use instead of caching it.
        /// </summary>
        private static ModConfig Config;

        public override void Entry(IModHelper helper)
        {
            ModMonitor = Monitor;
            // ReadConfig returns a ModConfig with its initialiser defaults when config.json is
            // absent.
            Config = helper.ReadConfig<ModConfig>();
            
            // PatchAll waits for GameLaunched, so no patch is active while Entry runs.
            helper.Events.GameLoop.GameLaunched += OnGameLaunched;
            helper.Events.Content.AssetRequested += this.OnAssetRequested;
            
            // Register console commands for testing
            helper.ConsoleCommands.Add("qc_test", "Test Quantum Carpentry features", OnTestCommand);
            helper.ConsoleCommands.Add("qc_status", "Show current builder status", OnStatusCommand);
            
            if (Config.EnableTestingMode)
            {
                Monitor.Log("Quantum Carpentry loaded in TESTING MODE - works in single-player!", LogLevel.Warn);
            }
            else
            {
                Monitor.Log("Quantum Carpentry loaded! Robin can now be in multiple places at once.", LogLevel.Info);
            }
        }

        private void OnAssetRequested(object sender, AssetRequestedEventArgs e)
        {
            // Every other asset request is ignored.
            if (!e.NameWithoutLocale.IsEquivalentTo("Data/Buildings"))
                return;

            // Late priority runs this edit after edits at lower priorities, so entries added in
            // those passes are already in the dictionary.
            e.Edit(asset =>
            {
                var data = asset.AsDictionary<string, BuildingData>().Data;
                SetUpgradeSource(data, PremiumBuildingUpgradePolicy.PremiumCoopId, PremiumBuildingUpgradePolicy.DeluxeCoopId);
                SetUpgradeSource(data, PremiumBuildingUpgradePolicy.PremiumBarnId, PremiumBuildingUpgradePolicy.DeluxeBarnId);
            }, AssetEditPriority.Late);
        }

        private static void SetUpgradeSource(
        IDictionary<string, BuildingData> buildings,
        string upgradeId,
        string sourceId)
        {
            // An existing entry becomes an upgrade of sourceId. Setting BuildCondition to null
            // removes any condition the entry carried.
            if (buildings.TryGetValue(upgradeId, out var premiumUpgrade))
            {
                premiumUpgrade.BuildingToUpgrade = sourceId;
                premiumUpgrade.BuildCondition = null;
                return;
            }

            // When the entry is missing, the data stays unchanged and only a trace message is
            // logged. The edit runs again the next time the asset is requested.
            Log($"Data/Buildings does not contain {upgradeId} in this asset pass; waiting for Content Patcher's invalidation.", LogLevel.Trace);
        }

        private void OnGameLaunched(object sender, GameLaunchedEventArgs e)
        {
            // Apply Harmony patches
            var harmony = new Harmony(ModManifest.UniqueID);
            // PatchAll applies every [HarmonyPatch] class in this assembly, including
            // BuildingPatches, under the mod's unique ID.
            harmony.PatchAll();
            
            // Set up Generic Mod Config Menu integration
            SetupGenericModConfigMenu();
            
            Monitor.Log("Harmony patches applied.", LogLevel.Debug);
        }

        private void SetupGenericModConfigMenu()
        {
            // GetApi returns null when that mod is not loaded. In that case config.json stays the
            // only way to change settings.
            var configMenu = Helper.ModRegistry.GetApi<IGenericModConfigMenuApi>("spacechase0.GenericModConfigMenu");
            if (configMenu == null)
            {
                Monitor.Log("Generic Mod Config Menu not found. Config will only be available through config.json file.", LogLevel.Info);
                return;
            }

            // Register the config menu
            configMenu.Register(
                mod: ModManifest,
                reset: () => Config = new ModConfig(),
                save: () => Helper.WriteConfig(Config ?? new ModConfig())
            );

            // Add basic settings
            configMenu.AddSectionTitle(ModManifest, () => "Basic Settings");
            
            // Every option works through lambdas on the static Config. The getters fall back to
            // the ModConfig defaults while Config is null, and the setters do nothing in that
            // case. Reset swaps in a new ModConfig, and save writes whatever Config holds then.
            configMenu.AddBoolOption(
                mod: ModManifest,
                name: () => "Enable Testing Mode",
                tooltip: () => "Allow the mod to work in single-player for validation. Turn OFF for multiplayer use.",
                getValue: () => Config?.EnableTestingMode ?? false,
                setValue: value => { if (Config != null) Config.EnableTestingMode = value; }
            );

            configMenu.AddBoolOption(
                mod: ModManifest,
                name: () => "Show Construction Notifications",
                tooltip: () => "Display chat messages when players start/complete construction.",
                getValue: () => Config?.ShowConstructionNotifications ?? true,
                setValue: value => { if (Config != null) Config.ShowConstructionNotifications = value; }
            );

            configMenu.AddBoolOption(
                mod: ModManifest,
                name: () => "Allow Concurrent Upgrades",
                tooltip: () => "Allow building upgrades while others are constructing (experimental).",
                getValue: () => Config?.AllowConcurrentUpgrades ?? false,
                setValue: value => { if (Config != null) Config.AllowConcurrentUpgrades = value; }
            );

            // The tooltip refers to chest withdrawals, while HouseUpgradeMaterialPlan splits one
            // requirement across amounts in order.
            configMenu.AddBoolOption(
                mod: ModManifest,
                name: () => "Use Chest Materials",
                tooltip: () => "Allow building and house-upgrade materials to be pulled from player-owned chests when purchasing from Robin.",
                getValue: () => Config?.UseChestMaterials ?? true,
                setValue: value => { if (Config != null) Config.UseChestMaterials = value; }
            );

            // Advanced settings
            configMenu.AddSectionTitle(ModManifest, () => "Advanced Settings");
            
            configMenu.AddBoolOption(
                mod: ModManifest,
                name: () => "Enable Debug Logging",
                tooltip: () => "Show detailed debug information in the console. Useful for troubleshooting.",
                getValue: () => Config?.EnableDebugLogging ?? false,
                setValue: value => { if (Config != null) Config.EnableDebugLogging = value; }
            );

            // Add informational text
            configMenu.AddParagraph(ModManifest, () => 
                "Note: Robin can now be in multiple places at once! Each player can have one building under construction simultaneously.");
                
            // This line is reached only when the menu API was found and every option has been
            // registered.
            Monitor.Log("Generic Mod Config Menu integration set up successfully.", LogLevel.Debug);
        }

        internal static void Log(string message, LogLevel level = LogLevel.Debug)
        {
            // Does nothing until Entry has set ModMonitor, so static callers can use it at any
            // time.
            ModMonitor?.Log(message, level);
        }

        internal static ModConfig GetConfig()
        {
            // Returns null before Entry. Afterwards it returns the current instance, which the
            // menu's reset may replace.
            return Config;
        }

        private void OnTestCommand(string command, string[] args)
        {
            // The player and the world state are only available once a save is loaded.
            if (!Context.IsWorldReady)
            {
                Monitor.Log("Please load a save game first.", LogLevel.Info);
                return;
            }

            Monitor.Log("=== Quantum Carpentry Test Status ===", LogLevel.Info);
            Monitor.Log($"Testing Mode: {Config?.EnableTestingMode}", LogLevel.Info);
            Monitor.Log($"Is Multiplayer: {Context.IsMultiplayer}", LogLevel.Info);
            Monitor.Log($"Player ID: {Game1.player.UniqueMultiplayerID}", LogLevel.Info);
            
            // Each pair's key is printed as stored, followed by its building type and remaining
            // days.
            var builderCount = Game1.netWorldState.Value.Builders.Count();
            if (builderCount > 0)
            {
                Monitor.Log($"Active builders: {builderCount}", LogLevel.Info);
                foreach (var builder in Game1.netWorldState.Value.Builders.Pairs)
                {
                    Monitor.Log($"  - {builder.Key}: {builder.Value.buildingType.Value} ({builder.Value.daysUntilBuilt.Value} days left)", LogLevel.Info);
                }
            }
            else
            {
                Monitor.Log("No active builders", LogLevel.Info);
            }
        }

        private void OnStatusCommand(string command, string[] args)
        {
            if (!Context.IsWorldReady)
            {
                Monitor.Log("Please load a save game first.", LogLevel.Info);
                return;
            }

            // Only the Farm location's buildings are scanned, so construction in other locations
            // is not counted.
            var farm = Game1.getFarm();
            var buildingsUnderConstruction = 0;
            
            foreach (var building in farm.buildings)
            {
                // isUnderConstruction is patched by IsUnderConstruction_Postfix, which leaves the
                // result unchanged.
                if (building.isUnderConstruction())
                {
                    buildingsUnderConstruction++;
                    Monitor.Log($"Building under construction: {building.buildingType.Value} at ({building.tileX.Value}, {building.tileY.Value}) - {building.daysOfConstructionLeft.Value} days left", LogLevel.Info);
                }
            }
            
            if (buildingsUnderConstruction == 0)
            {
                Monitor.Log("No buildings currently under construction", LogLevel.Info);
            }
            else
            {
                Monitor.Log($"Total buildings under construction: {buildingsUnderConstruction}", LogLevel.Info);
            }
        }
    }
}
