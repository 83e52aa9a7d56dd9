/*
 * Shows named ready-check rosters for multiplayer players, runs a host-timed end-of-night
 * countdown with rotating jokes, and labels farm buildings with their owners' names. The host
 * builds rosters from the game's ready-check state by reflection and answers farmhand requests by
 * mod message. Farmhands then accept only replies that match their current save, day, check and
 * request sequence. During the end-of-night save the host takes a snapshot of the shared morning
 * cycle, broadcasts it, and each screen advances its own level-up and shipping menus once the
 * snapshot says to force wake. All mutable state lives in a per-screen record that is reset on
 * save load, return to title and day start.
 */
using System.Reflection;
using HarmonyLib;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewModdingAPI.Utilities;
using StardewValley;
using StardewValley.BellsAndWhistles;
using StardewValley.Buildings;
using StardewValley.Locations;
using StardewValley.Menus;

namespace QuantumFarm
{
    /// <summary>
    /// The mod entry has to construct this class and then call ApplyPatches, because the static
    /// Harmony postfixes reach the instance only through the static field that ApplyPatches sets.
    /// </summary>
    internal sealed class MultiplayerOverlay
    {
        /// <summary>
        /// Set by ApplyPatches. It stays null until then, so both postfixes do nothing before the
        /// patches are registered, and a later call replaces the instance they use.
        /// </summary>
        private static MultiplayerOverlay patchedInstance = null;
        /// <summary>
        /// These message type strings are sent with the mod's own ID only, so any change must be
        /// made on host and farmhands alike or their messages stop matching.
        /// </summary>
        private const string RosterRequestType = "ReadyRosterRequest";
        private const string RosterResponseType = "ReadyRosterResponse";
        private const string MorningWakeStateType = "MorningWakeState";
        /// <summary>
        /// A made-up check name for the end-of-night phase. It never comes from a ReadyCheckDialog,
        /// so it keeps that phase apart from the game's own ready checks.
        /// </summary>
        private const string EndOfNightCheckName = "QuantumFarm/EndOfNight";
        /// <summary>
        /// The host resends the morning state at most once every 15 game ticks, measured with the
        /// tick counter passed into UpdateMorningWake.
        /// </summary>
        private const uint MorningStateBroadcastTicks = 15;
        private const int MorningAutoWakeSeconds = 30;
        private const int MorningJokeSeconds = 7;

        private readonly IModHelper helper;
        private readonly IMonitor monitor;
        private readonly HomesteadManager homesteadManager;
        private readonly ModConfig config;
        private readonly QuantumFarmClientConfig clientConfig;
        private readonly IReadOnlyList<string> dadJokes;

        /// <summary>
        /// These properties read and write the record for the current screen, so each split-screen
        /// player keeps its own roster and poll timer.
        /// </summary>
        private ReadyRosterMessage? latestRoster
        {
            get => this.screens.Value.Latest;
            set => this.screens.Value.Latest = value;
        }
        private uint lastRequestTick
        {
            get => this.screens.Value.LastRequestTick;
            set => this.screens.Value.LastRequestTick = value;
        }
        /// <summary>
        /// Per-screen state. A fresh ScreenRoster clears the cached roster, the poll tick, the
        /// reply tracker and the morning cycle all together.
        /// </summary>
        private readonly PerScreen<ScreenRoster> screens = new(() => new ScreenRoster());

        public MultiplayerOverlay(IModHelper helper, IMonitor monitor, HomesteadManager homesteadManager, ModConfig config, QuantumFarmClientConfig clientConfig)
        {
            this.helper = helper;
            this.monitor = monitor;
            this.homesteadManager = homesteadManager;
            this.config = config;
            this.clientConfig = clientConfig;
            this.dadJokes = this.LoadDadJokes();
            // Each of these events swaps in a new record for the screen that raises it, so a
            // roster or countdown from the last save or day never carries over.
            helper.Events.GameLoop.SaveLoaded += (_, _) => this.screens.Value = new ScreenRoster();
            helper.Events.GameLoop.ReturnedToTitle += (_, _) => this.screens.Value = new ScreenRoster();
            helper.Events.GameLoop.DayStarted += (_, _) => this.screens.Value = new ScreenRoster();
        }

        internal void ApplyPatches(Harmony harmony)
        {
            // Must happen before the patches, since the postfixes read this field as soon as the
            // game calls them.
            MultiplayerOverlay.patchedInstance = this;
            harmony.Patch(AccessTools.Method(typeof(SaveGameMenu), nameof(SaveGameMenu.update)), postfix: new HarmonyMethod(typeof(MultiplayerOverlay), nameof(MultiplayerOverlay.AfterSaveGameMenuUpdate)));
            harmony.Patch(AccessTools.Method(typeof(SaveGameMenu), nameof(SaveGameMenu.draw), new[] { typeof(SpriteBatch) }), postfix: new HarmonyMethod(typeof(MultiplayerOverlay), nameof(MultiplayerOverlay.AfterSaveGameMenuDraw)));
        }

        /// <summary>
        /// Runs after every SaveGameMenu update. It keeps the countdown and the end-of-night roster
        /// moving while the save menu is showing.
        /// </summary>
        private static void AfterSaveGameMenuUpdate()
        {
            var sync = Game1.newDaySync;
            // The four flags passed in are: end-of-night stuff is showing, a new-day sync exists,
            // the game is saving, and the sync has saved. CanUpdateFromSaveMenu decides from them
            // whether this postfix may drive the cycle.
            if (MultiplayerOverlay.patchedInstance == null || !MorningWakeCycle.CanUpdateFromSaveMenu(Game1.showingEndOfNightStuff, sync?.hasInstance() == true, Game1.game1?.IsSaving == true, sync?.hasSaved() == true))
                return;
            MultiplayerOverlay.patchedInstance.UpdateMorningWake((uint)Game1.ticks);
            // The end-of-night roster is rebuilt from local team status here and not requested
            // from the host, so it stays current on every screen during the save.
            MultiplayerOverlay.patchedInstance.latestRoster = MultiplayerOverlay.patchedInstance.BuildEndOfNightRoster();
        }

        /// <summary>
        /// Draws after the save menu so the countdown window sits on top of it.
        /// </summary>
        private static void AfterSaveGameMenuDraw(SpriteBatch b)
        {
            MultiplayerOverlay.patchedInstance?.DrawMorningWakeIfAvailable(b);
        }

        /// <summary>
        /// Per-tick driver for the morning cycle and the roster polling. It must be hooked to
        /// SMAPI's UpdateTicked event.
        /// </summary>
        public void OnUpdateTicked(object? sender, UpdateTickedEventArgs e)
        {
            if (!Context.IsWorldReady)
                return;

            // This runs before the ShowReadyRoster check, so forced advancement of overnight menus
            // still happens when the overlay is hidden.
            this.UpdateMorningWake(e.Ticks);

            if (!this.clientConfig.ShowReadyRoster)
                return;

            string? checkName = this.GetDisplayedCheckName();
            if (checkName == null)
                return;

            // The dialog text is rewritten on every tick, not only on each poll, because the
            // game's dialog can set its own message again between polls.
            if (this.latestRoster?.CheckName == checkName && Game1.activeClickableMenu is ReadyCheckDialog dialog)
                MultiplayerOverlay.ExpandVanillaReadyMessage(dialog, this.latestRoster);

            // The poll interval is never below 15 ticks. With ReadyRosterPollTicks 5 the wait is
            // still 15. The field starts at 0, so the first poll fires once e.Ticks reaches the
            // interval.
            if (e.Ticks - this.lastRequestTick < Math.Max(15, this.config.ReadyRosterPollTicks))
                return;
            this.lastRequestTick = e.Ticks;

            // The end-of-night roster needs no host round trip, since every client can read its
            // team's end-of-night status.
            if (checkName == MultiplayerOverlay.EndOfNightCheckName)
            {
                this.latestRoster = this.BuildEndOfNightRoster();
                return;
            }

            // The host reads the ready-check state directly. Farmhands must ask the host, and the
            // reply arrives later in OnModMessageReceived.
            if (Context.IsMainPlayer)
                this.latestRoster = this.BuildRoster(checkName);
            else
            {
                // Save ID and day let the host reject requests from another save or day. Session
                // and sequence come from the reply tracker so that the matching reply can be
                // accepted later.
                this.helper.Multiplayer.SendMessage(
                    new ReadyRosterRequest
                    {
                        CheckName = checkName,
                        SaveId = Game1.uniqueIDForThisGame,
                        Day = Game1.Date.TotalDays,
                        Session = this.screens.Value.Replies.Session,
                        Sequence = this.screens.Value.Replies.Request()
                    },
                    MultiplayerOverlay.RosterRequestType,
                    modIDs: new[] { this.helper.ModRegistry.ModID },
                    playerIDs: new[] { Game1.MasterPlayer.UniqueMultiplayerID });
            }
        }

        /// <summary>
        /// Handles three message types, each tied to a role: roster requests are served only by the
        /// host, and roster replies and morning state are accepted only by farmhands and only from
        /// the host.
        /// </summary>
        public void OnModMessageReceived(object? sender, ModMessageReceivedEventArgs e)
        {
            if (!Context.IsWorldReady || e.FromModID != this.helper.ModRegistry.ModID)
                return;

            if (Context.IsMainPlayer && e.Type == MultiplayerOverlay.RosterRequestType)
            {
                ReadyRosterRequest request = e.ReadAs<ReadyRosterRequest>();
                // A request is dropped unless it names the host's save and current day, has a
                // non-blank check name, and comes from a player who is online now.
                if (request.SaveId != Game1.uniqueIDForThisGame || request.Day != Game1.Date.TotalDays || string.IsNullOrWhiteSpace(request.CheckName) || !Game1.getOnlineFarmers().Any(farmer => farmer.UniqueMultiplayerID == e.FromPlayerID))
                    return;

                // The reply echoes the request's save, day, session and sequence, so the farmhand
                // can match it to its latest request. It is sent only to the player who asked.
                ReadyRosterMessage response = this.BuildRoster(request.CheckName);
                response.SaveId = request.SaveId;
                response.Day = request.Day;
                response.Session = request.Session;
                response.Sequence = request.Sequence;
                this.helper.Multiplayer.SendMessage(response, MultiplayerOverlay.RosterResponseType, modIDs: new[] { this.helper.ModRegistry.ModID }, playerIDs: new[] { e.FromPlayerID });
            }
            else if (!Context.IsMainPlayer && e.FromPlayerID == Game1.MasterPlayer.UniqueMultiplayerID && e.Type == MultiplayerOverlay.RosterResponseType)
            {
                ReadyRosterMessage response = e.ReadAs<ReadyRosterMessage>();
                // Kept only if it is still for the check this screen shows and the reply tracker
                // accepts its session and sequence. The tracker's rule decides which out-of-order
                // or older replies are dropped.
                if (response.SaveId == Game1.uniqueIDForThisGame && response.Day == Game1.Date.TotalDays && response.CheckName == this.GetDisplayedCheckName() && this.screens.Value.Replies.TryAccept(response.Session, response.Sequence))
                    this.latestRoster = response;
            }
            else if (!Context.IsMainPlayer && e.FromPlayerID == Game1.MasterPlayer.UniqueMultiplayerID && e.Type == MultiplayerOverlay.MorningWakeStateType)
            {
                MorningWakeStateMessage state = e.ReadAs<MorningWakeStateMessage>();
                // Morning state is stored only while this client is itself in the end-of-night
                // phase. Otherwise a late broadcast could start forced advancement outside that
                // phase.
                if (state.SaveId == Game1.uniqueIDForThisGame && state.Day == Game1.Date.TotalDays && Game1.showingEndOfNightStuff)
                {
                    bool hasLocalEndOfNightSync = Game1.newDaySync?.hasInstance() == true;
                    if (hasLocalEndOfNightSync)
                        this.screens.Value.MorningWake = state;
                }
            }
        }

        /// <summary>
        /// Draws the countdown only when the overlay is enabled, the end-of-night pseudo check is
        /// current, a roster and a wake state exist, and the save menu is the active menu.
        /// </summary>
        private void DrawMorningWakeIfAvailable(SpriteBatch batch)
        {
            if (!this.clientConfig.ShowReadyRoster)
                return;

            string? checkName = this.GetDisplayedCheckName();
            if (checkName != MultiplayerOverlay.EndOfNightCheckName)
                return;

            if (this.latestRoster?.CheckName == checkName && this.screens.Value.MorningWake != null && Game1.activeClickableMenu is SaveGameMenu)
                this.DrawMorningWakeWindow(batch, this.latestRoster, this.screens.Value.MorningWake);
        }

        /// <summary>
        /// The catalog must hold exactly 500 distinct, non-blank, trimmed lines. Any other count,
        /// or a load failure, falls back to a single built-in joke and logs an error. The list is
        /// never empty, so later indexing and Random.Next always have at least one entry.
        /// </summary>
        private IReadOnlyList<string> LoadDadJokes()
        {
            try
            {
                List<string> jokes = this.helper.ModContent.Load<List<string>>("assets/dad-jokes.json")
                    .Where(joke => !string.IsNullOrWhiteSpace(joke))
                    .Select(joke => joke.Trim())
                    .Distinct(StringComparer.Ordinal)
                    .ToList();
                if (jokes.Count == 500)
                    return jokes;
                this.monitor.Log($"The morning dad-joke catalog contains {jokes.Count} entries instead of 500; using a built-in fallback.", LogLevel.Error);
            }
            catch (Exception ex)
            {
                this.monitor.Log("Couldn't load the morning dad-joke catalog; using a built-in fallback.\n" + ex, LogLevel.Error);
            }
            // With this fallback, ValidateReadyReflection reports failure because the count is not
            // 500.
            return new[] { "Why did the scarecrow get promoted? He was outstanding in his field." };
        }

        /// <summary>
        /// Runs on every screen. The host owns the clock and publishes snapshots. Farmhands only
        /// use the last snapshot they received, and every screen acts on ForceWake.
        /// </summary>
        private void UpdateMorningWake(uint ticks)
        {
            ScreenRoster screen = this.screens.Value;
            // End of night means the end-of-night flag is set and a new-day sync exists. Either
            // one missing counts as daytime.
            bool endOfNight = Game1.showingEndOfNightStuff && Game1.newDaySync?.hasInstance() == true;
            if (!endOfNight)
            {
                // Resetting only when something is active avoids rebuilding the state on every
                // daytime tick.
                if (screen.MorningCycle.Active || screen.MorningWake != null)
                {
                    screen.MorningCycle.Reset();
                    screen.MorningWake = null;
                }
                return;
            }

            // The clock is Environment.TickCount64, in milliseconds of wall time. The countdown
            // therefore keeps running even when game ticks stall during saving.
            if (Context.IsMainPlayer)
            {
                long now = Environment.TickCount64;
                // The cycle starts on the first end-of-night tick, with a random joke index from 0
                // to the catalog count minus one.
                if (!screen.MorningCycle.Active)
                    screen.MorningCycle.Begin(now, System.Random.Shared.Next(this.dadJokes.Count));
                MorningWakeSnapshot snapshot = screen.MorningCycle.GetSnapshot(
                    now,
                    MultiplayerOverlay.MorningAutoWakeSeconds,
                    MultiplayerOverlay.MorningJokeSeconds,
                    this.dadJokes.Count);
                // The host rebuilds its own message on every tick, so it acts on ForceWake at
                // once, while farmhands see it with the next broadcast.
                screen.MorningWake = new MorningWakeStateMessage
                {
                    SaveId = Game1.uniqueIDForThisGame,
                    Day = Game1.Date.TotalDays,
                    SecondsRemaining = snapshot.SecondsRemaining,
                    JokeIndex = snapshot.JokeIndex,
                    ForceWake = snapshot.ForceWake
                };
                // A LastMorningBroadcastTick of 0 means no broadcast yet, so the first snapshot
                // goes out at once. After that it is sent every 15 ticks to all players running
                // this mod.
                if (ticks - screen.LastMorningBroadcastTick >= MultiplayerOverlay.MorningStateBroadcastTicks || screen.LastMorningBroadcastTick == 0)
                {
                    screen.LastMorningBroadcastTick = ticks;
                    this.helper.Multiplayer.SendMessage(
                        screen.MorningWake,
                        MultiplayerOverlay.MorningWakeStateType,
                        modIDs: new[] { this.helper.ModRegistry.ModID });
                }
            }

            if (screen.MorningWake?.ForceWake == true)
                this.AdvanceLocalEndOfNightMenu();
        }

        // The host owns the countdown, but every client advances its own modal UI.
        private void AdvanceLocalEndOfNightMenu()
        {
            // Does nothing unless the end-of-night flag is set and a menu is open. It is called
            // every tick while ForceWake holds, so each call moves only the menu that is open now.
            if (!Game1.showingEndOfNightStuff || Game1.activeClickableMenu == null)
                return;

            // Case order matters. The profession-chooser case must come before the plain
            // LevelUpMenu case, because the plain case would also match choosers and would only
            // click OK on them.
            switch (Game1.activeClickableMenu)
            {
                case LuckProfessionMenu professions:
                    professions.ConfirmForMorningWake();
                    break;
                case LevelUpMenu levelUp when levelUp.isActive && levelUp.isProfessionChooser:
                    this.SelectDefaultVanillaProfession(levelUp);
                    break;
                case LevelUpMenu levelUp when levelUp.isActive:
                    levelUp.okButtonClicked();
                    break;
                // Sets currentPage to -1 before simulating a click at the centre of the OK button,
                // so the click is handled with that page value whatever page was showing. It acts
                // only when the menu accepts input.
                case ShippingMenu shipping when shipping.CanReceiveInput():
                    shipping.currentPage = -1;
                    shipping.receiveLeftClick(shipping.okButton.bounds.Center.X, shipping.okButton.bounds.Center.Y, playSound: true);
                    break;
            }
        }

        /// <summary>
        /// Picks a profession by reflection on the menu's current skill and level fields, adds it
        /// if the player lacks it, then closes the chooser as if a choice had been made. Any
        /// exception is logged once and leaves the menu for the player.
        /// </summary>
        private void SelectDefaultVanillaProfession(LevelUpMenu menu)
        {
            try
            {
                int skill = Convert.ToInt32(MultiplayerOverlay.GetFieldValue(menu, "currentSkill"));
                int level = Convert.ToInt32(MultiplayerOverlay.GetFieldValue(menu, "currentLevel"));

                // At level 5 it picks skill*6. At other levels it picks skill*6+2 if the player
                // owns skill*6, otherwise skill*6+4. Example: skill 2 at level 10 with profession
                // 12 owned gives 14; without it, 16.
                int chosen = level == 5
                    ? skill * 6
                    : Game1.player.professions.Contains(skill * 6) ? skill * 6 + 2 : skill * 6 + 4;
                // The guard stops a duplicate entry, and a second application of the immediate
                // perk, when the profession is already owned.
                if (!Game1.player.professions.Contains(chosen))
                {
                    Game1.player.professions.Add(chosen);
                    menu.getImmediateProfessionPerk(chosen);
                }

                // These flags and RemoveLevelFromLevelList are set the way the menu's own choice
                // handling would leave it, so the queued level is consumed and the menu can move
                // on.
                menu.isActive = false;
                menu.informationUp = false;
                menu.isProfessionChooser = false;
                menu.RemoveLevelFromLevelList();
                this.monitor.Log($"Morning timeout selected the left-hand default profession {chosen} for {Game1.player.Name}.", LogLevel.Info);
            }
            catch (Exception exception)
            {
                this.monitor.LogOnce("Couldn't advance a timed-out profession menu; morning will wait for the player to choose.\n" + exception, LogLevel.Error);
            }
        }

        /// <summary>
        /// Labels only buildings on the current Farm whose pixel bounds touch the viewport, and it
        /// uses 64 pixels per tile throughout.
        /// </summary>
        public void OnRenderedWorld(object? sender, RenderedWorldEventArgs e)
        {
            if (!this.clientConfig.ShowHouseLabels || Game1.currentLocation is not Farm farm)
                return;

            var viewportBounds = new Rectangle(Game1.viewport.X, Game1.viewport.Y, Game1.viewport.Width, Game1.viewport.Height);
            foreach (Building building in farm.buildings)
            {
                // Width and height are at least one tile, so a building that reports zero size can
                // still intersect the viewport.
                Rectangle buildingBounds = new(building.tileX.Value * Game1.tileSize, building.tileY.Value * Game1.tileSize, Math.Max(1, building.tilesWide.Value) * Game1.tileSize, Math.Max(1, building.tilesHigh.Value) * Game1.tileSize);
                if (!buildingBounds.Intersects(viewportBounds))
                    continue;

                string? owner = null;
                bool isFarmhouse = string.Equals(building.buildingType.Value, "Farmhouse", StringComparison.OrdinalIgnoreCase);
                // The owner is taken from the first source that gives one: a homestead proxy
                // owner; then, for a non-managed building with a FarmHouse interior, the
                // homestead's owner name for a farmhouse on a homestead farm; then the house's
                // owner, a farmer whose home location is this house, or the building's owner ID.
                if (this.homesteadManager.TryGetHomeProxyOwner(building, out Farmer proxyOwner))
                    owner = proxyOwner.Name;
                else if (!(MainFarmManager.Instance?.IsManagedHome(building) ?? false)
                    && building.GetIndoors() is FarmHouse house)
                {
                    if (isFarmhouse && this.homesteadManager.IsHomestead(farm) && !string.IsNullOrWhiteSpace(this.homesteadManager.GetOwnerId(farm)))
                        owner = this.homesteadManager.GetOwnerName(farm);
                    else
                    {
                        Farmer? resolvedOwner = house.owner
                            ?? Game1.getAllFarmers().FirstOrDefault(farmer => farmer.homeLocation.Value == house.NameOrUniqueName)
                            ?? Game1.GetPlayer(building.owner.Value, false);
                        // A farmhouse with no owner found in any other way is labelled with the
                        // host's name. Other buildings without an owner get no label.
                        if (resolvedOwner == null && isFarmhouse)
                            resolvedOwner = Game1.MasterPlayer;
                        owner = resolvedOwner?.Name;
                    }
                }

                if (string.IsNullOrWhiteSpace(owner))
                    continue;

                // The label anchor sits on the centre of the door tile, one tile above it. With no
                // door it sits at the building's horizontal centre, three-quarters of a tile above
                // its top. Example: tileX 10, door X 3 gives 13.5 tiles, which is 864 pixels.
                float doorX = building.humanDoor.X >= 0 ? building.tileX.Value + building.humanDoor.X + 0.5f : building.tileX.Value + building.tilesWide.Value / 2f;
                float doorY = building.humanDoor.Y >= 0 ? building.tileY.Value + building.humanDoor.Y - 1f : building.tileY.Value - 0.75f;
                Vector2 worldCenter = new(doorX * Game1.tileSize, doorY * Game1.tileSize);
                // Converts world pixels to screen pixels so the label follows the camera.
                Vector2 labelCenter = Game1.GlobalToLocal(Game1.viewport, worldCenter);
                DrawWorldLabel(e.SpriteBatch, owner, labelCenter);
            }
        }

        /// <summary>
        /// Self-check for diagnostics. It needs the full 500-joke catalog and a readable
        /// ReadyChecks dictionary, and on the host every check in it must also expose the
        /// ReadyStates dictionary and the RequiredFarmers collection.
        /// </summary>
        internal bool ValidateReadyReflection(out string details)
        {
            if (this.dadJokes.Count != 500)
            {
                details = $"Morning wake catalog has {this.dadJokes.Count} jokes instead of 500.";
                return false;
            }
            if (MultiplayerOverlay.GetFieldValue(Game1.netReady, "ReadyChecks") is not System.Collections.IDictionary checks)
            {
                details = "ReadySynchronizer.ReadyChecks wasn't found or isn't a dictionary.";
                return false;
            }
            // Only the host checks the per-check fields, since farmhands never read them: their
            // rosters come from the host.
            if (Context.IsMainPlayer)
            {
                foreach (System.Collections.DictionaryEntry pair in checks)
                {
                    object check = pair.Value!;
                    if (MultiplayerOverlay.GetFieldValue(check, "ReadyStates") is not System.Collections.IDictionary ||
                        MultiplayerOverlay.GetFieldValue(check, "RequiredFarmers") is not System.Collections.IEnumerable)
                    {
                        details = $"Ready check '{pair.Key}' doesn't expose the expected host state collections.";
                        return false;
                    }
                }
            }
            details = $"Ready-check reflection and the 30-second/7-second morning cycle are valid; {checks.Count} active check(s), {this.dadJokes.Count} jokes.";
            return true;
        }

        /// <summary>
        /// Returns fixed descriptive values plus the live joke count. It reads no game state.
        /// </summary>
        internal IDictionary<string, string> DescribeMorningWakePolicy()
        {
            return new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["Authority"] = "Host",
                ["TimeoutSeconds"] = MorningAutoWakeSeconds.ToString(),
                ["JokeIntervalSeconds"] = MorningJokeSeconds.ToString(),
                ["JokeCount"] = this.dadJokes.Count.ToString(),
                ["SaveMenuClock"] = "GuardedPostfix",
                ["RenderSurface"] = "SaveGameMenuPostfix",
            };
        }

        /// <summary>
        /// An open ReadyCheckDialog takes priority. Without one, the end-of-night pseudo name
        /// applies when the world is ready and a new-day sync exists; otherwise there is no check
        /// and polling stops.
        /// </summary>
        private string? GetDisplayedCheckName()
        {
            if (Game1.activeClickableMenu is ReadyCheckDialog dialog)
                return dialog.checkName;
            return Context.IsWorldReady ? Game1.newDaySync?.hasInstance() == true ? MultiplayerOverlay.EndOfNightCheckName : null : null;
        }

        /// <summary>
        /// Host-side roster: online, non-dedicated farmers, narrowed to the check's required
        /// farmers when that set is not empty, sorted by name without regard to case, each marked
        /// ready only if its state is ready.
        /// </summary>
        private ReadyRosterMessage BuildRoster(string checkName)
        {
            IReadOnlyDictionary<long, bool> states = this.GetReadyStates(checkName);
            HashSet<long> required = this.GetRequiredFarmers(checkName);
            IEnumerable<Farmer> players = Game1.getOnlineFarmers().Where(farmer => !farmer.IsDedicatedPlayer);
            // An empty required set, for example when the check can't be read by reflection, means
            // no filter, so every online player is listed.
            if (required.Count > 0)
                players = players.Where(farmer => required.Contains(farmer.UniqueMultiplayerID));

            return new ReadyRosterMessage
            {
                CheckName = checkName,
                Title = MultiplayerOverlay.GetReadyTitle(checkName),
                Players = players
                    .OrderBy(farmer => farmer.Name, StringComparer.OrdinalIgnoreCase)
                    .Select(farmer =>
                    {
                        // A player with no entry in the states map counts as not ready.
                        bool ready = states.TryGetValue(farmer.UniqueMultiplayerID, out bool value) && value;
                        return new PlayerReadyRow
                        {
                            PlayerId = farmer.UniqueMultiplayerID,
                            Name = farmer.Name,
                            Ready = ready,
                            Status = MultiplayerOverlay.GetReadyStatus(checkName, ready)
                        };
                    })
                    .ToList()
            };
        }

        /// <summary>
        /// Built only from local team data, so any screen can call it without the host. A player
        /// counts as ready when they have any status text at all.
        /// </summary>
        private ReadyRosterMessage BuildEndOfNightRoster()
        {
            PlayerStatusList status = Game1.player.team.endOfNightStatus;
            return new ReadyRosterMessage
            {
                CheckName = MultiplayerOverlay.EndOfNightCheckName,
                Title = "Morning readiness",
                Players = Game1.getOnlineFarmers()
                    .Where(farmer => !farmer.IsDedicatedPlayer)
                    .OrderBy(farmer => farmer.Name, StringComparer.OrdinalIgnoreCase)
                    .Select(farmer =>
                    {
                        // When no status text is found the value stays empty, which makes the row
                        // not ready with the label "Waiting".
                        status.TryGetStatusText(farmer.UniqueMultiplayerID, out string currentStatus);
                        return new PlayerReadyRow
                        {
                            PlayerId = farmer.UniqueMultiplayerID,
                            Name = farmer.Name,
                            Ready = !string.IsNullOrEmpty(currentStatus),
                            Status = MultiplayerOverlay.GetEndOfNightStatus(currentStatus)
                        };
                    })
                    .ToList()
            };
        }

        private static string GetReadyTitle(string checkName)
            => checkName == "sleep" ? "Players sleeping" : "Player readiness";

        private static string GetReadyStatus(string checkName, bool ready)
            => checkName == "sleep" ? (ready ? "Sleeping" : "Awake") : (ready ? "Ready" : "Waiting");

        /// <summary>
        /// Maps the status keys the end-of-night list reports to display labels. Unknown keys and
        /// empty input show as "Waiting".
        /// </summary>
        private static string GetEndOfNightStatus(string status)
            => status switch
            {
                "sleep" => "Sleeping",
                "level" => "Level-up screen",
                "shipment" => "Shipping screen",
                "ready" => "Ready",
                _ => "Waiting"
            };

        /// <summary>
        /// Reads the check's private ReadyStates dictionary by reflection. A check or field that is
        /// missing gives an empty map, which marks everyone not ready.
        /// </summary>
        private Dictionary<long, bool> GetReadyStates(string checkName)
        {
            Dictionary<long, bool> result = new();
            object? readyCheck = this.GetReadyCheck(checkName);
            if (readyCheck == null)
                return result;

            if (MultiplayerOverlay.GetFieldValue(readyCheck, "ReadyStates") is System.Collections.IDictionary states)
            {
                foreach (System.Collections.DictionaryEntry entry in states)
                {
                    long playerId = Convert.ToInt64(entry.Key);
                    string? state = entry.Value?.ToString();
                    // Compares the state's ToString text, so both "Ready" and "Locked" count as
                    // ready and every other value counts as not ready.
                    result[playerId] = state == "Ready" || state == "Locked";
                }
            }
            return result;
        }

        /// <summary>
        /// Player IDs are converted with Convert.ToInt64. A check or field that is missing gives an
        /// empty set, which BuildRoster treats as no filter.
        /// </summary>
        private HashSet<long> GetRequiredFarmers(string checkName)
        {
            HashSet<long> result = new();
            object? readyCheck = this.GetReadyCheck(checkName);
            if (readyCheck != null && MultiplayerOverlay.GetFieldValue(readyCheck, "RequiredFarmers") is System.Collections.IEnumerable required)
            {
                foreach (object? id in required)
                    result.Add(Convert.ToInt64(id));
            }
            return result;
        }

        /// <summary>
        /// Looks up the named check in Game1.netReady's ReadyChecks field. A missing field gives
        /// null, and any exception is logged once and also gives null.
        /// </summary>
        private object? GetReadyCheck(string checkName)
        {
            try
            {
                if (MultiplayerOverlay.GetFieldValue(Game1.netReady, "ReadyChecks") is System.Collections.IDictionary checks)
                    return checks[checkName];
            }
            catch (Exception ex)
            {
                this.monitor.LogOnce("Couldn't inspect Stardew's ready-check roster; named readiness rows will be unavailable.\n" + ex, LogLevel.Error);
            }
            return null;
        }

        /// <summary>
        /// Walks up the base types because GetField does not return private fields declared on a
        /// base class. It gives null for a null instance or when no class in the chain has the
        /// field.
        /// </summary>
        private static object? GetFieldValue(object instance, string name)
        {
            for (Type? type = instance?.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo? field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (field != null)
                    return field.GetValue(instance);
            }
            return null;
        }

        // Keep the native checkName and buttons, then size/place the dialog and
        // its native cancel button from the roster.
        private static void ExpandVanillaReadyMessage(ReadyCheckDialog dialog, ReadyRosterMessage roster)
        {
            // The first line keeps the game's own "ready/required" count text, and each player's
            // line follows it, using the row's status or, failing that, "Ready"/"Waiting".
            int readyCount = Game1.netReady.GetNumberReady(dialog.checkName);
            int requiredCount = Game1.netReady.GetNumberRequired(dialog.checkName);
            var lines = new List<string> { Game1.content.LoadString("Strings\\UI:ReadyCheck", readyCount, requiredCount) };
            lines.AddRange(roster.Players.Select(player => player.Name + " — " + (player.Status ?? (player.Ready ? "Ready" : "Waiting"))));
            string message = string.Join(Environment.NewLine, lines);
            MultiplayerOverlay.SetFieldValue(dialog, "message", message);

            Vector2 measured = Game1.dialogueFont.MeasureString(message);
            // The dialog is capped at the UI width minus 64, and never below 320. Example: a
            // 1280-wide UI caps it at 1216, and a shorter message uses its measured width plus
            // both borders.
            int width = Math.Max(320, Game1.uiViewport.Width - 64);
            dialog.width = Math.Min(width, (int)measured.X + IClickableMenu.borderWidth * 2);
            // The extra 160 pixels leave room below the text for the buttons. The height never
            // exceeds the UI height minus 32.
            dialog.height = Math.Min(Game1.uiViewport.Height - 32, (int)measured.Y + IClickableMenu.borderWidth * 2 + 160);
            dialog.xPositionOnScreen = (Game1.uiViewport.Width - dialog.width) / 2;
            dialog.yPositionOnScreen = (Game1.uiViewport.Height - dialog.height) / 2;
            // The cancel button is moved to the bottom-right corner of the resized dialog so it
            // stays inside the new bounds.
            dialog.cancelButton.setPosition(
                dialog.xPositionOnScreen + dialog.width - IClickableMenu.borderWidth - IClickableMenu.spaceToClearSideBorder - 64,
                dialog.yPositionOnScreen + dialog.height - IClickableMenu.borderWidth - IClickableMenu.spaceToClearTopBorder + 21);
        }

        /// <summary>
        /// Walks the base types like GetFieldValue. If no class has the field, nothing happens.
        /// </summary>
        private static void SetFieldValue(object instance, string name, object? value)
        {
            for (Type? type = instance?.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo? field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (field != null)
                {
                    field.SetValue(instance, value);
                    return;
                }
            }
        }

        /// <summary>
        /// Lays out the countdown title, subtitle, a joke panel and a two-column name/status table,
        /// all centred in the UI viewport.
        /// </summary>
        private void DrawMorningWakeWindow(SpriteBatch batch, ReadyRosterMessage roster, MorningWakeStateMessage wake)
        {
            IReadOnlyList<PlayerReadyRow> players = roster.Players;
            int width = Math.Min(960, Game1.uiViewport.Width - 48);
            string title = wake.ForceWake ? "Waking everyone up…" : $"Morning starts in {wake.SecondsRemaining}s";
            string subtitle = wake.ForceWake
                ? "Advancing unattended overnight screens. Saving may still take a moment."
                : "After the countdown, unattended overnight screens advance automatically.";
            // The clamp keeps the host's joke index in range when this client's catalog is
            // smaller. With the one-joke fallback, every index shows joke 0.
            string joke = this.dadJokes[Math.Clamp(wake.JokeIndex, 0, this.dadJokes.Count - 1)];
            const string jokeHeader = "TODAY'S DAD JOKE";
            int textWidth = width - 96;
            string wrappedJoke = Game1.parseText(joke, Game1.dialogueFont, textWidth);
            Vector2 jokeSize = Game1.dialogueFont.MeasureString(wrappedJoke);
            int jokeHeaderHeight = (int)Game1.smallFont.MeasureString(jokeHeader).Y;
            // Panel height is the header, the wrapped joke and fixed padding. Example: a 20-pixel
            // header and an 80-pixel joke give 24+20+8+80+24 = 156.
            int jokePanelHeight = 24 + jokeHeaderHeight + 8 + (int)jokeSize.Y + 24;
            // The 148 pixels cover title, subtitle and margins, and each player adds 30. Example:
            // a 156-pixel panel and 4 players give 148+156+120 = 424.
            int height = 148 + jokePanelHeight + players.Count * 30;
            int x = (Game1.uiViewport.Width - width) / 2;
            // The window is never placed closer than 24 pixels to the top, even when it is taller
            // than the viewport.
            int y = Math.Max(24, (Game1.uiViewport.Height - height) / 2);

            IClickableMenu.drawTextureBox(batch, x, y, width, height, Color.White);
            batch.DrawString(Game1.dialogueFont, title, new(x + (width - Game1.dialogueFont.MeasureString(title).X) / 2f, y + 20), Game1.textColor);
            batch.DrawString(Game1.smallFont, subtitle, new(x + (width - Game1.smallFont.MeasureString(subtitle).X) / 2f, y + 66), Game1.textColor);

            int jokeX = x + 24;
            int jokeY = y + 100;
            int jokeWidth = width - 48;
            // Two filled rectangles form the panel: a lighter 4-pixel border under a darker inner
            // fill.
            batch.Draw(Game1.staminaRect, new Rectangle(jokeX, jokeY, jokeWidth, jokePanelHeight), new Color(222, 169, 96));
            batch.Draw(Game1.staminaRect, new Rectangle(jokeX + 4, jokeY + 4, jokeWidth - 8, jokePanelHeight - 8), new Color(74, 43, 24));
            batch.DrawString(Game1.smallFont, jokeHeader, new(x + (width - Game1.smallFont.MeasureString(jokeHeader).X) / 2f, jokeY + 24), new Color(255, 210, 128));
            Vector2 jokePosition = new(x + (width - jokeSize.X) / 2f, jokeY + 24 + jokeHeaderHeight + 8);
            // A shadow offset by 2 pixels is drawn first so the light joke text stands out against
            // the panel.
            batch.DrawString(Game1.dialogueFont, wrappedJoke, jokePosition + new Vector2(2, 2), Color.Black * 0.7f);
            batch.DrawString(Game1.dialogueFont, wrappedJoke, jokePosition, new Color(255, 248, 220));

            // Names are right-aligned to 16 pixels left of the window's centre line, and statuses
            // start 16 pixels right of it, in green when ready and red otherwise.
            int tableX = x + width / 2;
            float barY = jokeY + jokePanelHeight + 20;
            for (int i = 0; i < players.Count; i++)
            {
                PlayerReadyRow player = players[i];
                int rowY = (int)barY + i * 30;
                Color status = player.Ready ? Color.ForestGreen : Color.Firebrick;
                string name = player.Name;
                string stateName = player.Status ?? (player.Ready ? "Ready" : "Waiting");
                Vector2 nameSize = Game1.smallFont.MeasureString(name);
                batch.DrawString(Game1.smallFont, name, new(tableX - 16 - nameSize.X, rowY), Game1.textColor);
                batch.DrawString(Game1.smallFont, stateName, new(tableX + 16, rowY), status);
            }
        }

        /// <summary>
        /// Draws text at 1.5× scale on a dark panel padded 8 pixels on each side and 3 pixels above
        /// and below, with a shadow offset by 3 pixels. The bottom of the text sits on the anchor
        /// point.
        /// </summary>
        private static void DrawWorldLabel(SpriteBatch batch, string text, Vector2 center)
        {
            Vector2 size = Game1.smallFont.MeasureString(text) * 1.5f;
            Vector2 position = new(center.X - size.X / 2f, center.Y - size.Y);
            Rectangle panel = new((int)position.X - 8, (int)position.Y - 3, (int)size.X + 16, (int)size.Y + 6);
            batch.Draw(Game1.staminaRect, panel, Color.Black * 0.68f);
            batch.DrawString(Game1.smallFont, text, position + new Vector2(3, 3), Color.Black * 0.8f, 0f, Vector2.Zero, 1.5f, SpriteEffects.None, 0f);
            batch.DrawString(Game1.smallFont, text, position, Color.White, 0f, Vector2.Zero, 1.5f, SpriteEffects.None, 0f);
        }

        /// <summary>
        /// Farmhand-to-host request. SaveId and Day scope it to one save and day, and Session and
        /// Sequence come back unchanged in the reply.
        /// </summary>
        private sealed class ReadyRosterRequest
        {
            public string CheckName { get; set; }
            public ulong SaveId { get; set; }
            public int Day { get; set; }
            public System.Guid Session { get; set; }
            public long Sequence { get; set; }
        }

        /// <summary>
        /// Roster sent from host to farmhand, and also kept locally as the displayed roster. Save,
        /// day, session and sequence are filled in only on replies to requests.
        /// </summary>
        private sealed class ReadyRosterMessage
        {
            public string CheckName { get; set; }
            public string Title { get; set; }
            public ulong SaveId { get; set; }
            public int Day { get; set; }
            public List<PlayerReadyRow> Players { get; set; } = new();
            public System.Guid Session { get; set; }
            public long Sequence { get; set; }
        }

        /// <summary>
        /// Host-to-farmhand morning snapshot. The host's own screens store it too, and every screen
        /// acts on ForceWake.
        /// </summary>
        private sealed class MorningWakeStateMessage
        {
            public ulong SaveId { get; set; }
            public int Day { get; set; }
            public int SecondsRemaining { get; set; }
            public int JokeIndex { get; set; }
            public bool ForceWake { get; set; }
        }

        /// <summary>
        /// Status holds a display label. When it is null, the views fall back to "Ready"/"Waiting"
        /// based on Ready.
        /// </summary>
        private sealed class PlayerReadyRow
        {
            public long PlayerId { get; set; }
            public string Name { get; set; }
            public bool Ready { get; set; }
            public string? Status { get; set; }
        }

        /// <summary>
        /// Mutable per-screen state. A whole new instance replaces it on each reset, so its fields
        /// are never cleared one by one.
        /// </summary>
        private sealed class ScreenRoster
        {
            public ReadyRosterMessage? Latest;
            public uint LastRequestTick;
            public readonly ClientReplySequence Replies = new();
            public readonly MorningWakeCycle MorningCycle = new();
            public uint LastMorningBroadcastTick;
            public MorningWakeStateMessage? MorningWake;
        }
    }
}
