/*
 * Runs a host-controlled repeating-day mode that pins the calendar to a stored loop date and
 * forces sunny weather each morning while it is active. The host toggles it with a configured key
 * after a Yes/No prompt. The host then broadcasts the mode flag and loop date to farmhands as mod
 * messages tagged with a session Guid and a rising revision. All mutable state lives in a
 * per-screen ScreenState that Reset replaces on every save load. Other systems query
 * ShouldProgressLocation, ShouldProgressLocationKey, ShouldProgressMainFarmTile and
 * BeginLocationProgression to let only online owners' homesteads, homes and Main Farm plots
 * advance.
 */
using Netcode;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewModdingAPI.Utilities;
using StardewValley;
using System.Collections.Concurrent;
using Microsoft.Xna.Framework;

namespace QuantumFarm;

internal sealed class HostSoloModeManager : IHostSoloModeApiSource
{
    /// <summary>
    /// Both message types are only accepted from this same mod ID, and the host sends the state
    /// type only to this mod.
    /// </summary>
    private const string StateMessageType = "RepeatingDayState";
    private const string RequestMessageType = "RepeatingDayStateRequest";
    /// <summary>
    /// One instance per split-screen player; Reset swaps in a fresh one, which means a new Session,
    /// Revision 0, inactive mode and no loop anchor.
    /// </summary>
    private sealed class ScreenState
    {
        /// <summary>
        /// Sent with every state message together with Revision and checked on receivers through
        /// Authority.TryAccept.
        /// </summary>
        public Guid Session = Guid.NewGuid();
        public readonly OwnershipSnapshotAuthority Authority = new();
        public readonly LocalTravelRequest Dialogue = new();
        public int LoopTotalDays;
        public uint LoopDaysPlayed;
        /// <summary>
        /// Set by the first Start and cleared only by Reset, so later Starts in the same session
        /// pass the stored loop values back into SelectLoopAnchor.
        /// </summary>
        public bool HasLoopAnchor;
        public bool Active;
        /// <summary>
        /// Pre-incremented by every SendState, so the first message of a session carries 1 and each
        /// later one carries a higher value.
        /// </summary>
        public long Revision;
    }

    /// <summary>
    /// Wire payload; ResponseTo echoes the Guid a farmhand sent in its request and stays Guid.Empty
    /// for broadcasts.
    /// </summary>
    private sealed class RepeatingDayState
    {
        public ulong SaveId { get; set; }
        public Guid Session { get; set; }
        public long Revision { get; set; }
        public Guid ResponseTo { get; set; }
        public bool IsActive { get; set; }
        public int LoopTotalDays { get; set; }
        public uint LoopDaysPlayed { get; set; }
    }

    /// <summary>
    /// For example, TotalDays 5 yields a date with TotalDays 4, while null or a date at 0 or below
    /// throws instead of producing a negative day.
    /// </summary>
    internal static WorldDate PreviousDay(WorldDate date)
    {
        if (date == null || date.TotalDays <= 0)
            throw new ArgumentOutOfRangeException(nameof(date), "The first playable day has no previous Stardew date.");
        return new WorldDate { TotalDays = date.TotalDays - 1 };
    }

    private readonly IModHelper helper;
    private readonly IMonitor monitor;
    private readonly HomesteadManager homesteads;
    private readonly ModConfig config;
    /// <summary>
    /// Every field access below goes through this, so each split-screen player reads and writes
    /// only its own mode, loop date and dialogue tracker.
    /// </summary>
    private readonly PerScreen<ScreenState> screens = new(() => new ScreenState());
    private int loopTotalDays { get => screens.Value.LoopTotalDays; set => screens.Value.LoopTotalDays = value; }
    private uint loopDaysPlayed { get => screens.Value.LoopDaysPlayed; set => screens.Value.LoopDaysPlayed = value; }
    public bool IsActive { get => screens.Value.Active; private set => screens.Value.Active = value; }

    public HostSoloModeManager(IModHelper helper, IMonitor monitor, HomesteadManager homesteads, ModConfig config)
    {
        this.helper = helper;
        this.monitor = monitor;
        this.homesteads = homesteads;
        this.config = config;
        // State from an earlier save is dropped on load; a farmhand then asks only the host for
        // current state, sending the Guid the host will echo as ResponseTo.
        helper.Events.GameLoop.SaveLoaded += (_, _) =>
        {
            Reset();
            if (!Context.IsMainPlayer)
                helper.Multiplayer.SendMessage(screens.Value.Authority.Request(), RequestMessageType, new[] { helper.ModRegistry.ModID }, new[] { Game1.MasterPlayer.UniqueMultiplayerID });
        };
    }

    public void OnButtonPressed(ButtonPressedEventArgs e)
    {
        // Only the host reacts, and suppressing the key keeps the game from also handling the
        // press.
        if (!Context.IsWorldReady || !Context.IsMainPlayer || e.Button != config.HostSoloModeKey)
            return;
        helper.Input.Suppress(e.Button);

        if (!Context.IsPlayerFree)
        {
            Game1.addHUDMessage(new HUDMessage("Repeating-day mode can only be changed while you're free to act.", HUDMessage.error_type));
            return;
        }
        if (IsActive)
        {
            Game1.currentLocation.createQuestionDialogue(
                "Stop repeating-day mode? The calendar will advance normally the next time everyone sleeps.",
                Game1.currentLocation.createYesNoResponses(),
                ConfirmCurrentDialogue(() => Stop("Repeating-day mode stopped. The next night will advance the shared world normally.")));
        }
        else if (helper.ModRegistry.GetApi<ITemporalReplayStatusApi>("dortatro.TemporalReplay")?.GetStatus()?.TryGetValue("mode", out string? replayMode) == true
            && string.Equals(replayMode, "historical", StringComparison.OrdinalIgnoreCase))
            Game1.addHUDMessage(new HUDMessage("Repeating-day mode can't start inside a Temporal Replay historical session.", HUDMessage.error_type));
        else if (Game1.Date.TotalDays <= 0)
            Game1.addHUDMessage(new HUDMessage("Repeating-day mode can't rewind before Spring 1, Year 1.", HUDMessage.error_type));
        else if (homesteads.GetOwnedHomestead(Game1.MasterPlayer) is null)
            Game1.addHUDMessage(new HUDMessage("The host doesn't have an assigned homestead to advance.", HUDMessage.error_type));
        else
        {
            // Names are computed when the prompt opens, so players joining or leaving before Yes
            // is chosen are not reflected in the text.
            string advancingHomesteads = GetAdvancingHomesteadNames();
            Game1.currentLocation.createQuestionDialogue(
                $"Start repeating-day mode for {advancingHomesteads}? The calendar will move back one day and repeat it after everyone sleeps. "
                + "Online players' homesteads and Main Farm plots will process time and overnight farm updates. Offline players' homesteads and plots will remain frozen until you stop or close the game.",
                Game1.currentLocation.createYesNoResponses(),
                ConfirmCurrentDialogue(Start));
        }
    }

    /// <summary>
    /// Takes a ticket from the per-screen tracker when the prompt opens; the returned callback runs
    /// the action only on "Yes", while still host on the same screen, and only if TryComplete
    /// accepts the ticket against the current player, location, save ID and day count.
    /// </summary>
    private StardewValley.GameLocation.afterQuestionBehavior ConfirmCurrentDialogue(Action action)
    {
        var pending = screens.Value.Dialogue;
        int screen = Context.ScreenId;
        long ticket = pending.Begin(Game1.player, Game1.currentLocation, Game1.uniqueIDForThisGame, Game1.stats.DaysPlayed);
        return (_, answer) =>
        {
            if (answer == "Yes" && Context.IsWorldReady && Context.IsMainPlayer && Context.ScreenId == screen
                && pending.TryComplete(ticket, Game1.player, Game1.currentLocation, Game1.uniqueIDForThisGame, Game1.stats.DaysPlayed))
                action();
        };
    }

    public void OnDayStarted()
    {
        // Any open confirmation is cancelled at each new day before the mode is checked, whether
        // or not the mode is active.
        screens.Value.Dialogue.Cancel();
        if (!IsActive)
            return;
        // Farmhands only clear their local weather; the date and network weather are written by
        // the host and reach them through the synced world state.
        if (!Context.IsMainPlayer)
        {
            ApplySunnyWeather(false);
            return;
        }
        // Rewriting the date every morning is what sends the calendar back to the loop day after
        // each sleep.
        ApplyLoopDate();
        ApplySunnyWeather(true);
        Game1.addHUDMessage(new HUDMessage(
            $"Repeating-day mode: {Game1.currentSeason} {Game1.dayOfMonth}, Year {Game1.year}. Online players' homesteads and Main Farm plots are advancing.",
            HUDMessage.newQuest_type));
    }

    public void OnPeerConnected(PeerConnectedEventArgs e)
    {
        if (!Context.IsMainPlayer)
            return;
        // Every joining peer gets the current state, active or not, so a reconnecting farmhand
        // also learns that the mode is off.
        SendState(e.Peer.PlayerID);
        if (!IsActive)
            return;
        monitor.Log($"Player {e.Peer.PlayerID} joined repeating-day mode; their assigned homestead will advance while they are online.", LogLevel.Info);
        Game1.addHUDMessage(new HUDMessage(
            "A player joined repeating-day mode; their homestead is now advancing.",
            HUDMessage.newQuest_type));
    }

    public void OnPeerDisconnected(object? sender, PeerDisconnectedEventArgs e)
    {
        if (!IsActive || !Context.IsMainPlayer)
            return;
        monitor.Log($"Player {e.Peer.PlayerID} left repeating-day mode; their homestead is frozen while they are offline.", LogLevel.Info);
        Game1.addHUDMessage(new HUDMessage("A player left repeating-day mode; their homestead is now frozen.", HUDMessage.newQuest_type));
    }

    public void OnModMessageReceived(ModMessageReceivedEventArgs e)
    {
        if (!Context.IsWorldReady || e.FromModID != helper.ModRegistry.ModID)
            return;
        // The host answers requests only from currently online farmers, replying to just the
        // sender and echoing the Guid it sent.
        if (Context.IsMainPlayer && e.Type == RequestMessageType && Game1.getOnlineFarmers().Any(farmer => farmer.UniqueMultiplayerID == e.FromPlayerID))
        {
            SendState(new[] { e.FromPlayerID }, e.ReadAs<Guid>());
            return;
        }
        // Farmhands accept state only from the master player; the host never applies state
        // messages.
        if (Context.IsMainPlayer || e.Type != StateMessageType || e.FromPlayerID != Game1.MasterPlayer.UniqueMultiplayerID)
            return;
        var state = e.ReadAs<RepeatingDayState>();
        // Snapshots for another save, or ones Authority.TryAccept rejects by response, session or
        // revision, are dropped without changing anything.
        if (state.SaveId != Game1.uniqueIDForThisGame || !screens.Value.Authority.TryAccept(state.ResponseTo, state.Session, state.Revision))
            return;
        // Computed before overwriting, so the HUD message appears only on an on/off transition and
        // not on every accepted revision.
        bool changed = IsActive != state.IsActive;
        IsActive = state.IsActive;
        loopTotalDays = state.LoopTotalDays;
        loopDaysPlayed = state.LoopDaysPlayed;
        if (IsActive)
            ApplySunnyWeather(false);
        if (changed)
            Game1.addHUDMessage(new HUDMessage(
                IsActive
                    ? "Repeating-day mode is active. Online players' homesteads and Main Farm plots will advance; offline players' property remains frozen."
                    : "Repeating-day mode stopped. The shared world will advance normally after the next sleep.",
                HUDMessage.newQuest_type));
    }

    /// <summary>
    /// The old tracker is cancelled first because the replacement ScreenState comes with its own
    /// new tracker.
    /// </summary>
    public void Reset()
    {
        screens.Value.Dialogue.Cancel();
        screens.Value = new ScreenState();
    }

    /// <summary>
    /// Checks in order: inactive mode, an active Main Farm (whose per-plot freezing is handled by
    /// the tile and scope methods), a separate homestead's owner, then a player's home or cellar;
    /// anything else always progresses.
    /// </summary>
    public bool ShouldProgressLocation(GameLocation location)
    {
        if (!IsActive)
            return true;
        if (location is Farm farm && MainFarmManager.Instance?.IsActive(farm) == true)
            return true;

        var onlineIds = GetOnlinePlayerIds();
        // Every level/building belonging to a separate homestead uses the same
        // rule as its owner's farmhouse.
        if (homesteads.GetContainingHomestead(location) is { } homestead)
            return RepeatingDayPolicy.ShouldProgressOwnedLocation(homesteads.GetOwnerId(homestead), onlineIds);

        // Player homes outside a separate homestead follow their owner's online state.
        foreach (var farmer in Game1.getAllFarmers().Where(HomesteadManager.IsEligibleHomesteadPlayer))
        {
            if (Utility.getHomeOfFarmer(farmer) is { } home
                && (ReferenceEquals(location, home) || ReferenceEquals(location, home.GetCellar())))
                return RepeatingDayPolicy.ShouldProgressOwnedLocation(farmer.UniqueMultiplayerID.ToString(), onlineIds);
        }

        return true;
    }

    /// <summary>
    /// Only the host, with the mode active, on an active Main Farm that has at least one frozen
    /// plot, gets a scope; otherwise null, and the caller owns disposing the scope.
    /// </summary>
    public IDisposable? BeginLocationProgression(GameLocation location)
        => IsActive && Context.IsMainPlayer && location is Farm mainFarm && MainFarmManager.Instance?.IsActive(mainFarm) == true
            && GetFrozenMainFarmPlots() is { Count: > 0 } frozenPlots
            ? new MainFarmProgressionScope(mainFarm, frozenPlots)
            : null;

    /// <summary>
    /// A tile is held back only when every earlier condition fails and IsFrozenPlotTile places
    /// tileY inside one of the frozen plots.
    /// </summary>
    public bool ShouldProgressMainFarmTile(GameLocation location, int tileY)
        => !IsActive || location is not Farm farm || MainFarmManager.Instance?.IsActive(farm) != true
            || !RepeatingDayPolicy.IsFrozenPlotTile(tileY, MainFarmManager.PlotHeight, MainFarmManager.PlotCount, GetFrozenMainFarmPlots());

    /// <summary>
    /// Farmers are deduplicated by ID, and each plot comes from the explicit assignment or else the
    /// homestead index. Plots outside 1..PlotCount or owned by online players are dropped. For
    /// example, an offline farmhand assigned plot 3 yields {3}. The host's ID is always in
    /// onlineIds, so its plot never appears.
    /// </summary>
    private HashSet<int> GetFrozenMainFarmPlots()
    {
        var onlineIds = GetOnlinePlayerIds();

        return Game1.getAllFarmers()
            .Where(HomesteadManager.IsEligibleHomesteadPlayer)
            .GroupBy(player => player.UniqueMultiplayerID)
            .Select(group => group.First())
            .Select(player => new
            {
                Plot = MainFarmPlotAssignment.TryGet(player, out int assigned)
                    ? assigned
                    : homesteads.GetHomesteadIndex(homesteads.GetOwnedHomestead(player)),
                Owner = player.UniqueMultiplayerID.ToString()
            })
            .Where(entry => entry.Plot is >= 1 and <= MainFarmManager.PlotCount && !string.IsNullOrWhiteSpace(entry.Owner) && !onlineIds.Contains(entry.Owner))
            .Select(entry => entry.Plot)
            .ToHashSet();
    }

    // Accepts a location's Name, NameOrUniqueName, or the Automate-style
    // key "Name (uniqueName)".
    public bool ShouldProgressLocationKey(string locationKey)
    {
        // While inactive, and on farmhands, every key progresses; a blank key is refused only
        // while active on the host.
        if (!IsActive || !Context.IsMainPlayer)
            return true;
        if (string.IsNullOrWhiteSpace(locationKey))
            return false;
        // The first match in enumeration order wins, so locations sharing a Name resolve to
        // whichever is reached first.
        var location = EnumerateLocations().FirstOrDefault(candidate =>
            string.Equals(candidate.Name, locationKey, StringComparison.Ordinal)
            || string.Equals(candidate.NameOrUniqueName, locationKey, StringComparison.Ordinal)
            || string.Equals(GetAutomateLocationKey(candidate), locationKey, StringComparison.Ordinal));
        // A key that matches no location is treated as frozen.
        return location is not null && ShouldProgressLocation(location);
    }

    /// <summary>
    /// Walks Game1.locations and building interiors depth-first, including interiors of buildings
    /// inside interiors. Reversing before pushing keeps the original order when popping, and the
    /// seen set skips duplicates and nulls.
    /// </summary>
    private static IEnumerable<GameLocation> EnumerateLocations()
    {
        var seen = new HashSet<GameLocation>();
        var pending = new Stack<GameLocation>(Game1.locations.Reverse());
        while (pending.Count > 0)
        {
            var location = pending.Pop();
            if (location is null || !seen.Add(location))
                continue;
            yield return location;
            foreach (var building in location.buildings.Reverse())
                if (building.GetIndoors() is { } indoors)
                    pending.Push(indoors);
        }
    }

    private void Start()
    {
        // Ignores a second Start while already active.
        if (!Context.IsWorldReady || !Context.IsMainPlayer || IsActive)
            return;
        (loopTotalDays, loopDaysPlayed) = RepeatingDayPolicy.SelectLoopAnchor(
            Game1.Date.TotalDays,
            Game1.stats.DaysPlayed,
            screens.Value.HasLoopAnchor,
            loopTotalDays,
            loopDaysPlayed);
        // The anchor is stored before ApplyLoopDate and SendState, so farmhands receive exactly
        // the values the host just applied.
        screens.Value.HasLoopAnchor = true;
        IsActive = true;
        ApplyLoopDate();
        ApplySunnyWeather(true);
        SendState();
        monitor.Log(
            $"Repeating-day mode started on {Game1.currentSeason} {Game1.dayOfMonth}, Year {Game1.year} (total day {loopTotalDays}) for {GetAdvancingHomesteadNames()}.",
            LogLevel.Info);
        Game1.addHUDMessage(new HUDMessage(
            "Repeating-day mode started. Online players' homesteads and Main Farm plots will advance. Press the same key to stop it.",
            HUDMessage.newQuest_type));
    }

    /// <summary>
    /// Only the flag is cleared and broadcast; the date is left as it is and advances on the next
    /// night.
    /// </summary>
    private void Stop(string message)
    {
        if (!Context.IsWorldReady || !Context.IsMainPlayer || !IsActive)
            return;
        IsActive = false;
        SendState();
        monitor.Log(message, LogLevel.Info);
        Game1.addHUDMessage(new HUDMessage(message, HUDMessage.newQuest_type));
    }

    /// <summary>
    /// Year, season and day are derived from loopTotalDays through WorldDate, with the season
    /// lowercased (Spring becomes "spring"). UpdateFromGame1 then copies these into the networked
    /// world state.
    /// </summary>
    private void ApplyLoopDate()
    {
        var date = new WorldDate { TotalDays = loopTotalDays };
        Game1.year = date.Year;
        Game1.currentSeason = date.Season.ToString().ToLowerInvariant();
        Game1.dayOfMonth = date.DayOfMonth;
        Game1.stats.DaysPlayed = loopDaysPlayed;
        Game1.netWorldState.Value.UpdateFromGame1();
    }

    private static void ApplySunnyWeather(bool updateNetwork)
    {
        // Network weather is rewritten only when requested, which the host does for every location
        // context; farmhands pass false.
        if (updateNetwork && Game1.netWorldState?.Value is not null)
        {
            foreach (string locationContext in Game1.locationContextData.Keys)
            {
                var weather = Game1.netWorldState.Value.GetWeatherForLocation(locationContext);
                weather.Weather = "Sun";
                weather.IsRaining = false;
                weather.IsSnowing = false;
                weather.IsLightning = false;
                weather.IsDebrisWeather = false;
                weather.IsGreenRain = false;
            }
        }

        // Clear the local weather fields as well.
        Game1.isRaining = false;
        Game1.isSnowing = false;
        Game1.isLightning = false;
        Game1.isDebrisWeather = false;
        Game1.isGreenRain = false;
        Game1.debrisWeather?.Clear();
        Game1.windGust = 0f;
        WeatherDebris.globalWind = 0f;
        Game1.flashAlpha = 0f;
        Game1.screenGlow = false;
        Game1.screenGlowHold = false;
        Game1.updateWeatherIcon();
        // Rain music is stopped only if it is the current track; other music keeps playing.
        if (Game1.currentSong?.Name == "rain")
            Game1.changeMusicTrack("none");
    }

    /// <summary>
    /// The host is always counted as online. Dedicated and unclaimed farmhands are excluded. IDs
    /// are stored as strings so they compare ordinally with homestead owner IDs.
    /// </summary>
    private HashSet<string> GetOnlinePlayerIds()
    {
        HashSet<string> ids = new(StringComparer.Ordinal);
        if (Game1.MasterPlayer is not null)
            ids.Add(Game1.MasterPlayer.UniqueMultiplayerID.ToString());
        foreach (var farmer in Game1.getOnlineFarmers())
        {
            if (farmer is not null && !farmer.IsDedicatedPlayer && !farmer.isUnclaimedFarmhand)
                ids.Add(farmer.UniqueMultiplayerID.ToString());
        }
        return ids;
    }

    private string GetAdvancingHomesteadNames()
    {
        var ids = GetOnlinePlayerIds();
        var names = homesteads.GetAllHomesteads()
            .Where(homestead => ids.Contains(homesteads.GetOwnerId(homestead) ?? ""))
            .Select(homesteads.GetOwnerName)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // With no named online owners, the prompt and log fall back to a generic phrase instead of
        // an empty list.
        return names.Length == 0 ? "the online players" : string.Join(", ", names);
    }

    /// <summary>
    /// Null recipients broadcast to every player running this mod. The revision increments on each
    /// send, including per-peer replies, so every message in a session carries a distinct, higher
    /// revision.
    /// </summary>
    private void SendState(long[]? recipients = null, Guid responseTo = default)
    {
        if (!Context.IsMainPlayer)
            return;
        var multiplayer = helper.Multiplayer;
        var state = screens.Value;
        var message = new RepeatingDayState
        {
            IsActive = IsActive,
            LoopTotalDays = loopTotalDays,
            LoopDaysPlayed = loopDaysPlayed,
            SaveId = Game1.uniqueIDForThisGame,
            Session = state.Session,
            Revision = ++state.Revision,
            ResponseTo = responseTo
        };
        multiplayer.SendMessage(message, StateMessageType, new[] { helper.ModRegistry.ModID }, recipients);
    }

    private void SendState(long recipient) => SendState(new[] { recipient });

    /// <summary>
    /// For example, Name "Cabin" with uniqueName "Cabin123" gives "Cabin (Cabin123)", while a null
    /// uniqueName or one equal to Name gives just "Cabin".
    /// </summary>
    private static string? GetAutomateLocationKey(GameLocation location)
        => location.uniqueName.Value is null || location.uniqueName.Value == location.Name
            ? location.Name
            : $"{location.Name} ({location.uniqueName.Value})";
}
