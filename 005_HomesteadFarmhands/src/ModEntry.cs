/*
 * Wires the mod together at startup: it reads and normalizes the config, builds the managers,
 * applies the Harmony patches and registers console commands and SMAPI event handlers. Save load
 * and day start share one StartDay sequence, each update tick runs the managers in a fixed order
 * that ends with the test scenario, and returning to title resets per-session state. The
 * validation API exposes the test scenario to other mods.
 */
using HarmonyLib;
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewValley;

namespace HomesteadFarmhands;

/// <summary>The mod entry point: creates the managers and joins them to the game's events.</summary>
public sealed class ModEntry : Mod
{
    /// <summary>
    /// Created in Entry and returned by GetApi; it stays null until Entry runs.
    /// </summary>
    private FarmhandsValidationApi? validationApi;

    public override void Entry(IModHelper helper)
    {
        ModConfig config = helper.ReadConfig<ModConfig>();
        // Normalize runs before any manager is built, so each one receives the adjusted config.
        config.Normalize();

        // Each manager is built after the objects passed into it; runtime, workforce, workQueue
        // and diagnostics are shared by several of them.
        var runtime = new WorkerRuntimeSettings();
        var aquariums = new AquariumManager(helper.ModRegistry, this.Monitor);
        var buildings = new BuildingManager(this.Monitor, config, helper.ModContent, aquariums);
        var workforce = new WorkforceCoordinator(config);
        var workload = new DailyWorkloadTracker(buildings, workforce, aquariums);
        var workQueue = new FarmhandWorkQueue(workload, workforce);
        var diagnostics = new FarmhandDiagnostics(helper, this.Monitor, workQueue, runtime);
        var roster = new FarmhandRoster(config, buildings, this.Monitor);
        var work = new CropWorkEngine(this.Monitor, config, buildings, runtime, workforce, workQueue, diagnostics);
        var supportWork = new SupportWorkEngine(this.Monitor, config, buildings, aquariums, workforce, workQueue, diagnostics, runtime);
        var renderer = new WorkerRenderer(helper, this.Monitor, config, buildings, runtime);
        var contracts = new ContractManager(helper, this.Monitor, this.ModManifest, config, buildings, work, roster);
        var scenario = new FarmhandsTestScenario(helper, this.Monitor, config, buildings, roster, work, supportWork, aquariums, runtime);
        this.validationApi = new FarmhandsValidationApi(scenario);
        // Diagnostics records every assignment change that the workforce raises.
        workforce.AssignmentChanged += diagnostics.RecordAssignment;

        // The Harmony instance is keyed by the mod's unique ID, so its patches are grouped under
        // this mod.
        var harmony = new Harmony(this.ModManifest.UniqueID);
        BuildingPatches.Apply(harmony, renderer, buildings);
        CrabPotBaitPatches.Apply(harmony);

        helper.ConsoleCommands.Add("farmhands_test", "Sets up, restocks, verifies or reports the Farmhands test fixture.\nUsage: farmhands_test setup confirm | restock | verify | status | aquarium", scenario.OnCommand);
        helper.ConsoleCommands.Add("farmhands_trace", "Records farmhand movement.\nUsage: farmhands_trace [start|stop|status|export|clear]", diagnostics.OnTraceCommand);
        helper.ConsoleCommands.Add("farmhands_work", "Lists every actionable farmhand task in queue order.", diagnostics.OnWorkCommand);
        helper.ConsoleCommands.Add("farmhands_status", "Shows the active farmhand jobs and drawn workers.", (_, _) =>
        {
            work.LogAllStatuses();
            supportWork.LogAllStatuses();
            renderer.LogAllStatuses();
        });

        // Stations and aquarium interiors are ensured before the roster and the per-lodge
        // workforce start, and the workload, queue and engines reset afterwards; the workforce day
        // start runs only on the host.
        void StartDay()
        {
            buildings.EnsureAllStations();
            aquariums.EnsureAllInteriors();
            roster.StartDay();
            if (Context.IsMainPlayer)
            {
                foreach ((Farm _, StardewValley.Buildings.Building lodge) in buildings.GetWorkerHouses())
                    workforce.StartDay(lodge);
            }
            workload.StartDay();
            workQueue.Reset();
            work.StartDay();
            supportWork.StartDay();
        }

        helper.Events.Content.AssetRequested += (_, e) => buildings.OnAssetRequested(e);
        // The legacy fixture repair runs before StartDay, so the day begins from the repaired
        // farm, and visuals refresh last.
        helper.Events.GameLoop.SaveLoaded += (_, _) =>
        {
            roster.InitializeSave();
            scenario.RepairLegacyCaveFixture();
            StartDay();
            buildings.RefreshAllVisuals();
        };
        helper.Events.GameLoop.DayStarted += (_, _) => StartDay();
        // Per-tick order: the workload and engines update, the host's workforce ticks at the
        // runtime speed, the renderer updates, diagnostics records its movement snapshots, and the
        // scenario checks the results last.
        helper.Events.GameLoop.UpdateTicked += (_, _) =>
        {
            buildings.UpdateChestMenuLocks();
            roster.ReconcileCurrentDayPayroll();
            workload.Update();
            work.Update();
            supportWork.Update();
            if (Context.IsWorldReady && Context.IsMainPlayer)
                workforce.TickActive(buildings.GetWorkerHouses(), runtime.SpeedMultiplier);
            renderer.Update();
            diagnostics.Update(renderer.GetMovementSnapshots());
            scenario.Update();
        };
        helper.Events.Display.RenderedWorld += (_, e) =>
        {
            renderer.DrawTravelingCrabbers(e.SpriteBatch);
            renderer.DrawExteriorLabels(e.SpriteBatch);
            contracts.DrawAreaSelection(e.SpriteBatch);
        };
        helper.Events.Input.ButtonPressed += (_, e) =>
        {
            // Area selection gets first claim on any button. Otherwise only action buttons on a
            // Farm in a loaded world are handled, and an opened exterior chest or ledger
            // suppresses the button so the game does not also act on it.
            if (contracts.TryHandleAreaSelection(e) || !Context.IsWorldReady || !e.Button.IsActionButton()
                || Game1.currentLocation is not Farm farm)
                return;
            var tile = new Point((int)e.Cursor.GrabTile.X, (int)e.Cursor.GrabTile.Y);
            if (buildings.TryOpenExteriorChest(farm, tile) || contracts.TryOpenExteriorLedger(farm, tile))
                helper.Input.Suppress(e.Button);
        };
        helper.Events.Multiplayer.ModMessageReceived += contracts.OnModMessageReceived;
        // Any building change drops the cached world index, and newly added worker houses get
        // their stations at once.
        helper.Events.World.BuildingListChanged += (_, e) =>
        {
            buildings.InvalidateWorldIndex();
            foreach (StardewValley.Buildings.Building building in e.Added.Where(FarmhandData.IsWorkerHouse))
                buildings.EnsureStations(building);
        };
        helper.Events.World.ObjectListChanged += (_, _) => buildings.InvalidateWorldIndex();
        // Returning to title clears the per-screen and runtime state of the listed managers before
        // another save loads.
        helper.Events.GameLoop.ReturnedToTitle += (_, _) =>
        {
            buildings.ResetScreen();
            runtime.Reset();
            workQueue.Reset();
            diagnostics.Reset();
            work.Reset();
            supportWork.Reset();
            renderer.Reset();
            contracts.Reset();
        };
    }

    public override object? GetApi() => this.validationApi;
}
