/*
 * Sets up the mod when the game loads it: it builds every manager, connects them to game events,
 * applies Harmony patches and exposes an API to other mods. Entry builds the managers in order,
 * because each one needs the ones built before it. Later links are filled in through setter calls.
 * Most event handlers just pass the event on to the managers. This class has its own logic only
 * for routing button presses and for the steps run on save create, save load, day start, save and
 * peer connect. The static monitor lets code outside this instance write to the log through Log.
 */
using HarmonyLib;
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewModdingAPI.Enums;
using StardewModdingAPI.Events;
using StardewValley;
using DalroVel.Shared;
using QuantumCarpentry;

namespace QuantumFarm
{
    public sealed class ModEntry : Mod
    {
        /// <summary>
        /// Static copy of this mod's monitor, set at the start of Entry, so the static Log method
        /// works without an instance.
        /// </summary>
        private static IMonitor modMonitor;

        private HomesteadManager homesteadManager;
        private TeleporterManager teleporterManager;
        private HomeTravelManager homeTravelManager;
        private EnchantedGroveRugManager enchantedGroveRugManager;
        private MainFarmManager mainFarmManager;
        private AdminToolManager adminToolManager;
        private PairedStableManager pairedStableManager;
        private BuildingPatcher buildingPatcher;
        private CommandHandler commandHandler;
        private MultiplayerOverlay multiplayerOverlay;
        private ModConfig config;
        private QuantumFarmClientConfig clientConfig;
        private TemporalReplayApi temporalReplayApi;
        private HostSoloModeManager hostSoloMode;
        private RepeatingConstructionRecoveryManager repeatingConstructionRecovery;
        private QuantumModuleHost moduleHost;
        private LuckProgressionManager luckProgression;
        private SlimeHutchBreedingManager slimeHutchBreeding;
        private AnimalRelocationManager animalRelocationManager;

        /// <summary>
        /// Entry is called once by SMAPI. Managers must be built before they are subscribed or
        /// patched, since the subscriptions bind to their instance methods. Harmony patches go on
        /// only after BuildingPatcher.SetManagers, so the patch code has its managers by then.
        /// </summary>
        public override void Entry(IModHelper helper)
        {
            ModEntry.modMonitor = this.Monitor;
            this.config = new ModConfig();
            // The per-player settings come from the store under a fixed file name. The factory
            // gives a default object when the store returns none. SaveClientConfig writes back to
            // the same file name.
            this.clientConfig = PlayerConfigStore.Load(
                helper,
                this.Monitor,
                "QuantumFarm.json",
                () => new QuantumFarmClientConfig());
            this.homesteadManager = new HomesteadManager(helper, this.Monitor, this.config);
            this.mainFarmManager = new MainFarmManager(helper, this.Monitor, this.homesteadManager);
            this.hostSoloMode = new HostSoloModeManager(
                helper,
                this.Monitor,
                this.homesteadManager,
                this.config);
            this.slimeHutchBreeding = new SlimeHutchBreedingManager(
                this.Monitor,
                this.hostSoloMode);
            this.repeatingConstructionRecovery = new RepeatingConstructionRecoveryManager(
                this.hostSoloMode,
                this.Monitor);
            this.temporalReplayApi = new TemporalReplayApi(
                this.homesteadManager,
                this.hostSoloMode);
            // Luck progression gets host solo mode's ShouldProgressLocation as a delegate, not the
            // whole manager. It calls back into host solo mode to decide which locations advance.
            this.luckProgression = new LuckProgressionManager(
                helper,
                this.Monitor,
                this.config,
                this.hostSoloMode.ShouldProgressLocation);
            // Some dependencies are added after construction with setters, because the object they
            // point to is built later in Entry. The API gets luck progression, the module host,
            // the paired stable manager, the overlay and the test scenario this way.
            this.temporalReplayApi.SetLuckProgression(this.luckProgression);
            this.moduleHost = new QuantumModuleHost(helper, this.Monitor, this.ModManifest);
            this.temporalReplayApi.SetModuleHost(this.moduleHost);
            this.teleporterManager = new TeleporterManager(helper, this.Monitor, this.homesteadManager, this.config);
            this.homeTravelManager = new HomeTravelManager(helper, this.Monitor, this.homesteadManager, this.teleporterManager, this.config);
            this.enchantedGroveRugManager = new EnchantedGroveRugManager(helper, this.Monitor);
            // The teleporter is built before home travel, and home travel takes the teleporter in
            // its constructor. The link back from teleporter to home travel can only be set here,
            // once both exist.
            this.teleporterManager.SetHomeTravelManager(this.homeTravelManager);
            this.adminToolManager = new AdminToolManager(helper, this.Monitor, this.homesteadManager, this.config);
            this.animalRelocationManager = new AnimalRelocationManager(
                helper, this.Monitor, this.homesteadManager);
            this.pairedStableManager = new PairedStableManager(
                helper, this.Monitor, this.homesteadManager);
            this.temporalReplayApi.SetPairedStableManager(
                this.pairedStableManager);
            this.buildingPatcher = new BuildingPatcher(helper, this.Monitor);
            this.multiplayerOverlay = new MultiplayerOverlay(helper, this.Monitor, this.homesteadManager, this.config, this.clientConfig);
            this.temporalReplayApi.SetMultiplayerOverlay(this.multiplayerOverlay);
            this.commandHandler = new CommandHandler(helper, this.Monitor, this.homesteadManager, this.teleporterManager, this.homeTravelManager, this.multiplayerOverlay, this.mainFarmManager);
            this.temporalReplayApi.SetValidationScenario(this.commandHandler.TestScenario);

            helper.Events.GameLoop.GameLaunched += this.OnGameLaunched;
            helper.Events.GameLoop.SaveCreated += this.OnSaveCreated;
            helper.Events.GameLoop.SaveLoaded += this.OnSaveLoaded;
            // This second SaveLoaded handler is added after OnSaveLoaded, so pending slime eggs
            // are deposited after that setup has been subscribed. The same deposit also runs on
            // DayStarted.
            helper.Events.GameLoop.SaveLoaded += (_, _) =>
            {
                this.slimeHutchBreeding.DepositPendingEggs();
            };
            // Several DayEnding handlers are added here: the admin tool cleanup, the overnight
            // plot move with the doorway refresh, the construction capture, the slime hutch step,
            // and later the luck handler. They are subscribed in that order.
            helper.Events.GameLoop.DayEnding += this.adminToolManager.OnDayEnding;
            helper.Events.GameLoop.DayEnding += (_, _) =>
            {
                this.mainFarmManager.ApplyPendingPlotMoveOvernight();
                this.homeTravelManager.RefreshExteriorDoorways();
            };
            helper.Events.GameLoop.DayEnding += (_, _) =>
                this.repeatingConstructionRecovery.CaptureBeforeOvernight();
            helper.Events.GameLoop.DayEnding += (_, _) =>
                this.slimeHutchBreeding.OnDayEnding();
            helper.Events.GameLoop.Saving += this.OnSaving;
            helper.Events.GameLoop.ReturnedToTitle += this.adminToolManager.OnReturnedToTitle;
            // Each ReturnedToTitle handler clears per-session state in one manager. OnSaveLoaded
            // calls the same three ResetScreen methods, so a save loaded without a trip to the
            // title still starts clean.
            helper.Events.GameLoop.ReturnedToTitle += (_, _) =>
                this.temporalReplayApi.ResetValidationState();
            helper.Events.GameLoop.ReturnedToTitle += this.pairedStableManager.OnReturnedToTitle;
            helper.Events.GameLoop.ReturnedToTitle += (_, _) => this.homeTravelManager.ResetScreen();
            helper.Events.GameLoop.ReturnedToTitle += (_, _) => this.enchantedGroveRugManager.ResetScreen();
            helper.Events.GameLoop.ReturnedToTitle += (_, _) => this.homesteadManager.ResetScreen();
            helper.Events.GameLoop.UpdateTicked += (_, _) => this.homeTravelManager.UpdateLocalPortalTouchAction();
            helper.Events.GameLoop.UpdateTicked += this.enchantedGroveRugManager.OnUpdateTicked;
            // This runs every tick with no argument. OnDayStarted calls the same method with the
            // current day count.
            helper.Events.GameLoop.UpdateTicked += (_, _) =>
                this.homeTravelManager.ReconcileConstructionClock();
            helper.Events.GameLoop.ReturnedToTitle += (_, _) =>
                this.hostSoloMode.Reset();
            helper.Events.GameLoop.ReturnedToTitle += (_, _) =>
                this.repeatingConstructionRecovery.Reset();
            helper.Events.Specialized.LoadStageChanged += this.OnLoadStageChanged;
            helper.Events.GameLoop.DayStarted += this.OnDayStarted;
            helper.Events.GameLoop.DayStarted += this.enchantedGroveRugManager.OnDayStarted;
            helper.Events.GameLoop.DayStarted += this.pairedStableManager.OnDayStarted;
            helper.Events.GameLoop.DayStarted += this.luckProgression.OnDayStarted;
            helper.Events.GameLoop.DayStarted += (_, _) =>
                this.slimeHutchBreeding.DepositPendingEggs();
            helper.Events.GameLoop.UpdateTicked += (_, _) =>
                this.luckProgression.UpdateDailyReceipts();
            helper.Events.GameLoop.ReturnedToTitle += (_, _) =>
                this.luckProgression.ResetDailyState(false);
            helper.Events.GameLoop.DayEnding += this.luckProgression.OnDayEnding;
            helper.Events.GameLoop.SaveCreated += this.luckProgression.OnSaveCreated;
            helper.Events.GameLoop.SaveLoaded += this.luckProgression.OnSaveLoaded;
            helper.Events.GameLoop.TimeChanged += this.luckProgression.OnTimeChanged;
            helper.Events.Content.AssetRequested += this.OnAssetRequested;
            helper.Events.Content.AssetsInvalidated +=
                this.mainFarmManager.OnAssetsInvalidated;
            helper.Events.Input.ButtonPressed += this.OnButtonPressed;
            helper.Events.World.ObjectListChanged += this.OnObjectListChanged;
            helper.Events.World.FurnitureListChanged += this.homeTravelManager.OnFurnitureListChanged;
            helper.Events.World.FurnitureListChanged += this.enchantedGroveRugManager.OnFurnitureListChanged;
            helper.Events.Player.Warped += this.homeTravelManager.OnWarped;
            helper.Events.Player.Warped += this.enchantedGroveRugManager.OnWarped;
            helper.Events.Player.Warped += this.teleporterManager.OnWarped;
            helper.Events.Player.Warped += this.homesteadManager.OnWarped;
            helper.Events.Player.Warped += this.mainFarmManager.OnWarped;
            helper.Events.Player.Warped += this.pairedStableManager.OnWarped;
            // Only the local player's warps open the register check. Warps of other players seen
            // on this machine are ignored.
            helper.Events.Player.Warped += (_, e) =>
            {
                if (e.IsLocalPlayer)
                {
                    this.animalRelocationManager.EnsureResidentRegister();
                }
            };
            helper.Events.Player.InventoryChanged += this.homeTravelManager.OnInventoryChanged;
            helper.Events.Player.InventoryChanged += this.enchantedGroveRugManager.OnInventoryChanged;
            helper.Events.Player.InventoryChanged += this.adminToolManager.OnInventoryChanged;
            helper.Events.World.ChestInventoryChanged += this.adminToolManager.OnChestInventoryChanged;
            helper.Events.World.DebrisListChanged += this.adminToolManager.OnDebrisListChanged;
            helper.Events.Multiplayer.PeerConnected += this.OnPeerConnected;
            helper.Events.Multiplayer.PeerDisconnected += this.hostSoloMode.OnPeerDisconnected;
            helper.Events.Multiplayer.ModMessageReceived += this.homesteadManager.OnModMessageReceived;
            helper.Events.Multiplayer.ModMessageReceived += this.homeTravelManager.OnModMessageReceived;
            helper.Events.Multiplayer.ModMessageReceived += this.multiplayerOverlay.OnModMessageReceived;
            helper.Events.Multiplayer.ModMessageReceived += (_, e) => this.hostSoloMode.OnModMessageReceived(e);
            helper.Events.Multiplayer.ModMessageReceived += this.pairedStableManager.OnModMessageReceived;
            helper.Events.Multiplayer.ModMessageReceived += this.commandHandler.OnModMessageReceived;
            helper.Events.Multiplayer.ModMessageReceived += this.animalRelocationManager.OnModMessageReceived;
            helper.Events.Display.RenderedWorld += this.multiplayerOverlay.OnRenderedWorld;
            helper.Events.Display.RenderedWorld += this.homeTravelManager.OnRenderedPortalPlacement;
            helper.Events.Display.RenderedWorld += this.enchantedGroveRugManager.OnRenderedWorld;
            helper.Events.GameLoop.UpdateTicked += this.multiplayerOverlay.OnUpdateTicked;
            // IsOneSecond holds only once each second, so this check runs about once a second, not
            // every tick. The IsWorldReady guard keeps it off the title screen and out of loading.
            helper.Events.GameLoop.UpdateTicked += (_, e) =>
            {
                if (e.IsOneSecond && Context.IsWorldReady)
                {
                    this.animalRelocationManager.EnsureResidentRegister();
                }
            };
            helper.Events.GameLoop.UpdateTicked += (_, e) =>
            {
                if (e.IsOneSecond && Context.IsWorldReady)
                {
                    // Uses the local Game1.player, so each machine only reconciles its own player.
                    MainFarmManager.ReconcileClintFurnaceReward(Game1.player);
                }
            };
            // Runs every tick. It passes EnsureLayout as a callback, so the roster reconcile can
            // rebuild the main farm layout when the roster changes.
            helper.Events.GameLoop.UpdateTicked += (_, _) =>
                this.homesteadManager.ReconcilePlayerRoster(
                    this.mainFarmManager.EnsureLayout);
            helper.Events.GameLoop.UpdateTicked += this.mainFarmManager.OnUpdateTicked;
            helper.Events.GameLoop.UpdateTicked += this.pairedStableManager.OnUpdateTicked;

            this.commandHandler.RegisterCommands();
            BuildingPatcher.SetManagers(this.homesteadManager, this.homeTravelManager, this.mainFarmManager, this.adminToolManager, this.pairedStableManager, this.config);
            // Uses the manifest's unique ID as the Harmony ID, so all of this mod's patches share
            // one owner.
            Harmony harmony = new Harmony(this.ModManifest.UniqueID);
            this.multiplayerOverlay.ApplyPatches(harmony);
            this.buildingPatcher.ApplyPatches(harmony);
            this.mainFarmManager.ApplyPatches(harmony);
            OwnedWarpPatcher.ApplyPatches(harmony, this.mainFarmManager, this.homeTravelManager);
            FestivalReturnPatcher.ApplyPatches(harmony, this.mainFarmManager);
            FarmSelectionIconPatcher.ApplyPatches(harmony);
            this.luckProgression.ApplyPatches(harmony);
            HomesteadLightningPatcher.ApplyPatches(harmony, this.homesteadManager, this.hostSoloMode);
            HostSoloProgressionPatcher.ApplyPatches(harmony, this.hostSoloMode);
            OvernightWeedSpawnPatcher.ApplyPatches(harmony);
            CrowProtectionPatcher.ApplyPatches(harmony);
            this.animalRelocationManager.ApplyPatches(harmony);
            // Modules load last, after every manager exists and every patch is on.
            this.moduleHost.LoadAll();
        }

        /// <summary>
        /// SMAPI gives this object to any mod that asks for this mod's API. The setters called in
        /// Entry have already given it the managers it uses.
        /// </summary>
        public override object GetApi()
        {
            return this.temporalReplayApi;
        }

        /// <summary>
        /// These steps wait for GameLaunched, not Entry. This lets the registrations and the menu
        /// lookup find other mods' APIs, which are ready by then.
        /// </summary>
        private void OnGameLaunched(object sender, GameLaunchedEventArgs e)
        {
            this.animalRelocationManager.InitializeIntegrations();
            this.homeTravelManager.RegisterDataActions();
            this.enchantedGroveRugManager.RegisterDataActions();
            this.teleporterManager.LoadAssets();
            this.RegisterConfigMenu();
        }

        private void RegisterConfigMenu()
        {
            // GetApi returns null when no mod with that ID is loaded. The method then returns and
            // this mod runs without a menu.
            IGenericModConfigMenuApi menu = this.Helper.ModRegistry.GetApi<IGenericModConfigMenuApi>("spacechase0.GenericModConfigMenu");
            if (menu is null)
            {
                return;
            }

            // The menu gets the reset and save callbacks. Only the client settings are shown. The
            // shared ModConfig, including the host solo and admin keys, is not on the menu.
            menu.Register(this.ModManifest, this.ResetClientConfig, this.SaveClientConfig);
            menu.AddSectionTitle(this.ModManifest, () => "Client display and controls");
            menu.AddKeybind(
                this.ModManifest,
                () => this.clientConfig.VisitorReturnKey,
                value => this.clientConfig.VisitorReturnKey = value,
                () => "Leave visited homestead",
                () => "Immediately returns you to the main farm from another player's homestead, even if the arrival area is blocked. The default key is F7.");
            menu.AddBoolOption(this.ModManifest, () => this.clientConfig.ShowHouseLabels, value => this.clientConfig.ShowHouseLabels = value, () => "Show house labels");
            menu.AddBoolOption(this.ModManifest, () => this.clientConfig.ShowReadyRoster, value => this.clientConfig.ShowReadyRoster = value, () => "Show ready roster");
        }

        /// <summary>
        /// Copies default values into the existing object instead of replacing it. The overlay got
        /// this same object in its constructor, so a new object would leave the overlay reading old
        /// values.
        /// </summary>
        private void ResetClientConfig()
        {
            QuantumFarmClientConfig defaults = new QuantumFarmClientConfig();
            this.clientConfig.VisitorReturnKey = defaults.VisitorReturnKey;
            this.clientConfig.ShowHouseLabels = defaults.ShowHouseLabels;
            this.clientConfig.ShowReadyRoster = defaults.ShowReadyRoster;
        }

        private void SaveClientConfig()
        {
            PlayerConfigStore.Save(this.Helper, this.Monitor, "QuantumFarm.json", this.clientConfig);
        }

        /// <summary>
        /// For a brand-new save the homesteads are set up and marked as using the current layout,
        /// so no migration step is needed. OnSaveLoaded, by contrast, migrates before it
        /// initializes.
        /// </summary>
        private void OnSaveCreated(object sender, SaveCreatedEventArgs e)
        {
            this.homeTravelManager.ClearRememberedEntrance(Game1.player);
            this.homesteadManager.InitializeHomesteads();
            this.homesteadManager.MarkHomesteadLayoutCurrent();
            this.mainFarmManager.EnsureLayout();
            this.mainFarmManager.ReturnPlayerToMainPlotAfterLoad();
        }

        /// <summary>
        /// The order matters here. Screen state is cleared first. Old homesteads are migrated
        /// before InitializeHomesteads, and player infrastructure is ensured before the layout and
        /// ownership checks. Moving the player back to the main plot comes last, once every
        /// location is in its final state.
        /// </summary>
        private void OnSaveLoaded(object sender, SaveLoadedEventArgs e)
        {
            this.homeTravelManager.ResetScreen();
            this.enchantedGroveRugManager.ResetScreen();
            this.homesteadManager.ResetScreen();
            this.homesteadManager.MigrateHomesteadsToTinyGarden();
            this.homesteadManager.InitializeHomesteads();
            this.homesteadManager.EnsurePlayerInfrastructure();
            this.enchantedGroveRugManager.OnWorldReady();
            this.mainFarmManager.EnsureLayout();
            this.pairedStableManager.ReconcilePairedStableOwnership();
            this.mainFarmManager.ReconcileLoadedGrandpasShedExits();
            this.homeTravelManager.CompleteDueUpgrades();
            this.homeTravelManager.RefreshKitchenDoorways();
            this.teleporterManager.RestoreTeleporters();
            this.homesteadManager.RequestOwnershipSnapshot();
            // Admin tools left in the save are removed on load. They come back only through the
            // admin key, which calls TryGrantAdminTool.
            this.adminToolManager.RemoveAdminToolsOnLoad();
            this.mainFarmManager.ReturnPlayerToMainPlotAfterLoad();
        }

        /// <summary>
        /// Repeating-construction repair runs before the homesteads prepare for saving, so what
        /// gets written is the repaired state.
        /// </summary>
        private void OnSaving(object sender, SavingEventArgs e)
        {
            this.repeatingConstructionRecovery.RepairBeforeSave();
            this.homesteadManager.PrepareForSave();
        }

        /// <summary>
        /// InitializeHomesteads runs at the SaveAddedLocations stage, again in OnSaveLoaded and
        /// again each DayStarted. This means it is called several times in one load.
        /// </summary>
        private void OnLoadStageChanged(object sender, LoadStageChangedEventArgs e)
        {
            if (e.NewStage == LoadStage.SaveAddedLocations)
            {
                this.homesteadManager.InitializeHomesteads();
            }
        }

        private void OnDayStarted(object sender, DayStartedEventArgs e)
        {
            this.homesteadManager.InitializeHomesteads();
            this.mainFarmManager.EnsureLayout();
            this.pairedStableManager.ReconcilePairedStableOwnership();
            this.mainFarmManager.ReconcileLoadedGrandpasShedExits();
            // The day count is read before host solo mode's day-start step runs. The construction
            // clock is then given that value.
            uint currentDay = Game1.stats.DaysPlayed;
            this.hostSoloMode.OnDayStarted();
            this.homeTravelManager.ReconcileConstructionClock(currentDay);
            // Homestead caves advance only for locations that host solo mode's
            // ShouldProgressLocation allows.
            this.homesteadManager.UpdateHomesteadCavesForNewDay(
                this.hostSoloMode.ShouldProgressLocation);
            this.homeTravelManager.CompleteDueUpgrades();
            this.homeTravelManager.RefreshKitchenDoorways();
        }

        private void OnAssetRequested(object sender, AssetRequestedEventArgs e)
        {
            this.homeTravelManager.InjectAssets(e);
            this.enchantedGroveRugManager.InjectAssets(e);
            this.teleporterManager.InjectAssets(e);
            this.adminToolManager.InjectAssets(e);
            this.homesteadManager.InjectMapAssets(e);
            this.mainFarmManager.InjectMapAsset(e);

            // Edits only the schedule asset with this exact name. Late priority applies the edit
            // after edits with earlier priority. The two location lookups run when the edit is
            // applied, and tell the helper which custom locations exist right then.
            if (e.NameWithoutLocale.IsEquivalentTo("Characters/schedules/Victor"))
            {
                e.Edit(asset =>
                {
                    int repairs = SveScheduleCompatibility.ReplaceUnavailableOliviaCellar(
                        asset.AsDictionary<string, string>().Data,
                        Game1.getLocationFromName("Custom_OliviaCellar") is not null,
                        Game1.getLocationFromName("Custom_JenkinsHouse") is not null);
                    // Logs only when at least one schedule was changed. A return of zero means
                    // nothing was logged.
                    if (repairs > 0)
                    {
                        this.Monitor.Log($"Applied the save-load fallback to {repairs} Victor schedule(s) while Olivia's cellar was unavailable.");
                    }
                }, AssetEditPriority.Late);
            }
        }

        /// <summary>
        /// Each check that handles a press stops the rest. Host solo mode sees every press first,
        /// and its own key goes no further. Next come portal placement, then the visitor return
        /// key, which works even while the player can't move. After the CanPlayerMove guard come
        /// the admin key, the resident register, teleporter use, and finally the visitor limits.
        /// </summary>
        private void OnButtonPressed(object sender, ButtonPressedEventArgs e)
        {
            if (!Context.IsWorldReady)
            {
                return;
            }

            this.hostSoloMode.OnButtonPressed(e);

            if (e.Button == this.config.HostSoloModeKey)
            {
                return;
            }

            if (this.homeTravelManager.TryHandlePortalPlacementInput(e))
            {
                return;
            }

            // An unbound key is SButton.None and never fires. The key works only while the player
            // is on another player's homestead.
            if (this.clientConfig.VisitorReturnKey != SButton.None
                && e.Button == this.clientConfig.VisitorReturnKey
                && this.teleporterManager.IsVisitingAnotherHomestead(Game1.player))
            {
                this.Helper.Input.Suppress(e.Button);
                this.teleporterManager.WarpToMainFarm();
                return;
            }

            if (!Context.CanPlayerMove)
            {
                return;
            }

            if (this.config.AdminToolKey != SButton.None
                && e.Button == this.config.AdminToolKey)
            {
                this.Helper.Input.Suppress(e.Button);
                this.adminToolManager.TryGrantAdminTool(true);
                return;
            }

            Vector2 tile = e.Cursor.GrabTile;
            // On an action press, the resident register is tried before the teleporter. A tile
            // that has both opens the register.
            if (e.Button.IsActionButton()
                && this.animalRelocationManager.TryOpenResidentRegister(
                    Game1.currentLocation, tile, Game1.player))
            {
                this.Helper.Input.Suppress(e.Button);
                return;
            }

            if (e.Button.IsActionButton()
                && this.teleporterManager.CheckTeleporterActivation(Game1.currentLocation, tile))
            {
                this.Helper.Input.Suppress(e.Button);
                return;
            }

            // Limits apply only while visiting a homestead the player can't change. The host
            // holding an admin tool is exempt. A farmhand holding an admin tool is still limited,
            // because the exemption needs Context.IsMainPlayer.
            if (this.teleporterManager.IsVisitingAnotherHomestead(Game1.player)
                && !this.homesteadManager.CanModify(Game1.currentLocation, Game1.player)
                && (!Context.IsMainPlayer || !this.adminToolManager.IsAdminTool(Game1.player.CurrentTool)))
            {
                bool escapeItem = this.teleporterManager.IsVisitorEscapeItem(Game1.player.CurrentItem);
                bool traversalAction = this.teleporterManager.IsVisitorTraversalAction(Game1.currentLocation, tile);
                // Tool use is blocked unless the held item is an escape item. Action presses are
                // blocked unless the item is an escape item or the tile has a traversal action.
                // For example, a visitor swinging a hoe is blocked, but pressing action on a tile
                // with a traversal action goes through.
                if ((e.Button.IsUseToolButton() && !escapeItem)
                    || (e.Button.IsActionButton() && !escapeItem && !traversalAction))
                {
                    this.Helper.Input.Suppress(e.Button);
                    Game1.addHUDMessage(new HUDMessage("Visitors may explore and enter buildings, but can't change this homestead.", HUDMessage.error_type));
                }
            }
        }

        /// <summary>
        /// Only the added objects are checked for teleporter placement. Removed objects are not
        /// passed on.
        /// </summary>
        private void OnObjectListChanged(object sender, ObjectListChangedEventArgs e)
        {
            this.teleporterManager.ValidateTeleporterPlacement(e.Location, e.Added);
        }

        /// <summary>
        /// Player assignments are ensured before infrastructure and layout. The ownership snapshot
        /// is then sent only to the connecting peer. Host solo mode hears about the peer last.
        /// </summary>
        private void OnPeerConnected(object sender, PeerConnectedEventArgs e)
        {
            this.homesteadManager.EnsurePlayerAssignments();
            this.homesteadManager.EnsurePlayerInfrastructure();
            this.mainFarmManager.EnsureLayout();
            this.homesteadManager.SendOwnershipSnapshot(e.Peer.PlayerID);
            this.hostSoloMode.OnPeerConnected(e);
        }

        /// <summary>
        /// Before Entry sets the monitor, the null-conditional call makes Log do nothing, so early
        /// calls are dropped instead of throwing.
        /// </summary>
        public static void Log(string message, LogLevel level = LogLevel.Debug)
        {
            ModEntry.modMonitor?.Log(message, level);
        }
    }
}
