/*
 * Turns SMAPI console commands into host recovery, maintenance and diagnostic actions for the
 * homestead farm, and runs a two-step multiplayer protocol for host-issued warps. Each handler
 * checks the world state and its arguments, then hands the real work to the shared managers
 * supplied at construction. A ts_warp request is built on the host and then either run at once,
 * when the host is the target, or sent to the target player's machine. That machine checks and
 * runs it in OnModMessageReceived and sends back a result. The host matches that result to its
 * pending table before logging it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.TerrainFeatures;
using SObject = StardewValley.Object;

namespace QuantumFarm
{
    /// <summary>
    /// Holds no game state of its own apart from the bounded records used to dedupe incoming warp
    /// requests and to match replies, so every command reads live data from the managers and Game1
    /// at the moment it runs.
    /// </summary>
    internal sealed class CommandHandler
    {
        /// <summary>
        /// Message type tags for the warp protocol; the sender and the receiver compare against
        /// these same strings, so changing one breaks the round trip.
        /// </summary>
        private const string AdminWarpRequestType = "AdminWarpRequest";
        private const string AdminWarpResultType = "AdminWarpResult";

        private readonly IModHelper helper;
        private readonly IMonitor monitor;
        private readonly HomesteadManager homesteadManager;
        private readonly TeleporterManager teleporterManager;
        private readonly HomeTravelManager homeTravelManager;
        private readonly MultiplayerOverlay multiplayerOverlay;
        private readonly MainFarmManager mainFarmManager;
        private readonly QuantumFarmTestScenario testScenario;
        /// <summary>
        /// Request ids this client has already accepted, used as the duplicate flag passed to the
        /// authority check. Kept in step with the queue below so the set never grows past 128
        /// entries.
        /// </summary>
        private readonly HashSet<Guid> receivedAdminWarpIds = new();
        /// <summary>
        /// Insertion order of the accepted ids, so RememberAdminWarp can drop the oldest id from
        /// the set once the limit is passed.
        /// </summary>
        private readonly Queue<Guid> receivedAdminWarpOrder = new();
        /// <summary>
        /// Host-side map from an outstanding request id to the player id that must answer it; a
        /// reply only counts when both the id and the sender match an entry here.
        /// </summary>
        private readonly Dictionary<Guid, long> pendingAdminWarpResults = new();

        /// <summary>
        /// Exposes the harness built in the constructor so other code can reach the same instance
        /// that backs the qf_test command.
        /// </summary>
        internal QuantumFarmTestScenario TestScenario => this.testScenario;

        public CommandHandler(
            IModHelper helper,
            IMonitor monitor,
            HomesteadManager homesteadManager,
            TeleporterManager teleporterManager,
            HomeTravelManager homeTravelManager,
            MultiplayerOverlay multiplayerOverlay,
            MainFarmManager mainFarmManager)
        {
            this.helper = helper;
            this.monitor = monitor;
            this.homesteadManager = homesteadManager;
            this.teleporterManager = teleporterManager;
            this.homeTravelManager = homeTravelManager;
            this.multiplayerOverlay = multiplayerOverlay;
            this.mainFarmManager = mainFarmManager;
            // The test harness is given the same manager instances, so its setup and cleanup act
            // on the live state the other commands use.
            this.testScenario = new QuantumFarmTestScenario(monitor, homesteadManager, mainFarmManager, homeTravelManager);
        }

        /// <summary>
        /// Binds each console command name to its handler; qf_test is routed straight to the
        /// harness rather than through a method of this class.
        /// </summary>
        public void RegisterCommands()
        {
            this.helper.ConsoleCommands.Add("hs_warp", "Recovery: warp to a homestead. Usage: hs_warp <number>", this.HandleWarpCommand);
            this.helper.ConsoleCommands.Add("hs_home", "Recovery: return to the main farm.", this.HandleHomeCommand);
            this.helper.ConsoleCommands.Add(
                "ts_warp",
                "Host-only recovery: warp an online player. Player names support tab completion.\n"
                    + "Usage: ts_warp <player> farm\n"
                    + "Usage: ts_warp <player> homestead\n"
                    + "Usage: ts_warp <player> tome\n"
                    + "Usage: ts_warp <player> toplayer <player>",
                this.HandleAdminWarpCommand);
            this.helper.ConsoleCommands.Add(
                "hs_doorway_install",
                "Host-only test: immediately install the paired Main Farm and Homestead entrances for an assigned plot. Usage: hs_doorway_install <1-12>",
                this.HandleDoorwayInstallCommand);
            this.helper.ConsoleCommands.Add(
                "hs_doorway_reset",
                "Recovery: remove the current player's outdoor Homestead entrance so it can be purchased again.",
                this.HandleDoorwayResetCommand);
            this.helper.ConsoleCommands.Add("hs_audit", "Validate homestead ownership, doorways, greenhouses, shops, and ready-check integration.", this.HandleAuditCommand);
            this.helper.ConsoleCommands.Add("qf_test", "Disposable multiplayer integration harness. Usage: qf_test <setup confirm|add_players confirm|assign|players|verify|cleanup confirm>", this.testScenario.OnCommand);
            this.helper.ConsoleCommands.Add("qf_clearplot", "Host-only: clear natural growth from one main-farm area. Usage: qf_clearplot [current|1-12] confirm", this.HandleClearPlotCommand);
            this.helper.ConsoleCommands.Add("qf_moveplot", "Host-only: queue owned Main Farm plot-area moves for the next overnight transition; the shared west corridor stays fixed. Usage: qf_moveplot <player> <2-12> confirm | qf_moveplot <status|cancel>", this.HandleMovePlotCommand);
        }

        /// <summary>
        /// Queues a plot-area exchange that MainFarmManager performs overnight, after the status
        /// and cancel subcommands are handled. Run without "confirm", it stops after the precheck
        /// and a preview, so nothing is queued by a first, unconfirmed call.
        /// </summary>
        private void HandleMovePlotCommand(string command, string[] args)
        {
            if (!Context.IsWorldReady || !Context.IsMainPlayer)
            {
                this.monitor.Log("qf_moveplot requires the host to load a save.", LogLevel.Error);
                return;
            }

            // A lone "status" or "cancel" is handled before the confirm parsing, so these
            // subcommands never need a confirm token.
            if (args.Length == 1 && args[0].Equals("status", StringComparison.OrdinalIgnoreCase))
            {
                this.monitor.Log(this.mainFarmManager.GetPendingPlotMoveStatus(), LogLevel.Info);
                return;
            }

            if (args.Length == 1 && args[0].Equals("cancel", StringComparison.OrdinalIgnoreCase))
            {
                this.mainFarmManager.TryCancelPendingPlotMove(out string cancelMessage);
                this.monitor.Log(cancelMessage, LogLevel.Info);
                return;
            }

            // The confirm token may appear anywhere in the arguments and is removed before
            // parsing. For "qf_moveplot Jane Doe 5 confirm", plotArgs becomes [Jane, Doe, 5], the
            // target is 5 and the name is "Jane Doe".
            bool confirmed = args.Any(value => value.Equals("confirm", StringComparison.OrdinalIgnoreCase));
            string[] plotArgs = args.Where(value => !value.Equals("confirm", StringComparison.OrdinalIgnoreCase)).ToArray();
            // The last remaining argument has to be the plot number, and plot 1 is rejected as a
            // target. At least one more token is required for the player name.
            if (plotArgs.Length < 2 || !int.TryParse(plotArgs[^1], out int targetPlot) || targetPlot < 2 || targetPlot > MainFarmManager.PlotCount)
            {
                this.monitor.Log("Usage: qf_moveplot <player> <2-12> confirm | qf_moveplot <status|cancel>", LogLevel.Error);
                return;
            }

            // Joins every token before the plot number, which lets player names that contain
            // spaces work without quoting.
            string playerName = string.Join(' ', plotArgs[..^1]);
            // Searches saved players, online or not, and skips unclaimed farmhand slots. Grouping
            // by UniqueMultiplayerID collapses repeated entries for one farmer, so only distinct
            // players are counted as matches.
            var matches = Game1.getAllFarmers()
                .Where(player => player is not null && !player.isUnclaimedFarmhand && player.Name.Equals(playerName, StringComparison.OrdinalIgnoreCase))
                .GroupBy(player => player.UniqueMultiplayerID)
                .Select(group => group.First())
                .ToList();
            // Zero matches and several matches are both refused, which keeps a case-insensitive
            // name collision from moving the wrong player's plot.
            if (matches.Count != 1)
            {
                this.monitor.Log(matches.Count == 0 ? $"No saved player is named '{playerName}'." : $"More than one saved player is named '{playerName}'; the move is ambiguous.", LogLevel.Error);
                return;
            }

            var player = matches[0];
            // The precheck works out the player's projected source plot, taking earlier queued
            // moves into account, along with whoever occupies the target plot. Both values feed
            // the preview text.
            if (!this.mainFarmManager.TryDescribeProjectedPlotMove(player, targetPlot, out int sourcePlot, out Farmer occupant, out string precheckMessage))
            {
                this.monitor.Log(precheckMessage, LogLevel.Error);
                return;
            }
            string destinationDescription = occupant is null ? $"empty plot {targetPlot}" : $"{occupant.Name}'s plot {targetPlot}";
            if (!confirmed)
            {
                this.monitor.Log($"This will append a move that exchanges all supported surface state between {player.Name}'s projected plot {sourcePlot} and {destinationDescription} during the next overnight transition. Earlier queued moves run first; Homesteads and cabin interiors stay with their players. Run: qf_moveplot \"{player.Name}\" {targetPlot} confirm", LogLevel.Warn);
                return;
            }

            // Queuing can still fail after the precheck passed; the manager's message is logged
            // either way, at a level that matches the outcome.
            bool ok = this.mainFarmManager.TryQueuePlotMove(player, targetPlot, out string message);
            this.monitor.Log(message, ok ? LogLevel.Info : LogLevel.Error);
        }

        /// <summary>
        /// Removes natural growth from one horizontal band of the main farm. It needs the host, the
        /// custom farm map and a confirm token; without confirm it only logs a warning that names
        /// the plot it resolved.
        /// </summary>
        private void HandleClearPlotCommand(string command, string[] args)
        {
            if (!Context.IsWorldReady || !Context.IsMainPlayer)
            {
                this.monitor.Log("qf_clearplot requires the host to load a save.", LogLevel.Error);
                return;
            }

            var farm = Game1.getFarm();
            if (farm is null || !this.mainFarmManager.IsActive(farm))
            {
                this.monitor.Log("qf_clearplot requires the Quantum Homestead Farm map.", LogLevel.Error);
                return;
            }

            // Leaves at most one non-confirm token. It can be empty, "current" or a plot number.
            string[] plotArgs = args.Where(value => !value.Equals("confirm", StringComparison.OrdinalIgnoreCase)).ToArray();
            if (plotArgs.Length > 1)
            {
                this.monitor.Log("Usage: qf_clearplot [current|1-12] confirm", LogLevel.Error);
                return;
            }
            int plot;
            if (plotArgs.Length == 0 || plotArgs[0].Equals("current", StringComparison.OrdinalIgnoreCase))
            {
                // With no argument or "current", the band is the one the host player is assigned
                // to according to MainFarmManager; this result is not range-checked against
                // PlotCount here.
                plot = this.mainFarmManager.GetPlotIndex(Game1.player);
            }
            else if (!int.TryParse(plotArgs[0], out plot) || plot < 1 || plot > MainFarmManager.PlotCount)
            {
                this.monitor.Log("Usage: qf_clearplot [current|1-12] confirm", LogLevel.Error);
                return;
            }
            if (!args.Any(value => value.Equals("confirm", StringComparison.OrdinalIgnoreCase)))
            {
                this.monitor.Log($"This permanently removes natural debris, trees, fruit trees, stumps, logs, and rocks from main-farm area {plot}. Run: qf_clearplot {plot} confirm", LogLevel.Warn);
                return;
            }

            // Each plot is a full-width band of PlotHeight rows, spanning [top, bottom). For plot
            // 3 that is rows 2×PlotHeight through 3×PlotHeight−1; only the Y coordinate is tested.
            int top = (plot - 1) * MainFarmManager.PlotHeight, bottom = top + MainFarmManager.PlotHeight;
            bool InArea(Vector2 tile) => tile.Y >= top && tile.Y < bottom;

            // Keys are copied to a list before any removal, so the terrain feature collection is
            // not changed while it is being enumerated. Only Tree and FruitTree features are
            // matched, which leaves crops, flooring and hoe dirt in place.
            var treeTiles = farm.terrainFeatures.Pairs
                .Where(pair => InArea(pair.Key) && pair.Value is Tree or FruitTree)
                .Select(pair => pair.Key)
                .ToList();
            foreach (var tile in treeTiles)
                farm.terrainFeatures.Remove(tile);

            // Only weeds, twigs and breakable stones are picked from the objects layer, so
            // machines, chests and other placed objects stay where they are.
            var debrisTiles = farm.objects.Pairs
                .Where(pair => InArea(pair.Key) && IsNaturalDebris(pair.Value))
                .Select(pair => pair.Key)
                .ToList();
            foreach (var tile in debrisTiles)
                farm.objects.Remove(tile);

            // Resource clumps cover several rows, so any clump that overlaps the band is removed,
            // not only those whose origin tile lies inside it. A 2-tall clump whose top row is
            // top−1 also covers row top and is removed.
            var clumps = farm.resourceClumps
                .Where(clump => clump.Tile.Y < bottom && clump.Tile.Y + clump.height.Value > top)
                .ToList();
            foreach (var clump in clumps)
                farm.resourceClumps.Remove(clump);

            this.monitor.Log(
                $"Cleared main-farm area {plot}: {treeTiles.Count} tree(s), {debrisTiles.Count} debris object(s), and {clumps.Count} stump/log/rock clump(s) removed. Buildings, crops, tilled soil, machines, and chests were preserved.",
                LogLevel.Info);
        }

        /// <summary>
        /// A null object counts as not debris, because each null-conditional call gives null and
        /// null never equals true.
        /// </summary>
        private static bool IsNaturalDebris(SObject obj)
        {
            return obj?.IsWeeds() == true || obj?.IsTwig() == true || obj?.IsBreakableStone() == true;
        }

        /// <summary>
        /// Host-only shortcut that gives the player assigned to a plot the Homestead entrance
        /// upgrade at once, without waiting on the carpenter, and then rebuilds the paired
        /// doorways.
        /// </summary>
        private void HandleDoorwayInstallCommand(string command, string[] args)
        {
            if (!Context.IsWorldReady || !Context.IsMainPlayer)
            {
                this.monitor.Log("hs_doorway_install requires the host to load a save.", LogLevel.Error);
                return;
            }

            var farm = Game1.getFarm();
            if (farm is null || !this.mainFarmManager.IsActive(farm))
            {
                this.monitor.Log("hs_doorway_install requires the Quantum Homestead Farm map.", LogLevel.Error);
                return;
            }

            if (args.Length != 1 || !int.TryParse(args[0], out int plot) || plot < 1 || plot > MainFarmManager.PlotCount)
            {
                this.monitor.Log("Usage: hs_doorway_install <1-12>", LogLevel.Error);
                return;
            }

            // Finds the first distinct, claimed player whose assigned plot is the requested one.
            // An unassigned plot ends the command with an error.
            var player = Game1.getAllFarmers()
                .Where(player => player is not null && !player.isUnclaimedFarmhand)
                .GroupBy(player => player.UniqueMultiplayerID)
                .Select(group => group.First())
                .FirstOrDefault(player => this.mainFarmManager.GetPlotIndex(player) == plot);
            if (player is null)
            {
                this.monitor.Log($"Main-farm plot {plot} has no assigned player, so it has no saved Homestead entrance to install.", LogLevel.Error);
                return;
            }

            // InstallUpgrade is called only for a player who lacks the upgrade; the existing flag
            // also picks the wording of the log line.
            bool existing = this.homeTravelManager.HasUpgrade(player);
            if (!existing)
            {
                this.homeTravelManager.InstallUpgrade(player);
            }

            // Reassert the paired entrances even if an already-upgraded player
            // has an outdated pair.
            this.homeTravelManager.RefreshExteriorDoorways();
            this.monitor.Log(
                existing
                    ? $"Refreshed {player.Name}'s paired Main Farm and Homestead entrances for plot {plot}."
                    : $"Immediately installed {player.Name}'s paired Main Farm and Homestead entrances for plot {plot}; Robin's wait was skipped.",
                LogLevel.Info);
        }

        /// <summary>
        /// Unlike most of the maintenance commands this one isn't host-only; it always clears the
        /// upgrade of the local player who typed it, and warns when there was nothing to clear.
        /// </summary>
        private void HandleDoorwayResetCommand(string command, string[] args)
        {
            if (!Context.IsWorldReady)
            {
                this.monitor.Log("Load a save before running hs_doorway_reset.", LogLevel.Error);
                return;
            }

            if (args.Length != 0)
            {
                this.monitor.Log("Usage: hs_doorway_reset", LogLevel.Error);
                return;
            }

            var player = Game1.player;
            bool hadUpgrade = this.homeTravelManager.ResetUpgrade(player);
            this.monitor.Log(
                hadUpgrade
                    ? "Removed your outdoor Homestead entrance. Close and reopen Robin's carpenter menu to purchase it again."
                    : "Your player didn't have the Homestead entrance upgrade flag.",
                hadUpgrade ? LogLevel.Info : LogLevel.Warn);
        }

        /// <summary>
        /// Read-only consistency report. Each failed check adds to the error count and is logged as
        /// PASS, FAIL or WARN. The final summary is logged as an error when any error was counted.
        /// </summary>
        private void HandleAuditCommand(string command, string[] args)
        {
            if (!Context.IsWorldReady)
            {
                this.monitor.Log("Load a save before running hs_audit.", LogLevel.Error);
                return;
            }

            int errors = 0;
            int warnings = 0;

            var homesteads = this.homesteadManager.GetAllHomesteads();
            if (homesteads.Count == 0)
            {
                this.monitor.Log("[FAIL] No homesteads were loaded.", LogLevel.Error);
                errors++;
            }

            // Tracks the owner ids already seen so that two homesteads with the same owner are
            // reported. Blank owner ids are skipped, so any number of unowned homesteads pass this
            // check.
            var seenOwners = new HashSet<string>();
            // Homesteads are audited in index order so the report reads in a stable sequence. A
            // location that isn't a Farm is counted as one error, and its remaining checks are
            // skipped.
            foreach (var location in homesteads.OrderBy(this.homesteadManager.GetHomesteadIndex))
            {
                if (location is not Farm farm)
                {
                    this.monitor.Log($"[FAIL] {location.Name} isn't an exact Farm location.", LogLevel.Error);
                    errors++;
                    continue;
                }

                var issues = new List<string>();
                if (!farm.IsFarm)
                {
                    issues.Add("IsFarm=false");
                }

                if (!farm.isAlwaysActive.Value)
                {
                    issues.Add("AlwaysActive=false");
                }

                if (!farm.IsBuildableLocation())
                {
                    issues.Add("Robin buildability=false");
                }

                if (!farm.CanBeRemotedlyViewed())
                {
                    issues.Add("remote viewing=false");
                }

                if (!farm.buildings.Any(building => string.Equals(building.buildingType.Value, "Farmhouse", StringComparison.OrdinalIgnoreCase)))
                {
                    issues.Add("farmhouse doorway missing");
                }

                if (!farm.buildings.Any(building => building is GreenhouseBuilding || string.Equals(building.buildingType.Value, "Greenhouse", StringComparison.OrdinalIgnoreCase)))
                {
                    issues.Add("greenhouse missing");
                }

                string ownerId = this.homesteadManager.GetOwnerId(farm);
                if (!string.IsNullOrWhiteSpace(ownerId) && !seenOwners.Add(ownerId))
                {
                    issues.Add("duplicate owner " + ownerId);
                }

                // The planting probe uses a fixed seed id and a fixed tile. It runs only on
                // homesteads the local player is allowed to modify, so one audit run tests a
                // different set of homesteads for each player who runs it.
                if (this.homesteadManager.CanModify(farm, Game1.player) && !farm.CanPlantSeedsHere("745", 64, 16, false, out string plantError))
                {
                    issues.Add("owner/communal planting denied" + (string.IsNullOrWhiteSpace(plantError) ? "" : ": " + plantError));
                }

                if (issues.Count > 0)
                {
                    this.monitor.Log($"[FAIL] {farm.Name}: {string.Join(", ", issues)}.", LogLevel.Error);
                    // Every listed issue adds to the error total, so a homestead with three
                    // problems counts as three errors.
                    errors += issues.Count;
                }
                else
                {
                    this.monitor.Log($"[PASS] {farm.Name}: owner={this.homesteadManager.GetOwnerName(farm)}, access={this.homesteadManager.GetAccessLevel(farm)}, buildings={farm.buildings.Count}.", LogLevel.Info);
                }
            }

            // The item and shop checks share one try block. An exception from creating the item or
            // loading Data/Shops is logged and counted as a single error, and the audit goes on.
            try
            {
                // The item built here must be a big craftable whose qualified id equals the
                // manager's portal id. Otherwise saves that already hold the portal item would
                // fail to resolve it.
                var creationItem = this.teleporterManager.CreateTeleporterItem(-1);
                if (!creationItem.bigCraftable.Value || creationItem.QualifiedItemId != this.teleporterManager.PortalQualifiedItemId)
                {
                    this.monitor.Log("[FAIL] The legacy portal item isn't readable for existing saves.", LogLevel.Error);
                    errors++;
                }

                var shops = Game1.content.Load<Dictionary<string, StardewValley.GameData.Shops.ShopData>>("Data/Shops");
                // The audit fails if the Carpenter shop data still lists the doorway upgrade as an
                // item, with the mod id and suffix added after the big-craftable prefix.
                if (shops.TryGetValue("Carpenter", out var carpenter)
                    && carpenter.Items.Any(item => item.ItemId == "(BC)" + this.helper.ModRegistry.ModID + "_DoorwayUpgrade"))
                {
                    this.monitor.Log("[FAIL] Robin still stocks the Homestead entrance as a shop item instead of offering it under Upgrade House.", LogLevel.Error);
                    errors++;
                }
            }
            catch (Exception ex)
            {
                this.monitor.Log("[FAIL] Doorway/shop validation threw an error: " + ex, LogLevel.Error);
                errors++;
            }

            if (!this.multiplayerOverlay.ValidateReadyReflection(out string readyMessage))
            {
                this.monitor.Log("[FAIL] " + readyMessage, LogLevel.Error);
                errors++;
            }
            else
            {
                this.monitor.Log("[PASS] " + readyMessage, LogLevel.Info);
            }

            // The warning threshold is capped by the homestead count. With 5 eligible players, 12
            // homesteads and 4 assigned, 4 < 5 warns; with 15 players, 12 homesteads and 12
            // assigned, there is no warning.
            int assigned = homesteads.Count(location => !string.IsNullOrWhiteSpace(this.homesteadManager.GetOwnerId(location)));
            int players = Game1.getAllFarmers().Count(HomesteadManager.IsEligibleHomesteadPlayer);
            if (assigned < Math.Min(players, homesteads.Count))
            {
                this.monitor.Log($"[WARN] Only {assigned} of {players} saved players currently have homesteads.", LogLevel.Warn);
                warnings++;
            }

            this.monitor.Log($"Homestead audit complete: {errors} error(s), {warnings} warning(s), {assigned} assigned player(s).", errors == 0 ? LogLevel.Info : LogLevel.Error);
        }

        /// <summary>
        /// The upper bound 12 is written into this check rather than taken from PlotCount, and the
        /// chosen number goes straight to the teleporter.
        /// </summary>
        private void HandleWarpCommand(string command, string[] args)
        {
            if (args.Length != 1 || !int.TryParse(args[0], out int number) || number < 1 || number > 12)
            {
                this.monitor.Log("Usage: hs_warp <number from 1 to 12>", LogLevel.Error);
                return;
            }

            this.teleporterManager.WarpToHomestead(number);
        }

        /// <summary>
        /// Host-side half of the warp protocol. It resolves the online target and the optional
        /// destination player, packs everything the target's machine needs into a request, then
        /// either runs it at once or sends it and records it as pending.
        /// </summary>
        private void HandleAdminWarpCommand(string command, string[] args)
        {
            if (!Context.IsWorldReady || !Context.IsMainPlayer)
            {
                this.monitor.Log("ts_warp requires the multiplayer host to load a save.", LogLevel.Error);
                return;
            }

            if (!WarpCommandSyntax.TryParse(args, out string playerName, out string destinationKind, out string destinationPlayerName, out string failureMessage))
            {
                this.monitor.Log(failureMessage, LogLevel.Error);
                return;
            }

            var target = this.FindOnlinePlayer(playerName, "target");
            if (target is null)
            {
                return;
            }

            // "tome" aims at the host and "toplayer" at a named player. "farm" and "homestead"
            // leave this null, so their requests carry no location fields.
            Farmer destinationPlayer = null;
            if (destinationKind == "tome")
            {
                destinationPlayer = Game1.player;
            }
            else if (destinationKind == "toplayer")
            {
                destinationPlayer = this.FindOnlinePlayer(destinationPlayerName, "destination");
                if (destinationPlayer is null)
                {
                    return;
                }
            }

            var request = new AdminWarpRequest
            {
                RequestId = Guid.NewGuid(),
                SaveId = Game1.uniqueIDForThisGame,
                Day = Game1.stats.DaysPlayed,
                TargetPlayerId = target.UniqueMultiplayerID,
                Destination = destinationKind
            };

            // The destination player's location is captured now, on the host. Requested Y is one
            // row below them, so a player at (10, 5) gives (10, 6); the receiver then corrects it
            // with FindSafeArrivalTile.
            if (destinationPlayer?.currentLocation is not null)
            {
                request.LocationName = destinationPlayer.currentLocation.NameOrUniqueName;
                request.IsStructure = destinationPlayer.currentLocation.isStructure.Value;
                var tile = destinationPlayer.TilePoint;
                request.X = tile.X;
                request.Y = tile.Y + 1;
                request.DestinationPlayerName = destinationPlayer.Name;
            }

            // When the host targets itself, no message is sent and nothing is made pending; the
            // request runs at once and its result is logged without a name prefix.
            if (target.UniqueMultiplayerID == Game1.player.UniqueMultiplayerID)
            {
                this.LogAdminWarpResult(this.ExecuteAdminWarp(request));
                return;
            }

            // The pending table is held to 128 entries by dropping one key, taken through
            // Keys.First(), before a new request is added.
            if (this.pendingAdminWarpResults.Count >= 128)
            {
                this.pendingAdminWarpResults.Remove(this.pendingAdminWarpResults.Keys.First());
            }
            this.pendingAdminWarpResults[request.RequestId] = target.UniqueMultiplayerID;
            // The message is limited to this mod and to the target's player id, so other players'
            // clients never receive it.
            this.helper.Multiplayer.SendMessage(request, AdminWarpRequestType, new[] { this.helper.ModRegistry.ModID }, new[] { target.UniqueMultiplayerID });
            this.monitor.Log($"Sent {destinationKind} recovery warp {request.RequestId} to {target.Name}.", LogLevel.Info);
        }

        /// <summary>
        /// Looks up online players only and skips dedicated host entries, collapsing repeated
        /// entries for the same farmer. It logs and returns null unless exactly one player has the
        /// name, using the role word to say which argument failed.
        /// </summary>
        private Farmer FindOnlinePlayer(string name, string role)
        {
            var matches = Game1.getOnlineFarmers()
                .Where(player => player is not null && !player.IsDedicatedPlayer
                    && string.Equals(player.Name, name, StringComparison.OrdinalIgnoreCase))
                .GroupBy(player => player.UniqueMultiplayerID)
                .Select(group => group.First())
                .ToArray();
            if (matches.Length == 1)
            {
                return matches[0];
            }
            this.monitor.Log(matches.Length == 0
                ? $"No online {role} player is named '{name}'."
                : $"More than one online player is named '{name}'; the {role} is ambiguous.", LogLevel.Error);
            return null;
        }

        /// <summary>
        /// Handles both directions of the warp protocol, ignoring messages from other mods and any
        /// that arrive before the world is ready. Requests are acted on only by farmhands and only
        /// when the sender is the master player; results are acted on only by the host.
        /// </summary>
        public void OnModMessageReceived(object sender, ModMessageReceivedEventArgs e)
        {
            if (!Context.IsWorldReady || e.FromModID != this.helper.ModRegistry.ModID)
            {
                return;
            }

            if (e.Type == AdminWarpRequestType && !Context.IsMainPlayer && e.FromPlayerID == Game1.MasterPlayer?.UniqueMultiplayerID)
            {
                var request = e.ReadAs<AdminWarpRequest>();
                // The duplicate flag is worked out before the authority check, and the id is
                // recorded only once the request is accepted. A rejected request therefore never
                // marks its id as seen.
                bool duplicate = this.receivedAdminWarpIds.Contains(request.RequestId);
                bool authorized = AdminWarpAuthority.CanAccept(
                    Context.IsWorldReady,
                    Context.IsMainPlayer,
                    e.FromPlayerID,
                    Game1.MasterPlayer?.UniqueMultiplayerID ?? 0,
                    request.SaveId,
                    Game1.uniqueIDForThisGame,
                    request.Day,
                    Game1.stats.DaysPlayed,
                    request.TargetPlayerId,
                    Game1.player?.UniqueMultiplayerID ?? 0,
                    duplicate);
                if (authorized)
                {
                    this.RememberAdminWarp(request.RequestId);
                }
                // A rejected request still gets a reply, so the host logs a failure instead of
                // leaving the request pending.
                var result = authorized
                    ? this.ExecuteAdminWarp(request)
                    : AdminWarpResult.Fail(request.RequestId, "Rejected a stale, duplicate, unauthorized, or misaddressed recovery warp.");
                this.helper.Multiplayer.SendMessage(result, AdminWarpResultType, new[] { this.helper.ModRegistry.ModID }, new[] { e.FromPlayerID });
                return;
            }

            if (e.Type == AdminWarpResultType && Context.IsMainPlayer)
            {
                var result = e.ReadAs<AdminWarpResult>();
                // A result is logged only if the sender is still online and is the same player the
                // request was sent to. Replies that don't match are dropped silently and stay in
                // the table.
                var senderPlayer = Game1.getOnlineFarmers().FirstOrDefault(player => player.UniqueMultiplayerID == e.FromPlayerID);
                if (senderPlayer is not null
                    && this.pendingAdminWarpResults.TryGetValue(result.RequestId, out long targetId)
                    && targetId == e.FromPlayerID)
                {
                    this.pendingAdminWarpResults.Remove(result.RequestId);
                    this.LogAdminWarpResult(result, senderPlayer.Name);
                }
            }
        }

        /// <summary>
        /// Records an accepted id and drops the oldest ones once more than 128 are held. An id
        /// pushed out this way is no longer flagged as a duplicate when it comes in again.
        /// </summary>
        private void RememberAdminWarp(Guid requestId)
        {
            this.receivedAdminWarpIds.Add(requestId);
            this.receivedAdminWarpOrder.Enqueue(requestId);
            while (this.receivedAdminWarpOrder.Count > 128)
            {
                this.receivedAdminWarpIds.Remove(this.receivedAdminWarpOrder.Dequeue());
            }
        }

        /// <summary>
        /// Runs on whichever machine owns the target player and always acts on Game1.player, the
        /// local farmer. Each branch turns its outcome into an Ok or Fail result tagged with the
        /// request id.
        /// </summary>
        private AdminWarpResult ExecuteAdminWarp(AdminWarpRequest request)
        {
            if (request.Destination == "farm")
            {
                this.teleporterManager.WarpToMainFarm();
                return AdminWarpResult.Ok(request.RequestId, "Warped " + Game1.player.Name + " to their Main Farm plot.");
            }

            if (request.Destination == "homestead")
            {
                // Without an assigned homestead there is nowhere to go, so a failure is returned
                // and no warp is started.
                var homestead = this.homesteadManager.GetOwnedHomestead(Game1.player);
                if (homestead is null)
                {
                    return AdminWarpResult.Fail(request.RequestId, Game1.player.Name + " has no assigned Homestead.");
                }

                this.teleporterManager.WarpToOwnedHomestead(Game1.player);
                return AdminWarpResult.Ok(request.RequestId, $"Warped {Game1.player.Name} to {homestead.NameOrUniqueName}.");
            }

            if (request.Destination is "tome" or "toplayer")
            {
                // The saved location name and structure flag are looked up again on this machine.
                // A location that can no longer be found fails the request instead of sending the
                // player somewhere else.
                var location = Game1.getLocationFromNameInLocationsList(request.LocationName, request.IsStructure);
                if (location is null)
                {
                    return AdminWarpResult.Fail(request.RequestId, "The destination near " + request.DestinationPlayerName + " is no longer available.");
                }

                var arrival = TeleporterManager.FindSafeArrivalTile(location, new Point(request.X, request.Y));
                this.teleporterManager.WarpToLocation(location, arrival);
                return AdminWarpResult.Ok(request.RequestId, $"Warped {Game1.player.Name} near {request.DestinationPlayerName} in {location.NameOrUniqueName}.");
            }

            return AdminWarpResult.Fail(request.RequestId, "Rejected an unknown recovery-warp destination.");
        }

        /// <summary>
        /// Results that come back from another player carry that player's name as a prefix. Local
        /// results use none, and failures are logged at error level.
        /// </summary>
        private void LogAdminWarpResult(AdminWarpResult result, string playerName = null)
        {
            string prefix = playerName is null ? "" : playerName + ": ";
            this.monitor.Log(prefix + result.Message, result.Success ? LogLevel.Info : LogLevel.Error);
        }

        private void HandleHomeCommand(string command, string[] args)
        {
            this.teleporterManager.WarpToMainFarm();
        }

        /// <summary>
        /// Wire payload for a warp request, turned into and back from a mod message through the
        /// Multiplayer helper. LocationName, IsStructure, X, Y and DestinationPlayerName are filled
        /// only for "tome" and "toplayer".
        /// </summary>
        private sealed class AdminWarpRequest
        {
            public Guid RequestId { get; set; }
            public ulong SaveId { get; set; }
            public uint Day { get; set; }
            public long TargetPlayerId { get; set; }
            public string Destination { get; set; }
            public string LocationName { get; set; }
            public bool IsStructure { get; set; }
            public int X { get; set; }
            public int Y { get; set; }
            public string DestinationPlayerName { get; set; }
        }

        /// <summary>
        /// Reply payload. RequestId repeats the request's id so the host can find its pending
        /// entry; Ok and Fail only set Success alongside the message.
        /// </summary>
        private sealed class AdminWarpResult
        {
            public Guid RequestId { get; set; }
            public bool Success { get; set; }
            public string Message { get; set; }
            public static AdminWarpResult Ok(Guid requestId, string message) => new() { RequestId = requestId, Success = true, Message = message };
            public static AdminWarpResult Fail(Guid requestId, string message) => new() { RequestId = requestId, Success = false, Message = message };
        }
    }
}
