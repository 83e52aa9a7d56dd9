/*
 * Runs a homestead's fieldhand contract through in-game dialogue menus. A ledger station opens a
 * question dialogue, and the answers become FarmhandRequest messages that only the main player
 * validates and applies. The main player replies with a HUD message to itself or a mod message to
 * a farmhand, and farmhands show a reply only for request IDs they are still waiting on.
 * Per-screen state (the pending work-area selection, a generation counter, pending responses and
 * the accepted-request ledger) is reset on save load, day start and local warps. Every dialogue
 * callback rechecks a captured context before it acts. Picking a work area is a two-click mode
 * handled by TryHandleAreaSelection and previewed by DrawAreaSelection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewModdingAPI.Utilities;
using StardewValley;
using StardewValley.Buildings;

namespace HomesteadFarmhands;

internal sealed class ContractManager
{
    /// <summary>
    /// Message type strings for both directions; OnModMessageReceived compares e.Type against these
    /// exactly.
    /// </summary>
    private const string RequestType = "FarmhandRequest";
    private const string ResponseType = "FarmhandResponse";
    private readonly IModHelper helper;
    private readonly IMonitor monitor;
    private readonly IManifest manifest;
    private readonly ModConfig config;
    private readonly BuildingManager buildings;
    private readonly CropWorkEngine work;
    private readonly FarmhandRoster roster;
    /// <summary>
    /// Set by ProcessRequest before any reply is sent, so Respond can tag a remote reply with the
    /// request it answers; unlike the fields below, it is one shared field rather than per screen.
    /// </summary>
    private FarmhandRequest processingRequest;
    /// <summary>
    /// Per screen so each split-screen player has an independent selection; null means no selection
    /// is in progress.
    /// </summary>
    private readonly PerScreen<PendingWorkArea> screenWorkArea = new();
    private PendingWorkArea pendingWorkArea
    {
        get => screenWorkArea.Value;
        set => screenWorkArea.Value = value;
    }
    /// <summary>
    /// Incremented by Reset; a captured ledger context stores the value it saw, so callbacks
    /// created before a reset stop acting.
    /// </summary>
    private readonly PerScreen<long> generation = new();
    /// <summary>
    /// Request IDs this farmhand has sent and still awaits; a response is shown only if its ID can
    /// be removed here, so repeats and stale replies are dropped.
    /// </summary>
    private readonly PerScreen<HashSet<Guid>> pendingResponses = new(() => new HashSet<Guid>());
    /// <summary>
    /// Main-player record of accepted requests; only a save load replaces it, because TryAccept
    /// already rejects requests stamped with another day.
    /// </summary>
    private readonly PerScreen<ContractRequestLedger> requestLedger = new(() => new ContractRequestLedger());

    public ContractManager(
        IModHelper helper,
        IMonitor monitor,
        IManifest manifest,
        ModConfig config,
        BuildingManager buildings,
        CropWorkEngine work,
        FarmhandRoster roster)
    {
        this.helper = helper;
        this.monitor = monitor;
        this.manifest = manifest;
        this.config = config;
        this.buildings = buildings;
        this.work = work;
        this.roster = roster;

        // Unlike a day start or warp, a new save also discards the accepted-request record.
        helper.Events.GameLoop.SaveLoaded += (_, _) => { Reset(); requestLedger.Value = new ContractRequestLedger(); };
        helper.Events.GameLoop.DayStarted += (_, _) => Reset();
        // Only the local player's own warps reset, which cancels an area selection and invalidates
        // open ledger menus for that screen.
        helper.Events.Player.Warped += (_, e) => { if (e.IsLocalPlayer) Reset(); };
    }

    /// <summary>
    /// Returns false when the tile is not this homestead's ledger station, so the caller can handle
    /// the click another way; true means the click was handled.
    /// </summary>
    public bool TryOpenExteriorLedger(Farm farm, Point tile)
    {
        if (!buildings.TryGetExteriorStation(farm, tile, out Building building, out ExteriorStation station) || building is null
            || station != ExteriorStation.Ledger)
            return false;
        return OpenLedger(farm, farm, building);
    }

    /// <summary>
    /// Returns true even when refusing a non-owner, because showing the refusal still consumes the
    /// interaction.
    /// </summary>
    private bool OpenLedger(GameLocation location, Farm farm, Building building)
    {
        if (farm is null || !CanManage(farm, Game1.player))
        {
            Game1.drawObjectDialogue("Only this homestead's owner can manage its fieldhand contract.");
            return true;
        }

        var responses = new List<Response>
        {
            new("Status", "Review roster and today's work"),
            new("Fund1000", "Deposit 1,000g into payroll"),
            new("Fund5000", "Deposit 5,000g into payroll"),
            new("Worker1Menu", "Manage worker 1"),
            new("Worker2Menu", "Manage worker 2"),
            new("Worker3Menu", "Manage worker 3"),
            new("Worker4Menu", "Manage worker 4")
        };
        responses.Add(new Response("Leave", "Leave"));
        // Snapshot taken when the menu opens; every answer and queued follow-up checks it before
        // doing anything.
        Func<bool> current = CaptureLedgerContext(farm, building);
        location.createQuestionDialogue("Worker Farmhouse ledger", responses.ToArray(), (_, answer) =>
        {
            // If the day, save, location, building or ownership changed since the menu opened, the
            // answer is ignored.
            if (!current()) return;
            if (answer == "Status")
            {
                // Opening a paged dialogue synchronously from inside an answer
                // handler can leave this modal open while the world continues
                // updating. Queue the next dialogue for the end of the stable
                // dialog-drawing cycle instead; the reopened ledger captures a
                // fresh day/save generation before it sends any request.
                QueueAfterCurrentDialogue(() =>
                {
                    if (current()) ShowStatus(farm, building);
                });
            }
            else if (answer is "Fund1000" or "Fund5000")
                SendRequest(new FarmhandRequest
                {
                    Action = answer,
                    LocationName = farm.NameOrUniqueName,
                    BuildingTileX = building.tileX.Value,
                    BuildingTileY = building.tileY.Value
                });
            else if (answer.EndsWith("Menu", StringComparison.Ordinal))
            {
                // Strips the trailing "Menu", for example "Worker2Menu" becomes "Worker2", which
                // OpenRoleMenu looks up in FarmhandData.WorkerSlots.
                string role = answer[..^4];
                QueueAfterCurrentDialogue(() => { if (current()) OpenRoleMenu(location, farm, building, role); });
            }
        });
        return true;
    }

    /// <summary>
    /// Chains onto Game1.afterDialogues instead of replacing it, running any earlier callback first
    /// so two queued actions both run, in order.
    /// </summary>
    private static void QueueAfterCurrentDialogue(Action action)
    {
        Game1.afterFadeFunction previous = Game1.afterDialogues;
        Game1.afterDialogues = () =>
        {
            previous?.Invoke();
            action();
        };
    }

    /// <summary>
    /// A vacant slot offers only hiring; a hired slot offers dismissal plus the work options.
    /// Answers like "Hire:Worker1" are sent unchanged as the request Action, and ProcessRequest
    /// strips the prefix.
    /// </summary>
    private void OpenRoleMenu(GameLocation location, Farm farm, Building building, string role)
    {
        bool hired = FarmhandData.IsHired(building, role);
        var responses = new List<Response>();
        if (hired)
            responses.Add(new Response($"Dismiss:{role}", $"Dismiss {FarmhandData.GetWorkerName(building, role)}"));
        else
            responses.Add(new Response($"Hire:{role}", "Hire this worker"));
        if (hired)
            responses.AddRange(new Response[] { new("AssignArea", "Select the farmer's field area"), new("CheckNow", "Check for work now"), new("AssignGreenhouses", "Assign greenhouses to the grower") });
        responses.Add(new Response("Leave", "Leave"));

        Func<bool> current = CaptureLedgerContext(farm, building);
        location.createQuestionDialogue($"Worker position {Array.IndexOf(FarmhandData.WorkerSlots, role) + 1}", responses.ToArray(), (_, answer) =>
        {
            if (!current())
                return;
            if (answer == "AssignArea")
            {
                // Choosing an area sends nothing yet; it enters selection mode, and the station ID
                // captured here is carried into the request sent after the second click.
                pendingWorkArea = new PendingWorkArea
                {
                    LocationName = farm.NameOrUniqueName,
                    BuildingTileX = building.tileX.Value,
                    BuildingTileY = building.tileY.Value,
                    StationId = building.modData.GetValueOrDefault("garnovex.HomesteadFarmhands/StationId") ?? ""
                };
                Game1.addHUDMessage(new HUDMessage("On the homestead, click one corner of the farmer's work area. Right-click or Escape cancels.", HUDMessage.newQuest_type));
                return;
            }
            if (answer == "Leave")
                return;
            SendRequest(new FarmhandRequest
            {
                Action = answer,
                LocationName = farm.NameOrUniqueName,
                BuildingTileX = building.tileX.Value,
                BuildingTileY = building.tileY.Value
            });
        });
    }

    /// <summary>
    /// Returns true when the button was consumed. Cancel buttons work anywhere, but corner clicks
    /// count only on the farm the selection started on.
    /// </summary>
    public bool TryHandleAreaSelection(ButtonPressedEventArgs e)
    {
        if (pendingWorkArea is null)
            return false;
        if (e.Button is SButton.Escape or SButton.MouseRight or SButton.ControllerB)
        {
            helper.Input.Suppress(e.Button);
            pendingWorkArea = null;
            Game1.playSound("bigDeSelect");
            Game1.addHUDMessage(new HUDMessage("Work-area selection canceled.", HUDMessage.error_type));
            return true;
        }
        // Other buttons pass through untouched and selection mode stays active.
        if (!e.Button.IsUseToolButton() && !e.Button.IsActionButton())
            return false;

        // On another location the click is not consumed and the selection stays pending until the
        // player returns or cancels.
        if (Game1.currentLocation is not Farm farm || !string.Equals(farm.NameOrUniqueName, pendingWorkArea.LocationName, StringComparison.Ordinal))
            return false;
        helper.Input.Suppress(e.Button);
        Vector2 grab = e.Cursor.GrabTile;
        var clicked = new Point((int)grab.X, (int)grab.Y);
        // An off-map click is consumed but sets no corner.
        if (!farm.isTileOnMap(clicked.ToVector2()))
        {
            Game1.playSound("cancel");
            return true;
        }
        if (!pendingWorkArea.FirstCorner.HasValue)
        {
            pendingWorkArea.FirstCorner = clicked;
            Game1.playSound("smallSelect");
            Game1.addHUDMessage(new HUDMessage("First corner selected. Move to the opposite corner and click to confirm.", HUDMessage.newQuest_type));
            return true;
        }

        // Validated locally for immediate feedback; on failure the first corner is kept so the
        // player can try another second corner. The main player validates again in AssignWorkArea.
        if (!WorkArea.TryCreate(farm, pendingWorkArea.FirstCorner.Value, clicked, config.MaximumFieldTiles, out _, out _, out string error))
        {
            Game1.playSound("cancel");
            Game1.addHUDMessage(new HUDMessage(error, HUDMessage.error_type));
            return true;
        }

        SendRequest(new FarmhandRequest
        {
            Action = "AssignArea",
            StationId = pendingWorkArea.StationId,
            LocationName = pendingWorkArea.LocationName,
            BuildingTileX = pendingWorkArea.BuildingTileX,
            BuildingTileY = pendingWorkArea.BuildingTileY,
            AreaFirstX = pendingWorkArea.FirstCorner.Value.X,
            AreaFirstY = pendingWorkArea.FirstCorner.Value.Y,
            AreaSecondX = clicked.X,
            AreaSecondY = clicked.Y
        });
        // Cleared only after a valid rectangle was sent.
        pendingWorkArea = null;
        Game1.playSound("dwop");
        return true;
    }

    /// <summary>
    /// Before the first corner is set, both corners are the cursor tile, so the preview is a single
    /// tile. Each tile gets a 28% tint: red if the whole rectangle is invalid, otherwise green for
    /// workable tiles and gray for the rest, then a border is drawn around it.
    /// </summary>
    public void DrawAreaSelection(SpriteBatch batch)
    {
        if (pendingWorkArea is null || Game1.currentLocation is not Farm farm ||
            !string.Equals(farm.NameOrUniqueName, pendingWorkArea.LocationName, StringComparison.Ordinal))
            return;
        Vector2 cursor = helper.Input.GetCursorPosition().GrabTile;
        var clicked = new Point((int)cursor.X, (int)cursor.Y);
        Point first = pendingWorkArea.FirstCorner ?? clicked;
        bool valid = WorkArea.TryCreate(farm, first, clicked, config.MaximumFieldTiles, out _, out _, out _);
        // Min and max let corners be picked in any order, for example first (10,5) and cursor
        // (7,8) give x 7..10 and y 5..8, a 4 by 4 block.
        int minX = Math.Min(first.X, clicked.X), maxX = Math.Max(first.X, clicked.X);
        int minY = Math.Min(first.Y, clicked.Y), maxY = Math.Max(first.Y, clicked.Y);
        for (int y = minY; y <= maxY; y++)
            for (int x = minX; x <= maxX; x++)
            {
                var tile = new Point(x, y);
                Color color = !valid ? Color.Red : WorkArea.IsWorkable(farm, tile) ? Color.LimeGreen : Color.DarkGray;
                var rectangle = new Rectangle(x * Game1.tileSize, y * Game1.tileSize, Game1.tileSize, Game1.tileSize);
                batch.Draw(Game1.staminaRect, Game1.GlobalToLocal(Game1.viewport, rectangle), color * 0.28f);
            }

        // The +1 makes both end tiles inclusive: x 7..10 gives a width of 4 tiles.
        var bounds = new Rectangle(minX * Game1.tileSize, minY * Game1.tileSize, (maxX - minX + 1) * Game1.tileSize, (maxY - minY + 1) * Game1.tileSize);
        var visibleBounds = Game1.GlobalToLocal(Game1.viewport, bounds);
        Color border = valid ? Color.LimeGreen : Color.Red;
        // Top, bottom, left and right 4-pixel strips, each drawn inside the bounds.
        batch.Draw(Game1.staminaRect, new Rectangle(visibleBounds.X, visibleBounds.Y, visibleBounds.Width, 4), border);
        batch.Draw(Game1.staminaRect, new Rectangle(visibleBounds.X, visibleBounds.Bottom - 4, visibleBounds.Width, 4), border);
        batch.Draw(Game1.staminaRect, new Rectangle(visibleBounds.X, visibleBounds.Y, 4, visibleBounds.Height), border);
        batch.Draw(Game1.staminaRect, new Rectangle(visibleBounds.Right - 4, visibleBounds.Y, 4, visibleBounds.Height), border);
    }

    public void Reset()
    {
        pendingWorkArea = null;
        pendingResponses.Value.Clear();
        generation.Value++;
    }

    /// <summary>
    /// The returned check is true only while the same world, screen, generation, save, day and
    /// player hold, the player stands on this farm, the building still exists there and the player
    /// still owns the farm. For example, sleeping past midnight changes the day and bumps the
    /// generation, so an answer picked afterward does nothing.
    /// </summary>
    private Func<bool> CaptureLedgerContext(Farm farm, Building building)
    {
        Farmer player = Game1.player;
        int screen = Context.ScreenId;
        ulong save = Game1.uniqueIDForThisGame;
        int day = Game1.Date.TotalDays;
        long lifetime = generation.Value;
        return () => Context.IsWorldReady &&
            Context.ScreenId == screen &&
            generation.Value == lifetime &&
            save == Game1.uniqueIDForThisGame &&
            day == Game1.Date.TotalDays &&
            ReferenceEquals(player, Game1.player) &&
            ReferenceEquals(player.currentLocation, farm) &&
            farm.buildings.Contains(building) &&
            CanManage(farm, player);
    }

    /// <summary>
    /// Accepts messages only from this mod; requests are processed only by the main player, and
    /// responses are accepted only by farmhands and only from the main player.
    /// </summary>
    public void OnModMessageReceived(object sender, ModMessageReceivedEventArgs e)
    {
        if (!Context.IsWorldReady || !string.Equals(e.FromModID, manifest.UniqueID, StringComparison.Ordinal))
            return;

        if (e.Type == RequestType && Context.IsMainPlayer)
        {
            ProcessRequest(e.ReadAs<FarmhandRequest>(), e.FromPlayerID);
        }
        else if (e.Type == ResponseType && !Context.IsMainPlayer && e.FromPlayerID == Game1.MasterPlayer.UniqueMultiplayerID)
        {
            var response = e.ReadAs<FarmhandResponse>();
            // A reply must match the current save and day and a still-pending request ID; Remove
            // makes each reply display at most once.
            if (response.SaveId == Game1.uniqueIDForThisGame
                && response.Day == Game1.Date.TotalDays
                && pendingResponses.Value.Remove(response.RequestId))
                Game1.addHUDMessage(new HUDMessage(response.Message, response.Error ? HUDMessage.error_type : HUDMessage.newQuest_type));
        }
    }

    /// <summary>
    /// Stamps a fresh ID, save and day. StationId is filled from the building unless the caller set
    /// it, as an area assignment does. The main player processes the request directly; a farmhand
    /// records the ID as pending before sending it only to the main player.
    /// </summary>
    private void SendRequest(FarmhandRequest request)
    {
        if (!Context.IsWorldReady)
            return;
        Building building = buildings.FindBuilding(request.LocationName, request.BuildingTileX, request.BuildingTileY);
        request.RequestId = Guid.NewGuid();
        request.SaveId = Game1.uniqueIDForThisGame;
        request.Day = Game1.Date.TotalDays;
        if (string.IsNullOrEmpty(request.StationId))
            request.StationId = building?.modData.GetValueOrDefault(FarmhandData.StationIdKey) ?? "";

        if (Context.IsMainPlayer)
            ProcessRequest(request, Game1.player.UniqueMultiplayerID);
        else
        {
            pendingResponses.Value.Add(request.RequestId);
            helper.Multiplayer.SendMessage(request, RequestType, new[] { manifest.UniqueID }, new[] { Game1.MasterPlayer.UniqueMultiplayerID });
        }
    }

    /// <summary>
    /// Requests from another save or day, or with a blank action, are dropped without a reply.
    /// Authorization requires an online requester who owns the farm, stands on it, and names the
    /// station ID stored on the building.
    /// </summary>
    private void ProcessRequest(FarmhandRequest request, long playerId)
    {
        if (!Context.IsWorldReady || !Context.IsMainPlayer
            || request.SaveId != Game1.uniqueIDForThisGame
            || request.Day != Game1.Date.TotalDays
            || string.IsNullOrWhiteSpace(request.Action))
            return;
        // Set before any Respond call so remote replies carry this request's ID.
        processingRequest = request;
        Farmer requester = Game1.getOnlineFarmers().FirstOrDefault(candidate => candidate.UniqueMultiplayerID == playerId);
        Building building = buildings.FindBuilding(request.LocationName, request.BuildingTileX, request.BuildingTileY);
        Farm farm = building is null ? null : buildings.GetParentFarm(building);
        if (requester is null || building is null || farm is null || !CanManage(farm, requester) || requester.currentLocation != farm
            || string.IsNullOrWhiteSpace(request.StationId)
            || request.StationId != building.modData.GetValueOrDefault("garnovex.HomesteadFarmhands/StationId"))
        {
            Respond(playerId, "The fieldhand request wasn't authorized for this homestead.", true);
            return;
        }
        // Each player's request ID is applied once; a repeated ID gets no second reply.
        if (!requestLedger.Value.TryAccept(playerId, request.RequestId, request.SaveId, request.Day,
                Game1.uniqueIDForThisGame, Game1.Date.TotalDays))
            return; // Retransmissions after lost acknowledgements are harmless.

        // Historical Echoes replay locally for each connected player. To avoid
        // duplicate per-client mutations while preserving daily progress,
        // only the explicit check-now button is honored here.
        if (!string.Equals(request.Action, "CheckNow", StringComparison.Ordinal) && IsHistoricalEcho())
        {
            Respond(playerId, "Hiring, payroll, appearances, and assignments can't be changed inside a historical Echo.", true);
            return;
        }

        switch (request.Action)
        {
            case "AssignArea":
                AssignWorkArea(farm, building, new(request.AreaFirstX, request.AreaFirstY),
                    new(request.AreaSecondX, request.AreaSecondY), playerId);
                break;
            case "CheckNow":
                Respond(playerId, work.CheckNow(farm, building));
                break;
            case "Fund1000":
            case "Fund5000":
            {
                // The roster may deposit less than requested or nothing; a deposit of zero or less
                // is reported as an error.
                int requested = request.Action == "Fund1000" ? 1000 : 5000;
                int deposited = roster.Deposit(building, requester, requested);
                Respond(playerId,
                    deposited > 0 ? $"Deposited {deposited:N0}g. Payroll balance: {FarmhandData.GetPayrollBalance(building):N0}g / {config.MaximumPayrollBank:N0}g."
                    : "No funds were deposited; the bank may be full or the player may not have enough money.",
                    deposited <= 0);
                break;
            }
            // Strips "Hire:", for example "Hire:Worker1" gives "Worker1"; the Dismiss case strips
            // its 8-character prefix the same way.
            case var action when action.StartsWith("Hire:", StringComparison.Ordinal):
                Respond(playerId, roster.Hire(building, action[5..]));
                break;
            case var action when action.StartsWith("Dismiss:", StringComparison.Ordinal):
                Respond(playerId, roster.Dismiss(building, action[8..]));
                break;
            case "AssignGreenhouses":
                AssignGreenhouses(farm, building, playerId);
                break;
            default:
                Respond(playerId, "Unknown farmhand request.", true);
                break;
        }
    }

    /// <summary>
    /// Replaces any earlier field zone on the building with the serialized tiles from
    /// WorkArea.TryCreate; the reply counts all assigned tiles and how many already held field.
    /// </summary>
    private void AssignWorkArea(Farm farm, Building building, Point first, Point second, long playerId)
    {
        if (IsHistoricalEcho())
        {
            Respond(playerId, "Work areas can't be changed inside a historical Echo.", true);
            return;
        }
        if (!WorkArea.TryCreate(farm, first, second, config.MaximumFieldTiles, out var zone,
                out int existingCropTiles, out string error))
        {
            Respond(playerId, error, true);
            return;
        }
        building.modData["garnovex.HomesteadFarmhands/FieldZone"] = FarmhandData.SerializePoints(zone);
        Respond(playerId,
            $"Assigned {zone.Count} tiles to {FarmhandData.GetWorkerName(building, "Farmer")}, including {existingCropTiles} current field tiles.");
    }

    /// <summary>
    /// Picks up to two greenhouses, nearest first by tile distance to the ledger building, stored
    /// as "x,y;x,y". With none found an empty string is stored, which clears the grower's earlier
    /// assignment.
    /// </summary>
    private void AssignGreenhouses(Farm farm, Building building, long playerId)
    {
        var houses = farm.buildings
            .Where(candidate => candidate is GreenhouseBuilding ||
                (candidate.buildingType.Value?.Contains("Greenhouse", StringComparison.OrdinalIgnoreCase) ?? false))
            .OrderBy(candidate => Vector2.Distance(
                new Vector2(candidate.tileX.Value, candidate.tileY.Value),
                new Vector2(building.tileX.Value, building.tileY.Value)))
            .Take(2)
            .Select(candidate => $"{candidate.tileX.Value},{candidate.tileY.Value}")
            .ToArray();
        building.modData[FarmhandData.RoleZoneKey("Grower")] = string.Join(';', houses);
        Respond(playerId, houses.Length > 0
            ? $"Assigned {houses.Length} greenhouse{(houses.Length == 1 ? "" : "s")} to {FarmhandData.GetWorkerName(building, "Grower")}."
            : "No greenhouse buildings were found on this homestead.", houses.Length == 0);
    }

    /// <summary>
    /// Payroll is reconciled first so the paid or unpaid flags reflect today. In dialogue text "^"
    /// separates lines.
    /// </summary>
    private void ShowStatus(Farm farm, Building building)
    {
        roster.ReconcileCurrentDayPayroll(building);
        string workerLines = string.Join("^", FarmhandData.WorkerSlots.Select(role =>
        {
            if (!FarmhandData.IsHired(building, role))
                return $"{role}: vacant";
            string paid = FarmhandData.IsPaidToday(building, role) ? "paid" : "unpaid";
            string assigned = building.modData.GetValueOrDefault(FarmhandData.AssignedCapabilityKey(role)) ?? "idle";
            int ticks = int.TryParse(building.modData.GetValueOrDefault(FarmhandData.WorkTicksKey(role)), out int parsedTicks)
                ? Math.Max(0, parsedTicks) : 0;
            // Integer division rounds down to whole ten-minute blocks: with T ticks per ten game
            // minutes, 2.5T ticks count as 2 blocks, 20 minutes, shown as 0.3h.
            int workedMinutes = ticks / WorkforceLogic.TicksPerTenGameMinutes * 10;
            return $"Worker {Array.IndexOf(FarmhandData.WorkerSlots, role) + 1}: {FarmhandData.GetWorkerName(building, role)} ({paid}, {assigned}, {workedMinutes / 60.0:0.0}/8.0h)";
        }));
        string summary = building.modData.GetValueOrDefault("garnovex.HomesteadFarmhands/DailyTaskSummary") ?? "Daily tasks: no scan yet.";
        Game1.drawObjectDialogue(
            $"Payroll: {FarmhandData.GetPayrollBalance(building):N0}g / {config.MaximumPayrollBank:N0}g." +
            $"^{summary}" +
            "^HARVEST output: attach a Fjord Relay in Sending mode beside the bin." +
            $"^{workerLines}");
    }

    /// <summary>
    /// True only when the replay mod reports mode "historical". A missing API or missing mode key
    /// gives false; if the query throws, the answer is true whenever that mod is loaded.
    /// </summary>
    private bool IsHistoricalEcho()
    {
        try
        {
            if (helper.ModRegistry.GetApi<ITemporalReplayApi>("dortatro.TemporalReplay")?.GetStatus()
                    .TryGetValue("mode", out string mode) == true)
                return string.Equals(mode, "historical", StringComparison.Ordinal);
        }
        catch (Exception ex)
        {
            monitor.LogOnce($"Couldn't query Temporal Replay; contract changes are blocked for safety. {ex.Message}", LogLevel.Warn);
            return helper.ModRegistry.IsLoaded("dortatro.TemporalReplay");
        }
        return false;
    }

    /// <summary>
    /// An absent owner key means nobody can manage the farm; the stored owner ID is compared as an
    /// exact string against the player's multiplayer ID.
    /// </summary>
    private static bool CanManage(Farm farm, Farmer player)
        => farm.modData.TryGetValue("dortatro.QuantumFarm/OwnerId", out string ownerId)
            && string.Equals(ownerId, player.UniqueMultiplayerID.ToString(), StringComparison.Ordinal);

    /// <summary>
    /// The local player gets the HUD message directly; anyone else gets a mod message tagged with
    /// the request currently being processed and today's save and day.
    /// </summary>
    private void Respond(long playerId, string message, bool error = false)
    {
        if (playerId == Game1.player.UniqueMultiplayerID)
        {
            Game1.addHUDMessage(new HUDMessage(message, error ? HUDMessage.error_type : HUDMessage.newQuest_type));
            return;
        }
        helper.Multiplayer.SendMessage(new FarmhandResponse
        {
            Message = message,
            Error = error,
            RequestId = processingRequest?.RequestId ?? Guid.Empty,
            SaveId = Game1.uniqueIDForThisGame,
            Day = Game1.Date.TotalDays
        }, ResponseType, new[] { manifest.UniqueID }, new[] { playerId });
    }
}

/// <summary>
/// Accepts each player and request ID pair at most once, and only for a non-empty ID whose save and
/// day match the current ones; a second TryAccept with the same pair returns false because
/// HashSet.Add fails.
/// </summary>
internal sealed class ContractRequestLedger
{
    private readonly HashSet<(long Player, Guid Request)> processed = new();

    public bool TryAccept(long player, Guid request, ulong messageSave, int messageDay, ulong currentSave, int currentDay)
        => request != Guid.Empty && messageSave == currentSave && messageDay == currentDay
           && processed.Add((player, request));
}
