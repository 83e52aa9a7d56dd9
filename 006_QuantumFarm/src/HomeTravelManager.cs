/*
 * Sells and runs a paired-doorway upgrade that links each player's main-farm plot with their
 * Homestead, plus the protected portal furniture inside farmhouses. A purchase stores a completion
 * day in the buyer's modData. A farmhand also sends that day to the host, and the host later swaps
 * it for an installed flag. The host also rebases deadlines whenever DaysPlayed moves
 * unexpectedly. Installed state drives tile swaps on the managed farm map and on each Homestead
 * map. Those swaps use closed and open tile copies captured once per Map instance, and they add
 * TouchAction markers that open a travel menu. Per-screen state tracks an in-progress portal move.
 * Four modData keys remember which porch a visitor entered a shared home from, so the exit warp
 * can be redirected back there.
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
using StardewValley.Locations;
using StardewValley.Network;
using StardewValley.Objects;
using StardewValley.Triggers;
using xTile;
using xTile.Layers;
using xTile.ObjectModel;
using xTile.Tiles;

namespace QuantumFarm;

/// <summary>Controls the opt-in kitchen doorway to a visitable Homestead.</summary>
internal sealed class HomeTravelManager
{
    /// <summary>
    /// Multiplayer message types; OnModMessageReceived dispatches on these, and only the host acts
    /// on them.
    /// </summary>
    private const string UpgradeRequestType = "DoorwayUpgradePurchased";
    private const string PortalMoveRequestType = "DoorwayPortalMove";
    /// <summary>
    /// Name registered as a game state query; UpgradeCondition negates it so the condition holds
    /// only while the player lacks the upgrade.
    /// </summary>
    private const string UpgradeQuery = "DORTATRO_QUANTUMFARM_HAS_DOORWAY_UPGRADE";
    private const string UpgradeAction = "dortatro.QuantumFarm_InstallDoorway";
    /// <summary>
    /// TouchAction value placed on Back tiles; exterior and return doorways append a space and the
    /// plot number to it.
    /// </summary>
    private const string PortalTouchAction = "dortatro.QuantumFarm_HomesteadPortal";
    /// <summary>
    /// Added to DaysPlayed at purchase: buying on day 10 stores completion day 12, and
    /// CompleteDueUpgrades installs it once DaysPlayed reaches 12.
    /// </summary>
    private const uint DoorwayBuildDays = 2;

    private readonly IModHelper helper;
    private readonly IMonitor monitor;
    private readonly HomesteadManager homesteadManager;
    private readonly TeleporterManager teleporterManager;
    private readonly ModConfig config;
    /// <summary>
    /// One PortalScreenState per split-screen player; the properties below read and write the
    /// current screen's copy.
    /// </summary>
    private readonly PerScreen<PortalScreenState> screens = new(() => new());
    private Texture2D? robinTexture;
    private Texture2D? portalFurnitureTexture;
    /// <summary>
    /// Last DaysPlayed the host reconciled deadlines against; null means no reconcile has happened
    /// since startup or ResetScreen.
    /// </summary>
    private uint? observedConstructionDay;

    /// <summary>
    /// Re-entry guard for EnsurePortalFurniture, set only for the duration of one host-side pass.
    /// </summary>
    private bool isEnsuringPortal
    {
        get => screens.Value.Ensuring;
        set => screens.Value.Ensuring = value;
    }
    private FarmHouse? movingPortalHome
    {
        get => screens.Value.Home;
        set => screens.Value.Home = value;
    }
    /// <summary>
    /// A non-null value means a portal-move session is active for this screen; CancelPortalMove
    /// clears all four move fields together.
    /// </summary>
    private Furniture? movingPortal
    {
        get => screens.Value.Portal;
        set => screens.Value.Portal = value;
    }
    private Point? movingPortalPreview
    {
        get => screens.Value.Preview;
        set => screens.Value.Preview = value;
    }
    private bool movingPortalPreviewValid
    {
        get => screens.Value.PreviewValid;
        set => screens.Value.PreviewValid = value;
    }

    /// <summary>
    /// Besides the current screen's state, this clears the shared tile caches, so the next refresh
    /// recaptures closed and open tiles from the maps as they then stand.
    /// </summary>
    internal void ResetScreen()
    {
        screens.Value = new();
        observedConstructionDay = null;
        exteriorMaps.Clear();
        homesteadReturnMaps.Clear();
    }

    /// <summary>
    /// Touch* fields record the home, portal and tile that last received a touch action, so
    /// UpdateLocalPortalTouchAction can skip rewriting an unchanged portal.
    /// </summary>
    private sealed class PortalScreenState
    {
        public bool Ensuring;
        public bool PreviewValid;
        public FarmHouse? Home;
        public FarmHouse? TouchHome;
        public Furniture? Portal;
        public Furniture? TouchPortal;
        public Point? Preview;
        public Vector2 TouchTile;
    }

    /// <summary>
    /// Farmhand-to-host payload; the host rejects it unless PlayerId equals the sender, SaveId
    /// matches this game and DoorwaySchedule accepts the days.
    /// </summary>
    private sealed class UpgradeRequest
    {
        public long PlayerId { get; set; }
        public uint CompletionDay { get; set; }
        public uint PurchaseDay { get; set; }
        public ulong SaveId { get; set; }
    }

    /// <summary>
    /// FromX/FromY locate the portal's current tile so the host can find it; X/Y are the
    /// destination tile, which the host re-validates.
    /// </summary>
    private sealed class PortalMoveRequest
    {
        public ulong SaveId { get; set; }
        public string? LocationName { get; set; }
        public int FromX { get; set; }
        public int FromY { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
    }

    /// <summary>
    /// All modData keys are prefixed with the mod ID so they cannot collide with other mods'
    /// entries.
    /// </summary>
    private string UpgradeKey => $"{helper.ModRegistry.ModID}/DoorwayUpgrade";
    private string UpgradeCompletionDayKey => $"{helper.ModRegistry.ModID}/DoorwayCompletionDay";
    private string PortalMarkerKey => $"{helper.ModRegistry.ModID}/ProtectedHomesteadPortal";
    private string PortalFurnitureItemId => $"{helper.ModRegistry.ModID}_HomesteadPortalFurniture";
    /// <summary>
    /// "(F)" marks a furniture item ID and "(BC)" a big craftable, matching the game's qualified
    /// item ID prefixes.
    /// </summary>
    private string PortalFurnitureQualifiedItemId => $"(F){PortalFurnitureItemId}";
    private string PortalFurnitureTextureAsset => $"Mods\\{helper.ModRegistry.ModID}\\HomesteadPortalFurniture";
    private string OriginLocationKey => $"{helper.ModRegistry.ModID}/HomeEntryLocation";
    private string OriginXKey => $"{helper.ModRegistry.ModID}/HomeEntryX";
    private string OriginYKey => $"{helper.ModRegistry.ModID}/HomeEntryY";
    private string EnteredHomeKey => $"{helper.ModRegistry.ModID}/EnteredHome";
    internal string UpgradeItemId => $"{helper.ModRegistry.ModID}_DoorwayUpgrade";
    internal string UpgradeQualifiedItemId => $"(BC){UpgradeItemId}";
    internal string UpgradeCondition => $"!{UpgradeQuery}";
    internal string UpgradePurchaseAction => UpgradeAction;

    /// <summary>
    /// Keyed by the Map instance, so a location that receives a new Map object gets a fresh capture
    /// instead of stale tiles.
    /// </summary>
    private readonly Dictionary<xTile.Map, ExteriorMapState> exteriorMaps = new();
    private readonly Dictionary<xTile.Map, HomesteadReturnMapState> homesteadReturnMaps = new();
    /// <summary>
    /// Reuses the teleporter price and clamps it at zero, so a negative configured price makes the
    /// doorway free rather than paying the buyer.
    /// </summary>
    private int DoorwayPrice => Math.Max(0, config.TeleporterPrice);

    public HomeTravelManager(IModHelper helper, IMonitor monitor, HomesteadManager homesteadManager, TeleporterManager teleporterManager, ModConfig config)
    {
        this.helper = helper;
        this.monitor = monitor;
        this.homesteadManager = homesteadManager;
        this.teleporterManager = teleporterManager;
        this.config = config;
    }

    /// <summary>
    /// Must run before any Back tile carrying PortalTouchAction is stepped on, or the game has no
    /// handler for it.
    /// </summary>
    public void RegisterDataActions()
    {
        StardewValley.GameStateQuery.Register(UpgradeQuery, this.HasUpgradeQuery);
        TriggerActionManager.RegisterAction(UpgradeAction, this.InstallUpgradeAction);
        GameLocation.RegisterTouchAction(PortalTouchAction, this.OnPortalTouched);
    }

    /// <summary>
    /// Adds the portal entry to Data/Furniture with its texture pointing at a mod asset name, then
    /// serves that asset from the packaged PNG with exclusive priority.
    /// </summary>
    public void InjectAssets(AssetRequestedEventArgs e)
    {
        if (e.NameWithoutLocale.IsEquivalentTo("Data/Furniture"))
        {
            e.Edit(asset =>
            {
                IDictionary<string, string> furniture = asset.AsDictionary<string, string>().Data;
                furniture[PortalFurnitureItemId] =
                    "Homestead Portal/painting/1 2/1 2/1/0/2/Homestead Portal/0/" +
                    $"{PortalFurnitureTextureAsset}/true";
            }, AssetEditPriority.Default);
            // The two asset names differ, so a Data/Furniture request never needs the texture
            // branch.
            return;
        }

        if (e.NameWithoutLocale.IsEquivalentTo(PortalFurnitureTextureAsset))
            e.LoadFrom(() => helper.ModContent.Load<Texture2D>("assets/kitchen-portal.png"), AssetLoadPriority.Exclusive);
    }

    /// <summary>
    /// Falls back to the local player when the query context carries none.
    /// </summary>
    private bool HasUpgradeQuery(string[] query, StardewValley.Delegates.GameStateQueryContext context)
        => HasUpgrade(context.Player ?? Game1.player);

    /// <summary>
    /// Only starts construction through BeginUpgrade, which keeps the two-day wait; the arguments
    /// are not read.
    /// </summary>
    private bool InstallUpgradeAction(string[] args, StardewValley.Delegates.TriggerActionContext context, out string error)
    {
        if (Game1.player is null)
        {
            error = "No local player is available for the doorway upgrade.";
            return false;
        }

        BeginUpgrade(Game1.player);
        error = null!;
        return true;
    }

    /// <summary>
    /// True only for a stored "true" in any letter case; a null player or a missing key gives
    /// false.
    /// </summary>
    public bool HasUpgrade(Farmer player)
        => player?.modData is { } modData && modData.TryGetValue(UpgradeKey, out string? value) &&
            string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Pending means a parsable completion day is stored and the installed flag is absent; callers
    /// should use completionDay only when this returns true.
    /// </summary>
    private bool IsUpgradePending(Farmer player, out uint completionDay)
    {
        completionDay = 0;
        return player?.modData is { } modData &&
            modData.TryGetValue(UpgradeCompletionDayKey, out string? value) &&
            uint.TryParse(value, out completionDay) &&
            !HasUpgrade(player);
    }

    /// <summary>Removes this mod's doorway purchase for one player.</summary>
    internal bool ResetUpgrade(Farmer player)
    {
        if (player?.modData is null)
            return false;

        bool removed = player.modData.Remove(UpgradeKey);
        removed |= player.modData.Remove(UpgradeCompletionDayKey);

        // Remove only this mod's portal.
        if (removed && GetPlayerHome(player) is { } home)
        {
            if (Context.IsMainPlayer)
            {
                foreach (var portal in home.furniture.Where(IsPortalFurniture).ToList())
                    home.furniture.Remove(portal);
            }

            ClearPortalTouchActions(home);
        }
        if (removed)
            RefreshExteriorDoorways();

        return removed;
    }

    /// <summary>
    /// Replaces the vanilla "Carpenter" tile action; returning true tells the caller the action was
    /// handled, and false lets vanilla run. The clock is reconciled first so the pending message
    /// uses a rebased deadline.
    /// </summary>
    internal bool TryOpenRobinCarpenterMenu(GameLocation location, string?[] action, Farmer player)
    {
        ReconcileConstructionClock();
        if (location is null || action is null || action.Length == 0 || !string.Equals(action[0], "Carpenter", StringComparison.Ordinal))
            return false;

        if (IsUpgradePending(player, out uint completionDay))
        {
            // Guards against unsigned underflow: completion day 12 on day 11 gives 1 and the
            // "tomorrow" message, while day 12 or later gives 0.
            uint remaining = completionDay > Game1.stats.DaysPlayed ? completionDay - Game1.stats.DaysPlayed : 0;
            Game1.drawObjectDialogue(remaining == 1
                ? "Robin is working on your paired outdoor Homestead entrances. They will be ready tomorrow."
                : $"Robin is working on your paired outdoor Homestead entrances. They will be ready in {remaining} days.");
            return true;
        }

        // Players who can't buy, or any ongoing Robin construction, get the untouched vanilla
        // menu.
        if (!CanInstallUpgrade(player) || Game1.IsThereABuildingUnderConstruction("Robin"))
            return false;

        // Mirror vanilla Robin's ordered actions.
        var options = new List<Response>
        {
            new("Shop", Game1.content.LoadString("Strings\\Locations:ScienceHouse_CarpenterMenu_Shop")),
        };
        // Present the Quantum upgrade from Robin's Upgrade category so players can choose it
        // like any other house upgrade, even after the third Farmhouse level.
        options.Add(new("Upgrade", Game1.content.LoadString(
            Game1.IsMasterGame ? "Strings\\Locations:ScienceHouse_CarpenterMenu_UpgradeHouse" : "Strings\\Locations:ScienceHouse_CarpenterMenu_UpgradeCabin")));
        // The community upgrade entry needs a host at house level 3 or higher with the Community
        // Center or Joja route finished, no Town upgrade counting down, and at least one of the
        // two upgrade mails not yet received.
        if (Game1.IsMasterGame && player.houseUpgradeLevel.Value >= 3)
        {
            if (Game1.MasterPlayer.mailReceived.Contains("ccIsComplete") ||
                Game1.MasterPlayer.mailReceived.Contains("JojaMember") ||
                Game1.MasterPlayer.hasCompletedCommunityCenter())
            {
                if (Game1.RequireLocation<StardewValley.Locations.Town>("Town").daysUntilCommunityUpgrade.Value <= 0 &&
                    (!Game1.MasterPlayer.mailReceived.Contains("pamHouseUpgrade") ||
                     !Game1.MasterPlayer.mailReceived.Contains("communityUpgradeShortcuts")))
                {
                    options.Add(new("CommunityUpgrade", Game1.content.LoadString("Strings\\Locations:ScienceHouse_CarpenterMenu_CommunityUpgrade")));
                }
            }
        }
        if (player.houseUpgradeLevel.Value >= 2)
            options.Add(new("Renovate", Game1.content.LoadString(Game1.IsMasterGame ? "Strings\\Locations:ScienceHouse_CarpenterMenu_RenovateHouse" : "Strings\\Locations:ScienceHouse_CarpenterMenu_RenovateCabin")));
        options.Add(new("Construct", Game1.content.LoadString("Strings\\Locations:ScienceHouse_CarpenterMenu_Construct")));
        options.Add(new("Leave", Game1.content.LoadString("Strings\\Locations:ScienceHouse_CarpenterMenu_Leave")));

        // "Upgrade" opens this mod's choice menu after the dialogue closes; every other answer
        // except Leave goes to vanilla as "carpenter_" plus the answer key.
        location.createQuestionDialogue(
            Game1.content.LoadString("Strings\\Locations:ScienceHouse_CarpenterMenu"),
            options.ToArray(),
            delegate(Farmer who, string answer)
            {
                if (answer == "Upgrade")
                    QueueAfterCurrentDialogue(delegate { OpenRobinUpgradeMenu(location); });
                else if (answer != "Leave")
                    location.answerDialogueAction("carpenter_" + answer, Array.Empty<string>());
            });
        monitor.Log($"Added the outdoor Homestead entrance to Robin's Upgrade House menu for {player.Name} (house level {player.houseUpgradeLevel.Value}).", LogLevel.Debug);
        return true;
    }

    /// <summary>
    /// Requires house level 1 or higher, no house upgrade in progress (daysUntilHouseUpgrade below
    /// zero), and neither a pending nor an installed doorway.
    /// </summary>
    private bool CanInstallUpgrade(Farmer? player)
        => player is not null && player.houseUpgradeLevel.Value >= 1 &&
            player.daysUntilHouseUpgrade.Value < 0 && !IsUpgradePending(player, out _) && !HasUpgrade(player);

    private void OpenRobinUpgradeMenu(GameLocation location)
    {
        Farmer player = Game1.player;
        var options = new List<Response>();
        // The standard upgrade is offered only below level 3; at level 3 the menu holds just the
        // doorway and Cancel.
        if (player.houseUpgradeLevel.Value < 3)
            options.Add(new("Standard", "Continue with the standard house upgrade"));
        options.Add(new("Quantum", $"Install paired outdoor Homestead entrances — {Utility.getNumberWithCommas(DoorwayPrice)}g"));
        options.Add(new("Cancel", "Cancel"));

        location.createQuestionDialogue(
            "Which house upgrade would you like?",
            options.ToArray(),
            delegate(Farmer who, string answer)
            {
                if (answer == "Standard")
                    QueueAfterCurrentDialogue(delegate { OpenStandardHouseUpgradeOffer(location, who); });
                else if (answer == "Quantum")
                    QueueAfterCurrentDialogue(delegate { OpenQuantumDoorwayOffer(location); });
            });
    }

    /// <summary>
    /// Chains onto any callback already queued, so that earlier callback still runs first and this
    /// action runs after it once the dialogue closes.
    /// </summary>
    private static void QueueAfterCurrentDialogue(Action action)
    {
        Game1.afterFadeFunction? previous = Game1.afterDialogues;
        Game1.afterDialogues = delegate
        {
            previous?.Invoke();
            action();
        };
    }

    private void OpenStandardHouseUpgradeOffer(GameLocation location, Farmer player)
    {
        // Prefers the location's own houseUpgradeOffer through reflection; the fallback text below
        // is used only when that method can't be found.
        IReflectedMethod? method = helper.Reflection.GetMethod(location, "houseUpgradeOffer", required: false);
        if (method is not null)
        {
            method.Invoke();
            return;
        }

        // Preserve Robin's dialogue availability even if the original method is unavailable.
        string? text = player.houseUpgradeLevel.Value switch
        {
            0 => Game1.content.LoadString("Strings\\Locations:ScienceHouse_Carpenter_UpgradeHouse1"),
            1 => Game1.content.LoadString("Strings\\Locations:ScienceHouse_Carpenter_UpgradeHouse2", "65,000", "100"),
            2 => Game1.content.LoadString("Strings\\Locations:ScienceHouse_Carpenter_UpgradeHouse3"),
            _ => null,
        };
        // At level 3 or higher there is no text, so nothing opens; the "upgrade" key lets the
        // location's answer handling process a Yes.
        if (text is not null)
            location.createQuestionDialogue(Game1.parseText(text), location.createYesNoResponses(), "upgrade");
    }

    private void OpenQuantumDoorwayOffer(GameLocation location)
    {
        string price = Utility.getNumberWithCommas(DoorwayPrice);
        location.createQuestionDialogue(
            $"Robin can cut paired entrances into the back cliff beside your farmhouse and the left side of your Homestead for {price}g. Construction takes two days. Install them?",
            location.createYesNoResponses(),
            delegate(Farmer who, string answer)
            {
                // Eligibility is checked again when the answer arrives, because the player may
                // have bought or started an upgrade while the dialogue was open.
                if (answer != "Yes" || !CanInstallUpgrade(who))
                    return;
                if (who.Money < DoorwayPrice)
                {
                    Game1.drawObjectDialogue(Game1.content.LoadString("Strings\\UI:NotEnoughMoney3"));
                    return;
                }

                // Money is taken before BeginUpgrade records the completion day.
                who.Money -= DoorwayPrice;
                BeginUpgrade(who);
            });
    }

    /// <summary>
    /// Acts only for the local player and only when neither an installed nor a pending doorway
    /// exists; reconciling first keeps the pending check consistent with rebased deadlines.
    /// </summary>
    public void BeginUpgrade(Farmer player)
    {
        ReconcileConstructionClock();
        if (!Context.IsWorldReady || player is null || player != Game1.player || HasUpgrade(player) || IsUpgradePending(player, out _))
            return;

        uint completionDay = Game1.stats.DaysPlayed + DoorwayBuildDays;
        player.modData[UpgradeCompletionDayKey] = completionDay.ToString();
        Game1.addHUDMessage(new HUDMessage("Robin started your paired outdoor Homestead entrances. They will be ready in two days.", HUDMessage.newQuest_type));

        // A farmhand's own modData write is not where the host looks, so the request carries the
        // completion day and purchase day for the host to validate and store.
        if (!Context.IsMainPlayer)
        {
            helper.Multiplayer.SendMessage(
                new UpgradeRequest
                {
                    PlayerId = player.UniqueMultiplayerID,
                    CompletionDay = completionDay,
                    SaveId = Game1.uniqueIDForThisGame,
                    PurchaseDay = Game1.stats.DaysPlayed
                },
                UpgradeRequestType,
                new[] { helper.ModRegistry.ModID },
                new[] { Game1.MasterPlayer.UniqueMultiplayerID });
        }
    }

    /// <summary>
    /// Host only. Replacing the pending key with the installed flag makes IsUpgradePending false,
    /// so later daily passes skip this player.
    /// </summary>
    public void InstallUpgrade(Farmer player)
    {
        if (!Context.IsWorldReady || !Context.IsMainPlayer || player is null || HasUpgrade(player))
            return;

        player.modData.Remove(UpgradeCompletionDayKey);
        player.modData[UpgradeKey] = "true";

        // Refreshes exterior doorways so the newly paid plot opens without waiting for a warp.
        RefreshKitchenDoorways();

        if (player == Game1.player)
            Game1.addHUDMessage(new HUDMessage("Robin finished your paired outdoor Homestead entrances.", HUDMessage.newQuest_type));

        // This does not claim or warp anyone in; it merely prepares stable doors and warp targets.
        if (Context.IsMainPlayer)
            homesteadManager.EnsurePlayerInfrastructure();
    }

    /// <summary>
    /// Installs every pending upgrade whose completion day is today or earlier. Grouping by
    /// multiplayer ID processes a farmer who appears more than once only once.
    /// </summary>
    public void CompleteDueUpgrades()
    {
        ReconcileConstructionClock();
        if (!Context.IsWorldReady || !Context.IsMainPlayer)
            return;

        // Complete each player at most once per daily pass.
        foreach (Farmer player in Game1.getAllFarmers().GroupBy(player => player.UniqueMultiplayerID).Select(group => group.First()))
        {
            if (IsUpgradePending(player, out uint completionDay) && Game1.stats.DaysPlayed >= completionDay)
                InstallUpgrade(player);
        }
    }

    /// <summary>
    /// Runs the rebase at most once per DaysPlayed value. On the first call, today is passed as the
    /// previous day, so the helper sees no clock movement.
    /// </summary>
    public void ReconcileConstructionClock()
    {
        if (!Context.IsWorldReady || !Context.IsMainPlayer)
            return;

        uint today = Game1.stats.DaysPlayed;
        if (observedConstructionDay is not null && observedConstructionDay == today)
            return;
        ReconcileConstructionClock(observedConstructionDay ?? today);
    }

    /// <summary>Rebases pending doorway deadlines after a day transition or startup.</summary>
    public void ReconcileConstructionClock(uint previousToday)
    {
        if (!Context.IsWorldReady || !Context.IsMainPlayer)
            return;

        uint today = Game1.stats.DaysPlayed;
        observedConstructionDay = today;
        foreach (Farmer player in Game1.getAllFarmers().GroupBy(player => player.UniqueMultiplayerID).Select(group => group.First()))
        {
            if (!IsUpgradePending(player, out uint completionDay))
                continue;
            uint reconciled = DoorwaySchedule.ReconcileCompletion(completionDay, previousToday, today, DoorwayBuildDays);
            if (reconciled == completionDay)
                continue;

            player.modData[UpgradeCompletionDayKey] = reconciled.ToString();
            monitor.Log($"Rebased {player.Name}'s Homestead doorway deadline from day {completionDay} to {reconciled} after the construction clock moved from {previousToday} to {today}.", LogLevel.Info);
        }
    }

    /// <summary>
    /// An upgrade item entering the local inventory is converted into a construction start and
    /// removed. Portal furniture is never allowed to stay in an inventory and is stripped the same
    /// way; ToList snapshots the matches before removal.
    /// </summary>
    public void OnInventoryChanged(object? sender, InventoryChangedEventArgs e)
    {
        if (!Context.IsWorldReady || !e.IsLocalPlayer)
            return;

        foreach (Item item in e.Added.Where(item => item?.QualifiedItemId == UpgradeQualifiedItemId).ToList())
        {
            BeginUpgrade(e.Player);
            e.Player.removeItemFromInventory(item);
        }

        foreach (Item item in e.Added.Where(item => item?.QualifiedItemId == PortalFurnitureQualifiedItemId).ToList())
        {
            e.Player.removeItemFromInventory(item);
            RefreshKitchenDoorways();
            monitor.Log("Returned a protected Homestead Portal to its farmhouse after it reached player inventory.", LogLevel.Warn);
        }
    }

    public void OnModMessageReceived(object? sender, ModMessageReceivedEventArgs e)
    {
        if (!Context.IsWorldReady || !Context.IsMainPlayer || e.FromModID != helper.ModRegistry.ModID)
            return;
        // The move request is honoured only when the sender is online, standing in the named
        // farmhouse, and a portal sits exactly at the reported From tile; TryMovePortal then
        // checks ownership and placement again.
        if (e.Type == PortalMoveRequestType)
        {
            var move = e.ReadAs<PortalMoveRequest>();
            var owner = Game1.getOnlineFarmers().FirstOrDefault(player => player.UniqueMultiplayerID == e.FromPlayerID);
            if (move.SaveId == Game1.uniqueIDForThisGame &&
                owner?.currentLocation is FarmHouse home && home.NameOrUniqueName == move.LocationName &&
                home.furniture.FirstOrDefault(item => IsPortalFurniture(item) && item.TileLocation == new Vector2(move.FromX, move.FromY)) is { } portal)
                TryMovePortal(home, portal, owner!, new Vector2(move.X, move.Y));
            return;
        }
        if (e.Type != UpgradeRequestType)
            return;

        var request = e.ReadAs<UpgradeRequest>();
        // Rejects a farmhand trying to start an upgrade on someone else's behalf.
        if (request.PlayerId != e.FromPlayerID)
        {
            monitor.Log($"Ignored a doorway-upgrade request for another player from {e.FromPlayerID}.", LogLevel.Warn);
            return;
        }

        var player = Game1.getAllFarmers().FirstOrDefault(candidate => candidate.UniqueMultiplayerID == request.PlayerId);
        // Drops duplicates, requests from another save, and day ranges DoorwaySchedule rejects; an
        // accepted request only records the pending day, and installation still waits for
        // CompleteDueUpgrades.
        if (player is null || HasUpgrade(player) || IsUpgradePending(player, out _) ||
            request.SaveId != Game1.uniqueIDForThisGame ||
            !DoorwaySchedule.IsValid(request.PurchaseDay, request.CompletionDay, Game1.stats.DaysPlayed))
        {
            return;
        }

        player.modData[UpgradeCompletionDayKey] = request.CompletionDay.ToString();
    }

    /// <summary>
    /// Handles only Homestead proxy buildings. A refused private visit still returns true, so the
    /// click is consumed and vanilla door handling does not run.
    /// </summary>
    public bool TryHandleDoor(Building building, Farmer who)
    {
        if (building is null || who is null)
            return false;

        if (homesteadManager.TryGetHomeProxyOwner(building, out var owner))
        {
            GameLocation? origin = building.GetParentLocation();
            if (!homesteadManager.CanVisit(origin, who))
            {
                Game1.addHUDMessage(new HUDMessage("This homestead is private.", HUDMessage.error_type));
                return true;
            }
            EnterSharedHome(building, owner, who);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Works in building-relative coordinates and accepts the door column from the door row down to
    /// the building's bottom edge. With the building at (10,5), door (2,3) and tilesHigh 4, tile
    /// (12,8) passes, while (12,9) gives y=4 and fails.
    /// </summary>
    public bool TryHandleDoorAction(Building building, Farmer who, Vector2 tileLocation)
    {
        if (!homesteadManager.TryGetHomeProxyOwner(building, out _))
            return false;

        int x = (int)tileLocation.X - building.tileX.Value;
        int y = (int)tileLocation.Y - building.tileY.Value;
        return x == building.humanDoor.X && y >= building.humanDoor.Y && y < building.tilesHigh.Value &&
            TryHandleDoor(building, who);
    }

    /// <summary>
    /// Clears every player's farmhouse portal: the host removes the furniture and every peer strips
    /// the portal touch markers. The exterior and Homestead doorway state is then rebuilt.
    /// </summary>
    public void RefreshKitchenDoorways()
    {
        if (!Context.IsWorldReady)
            return;

        foreach (var player in Game1.getAllFarmers().GroupBy(player => player.UniqueMultiplayerID).Select(group => group.First()))
        {
            if (GetPlayerHome(player) is not { } home)
                continue;

            if (Context.IsMainPlayer)
            {
                foreach (var portal in home.furniture.Where(IsPortalFurniture).ToList())
                    home.furniture.Remove(portal);
            }
            ClearPortalTouchActions(home);
        }
        RefreshExteriorDoorways();
    }

    /// <summary>Creates or validates the kitchen-placed portal in one farmhouse batch.</summary>
    internal void EnsurePortalFurniture(FarmHouse home, Farmer? owner = null)
    {
        if (!Context.IsWorldReady || isEnsuringPortal || home is null)
            return;

        if (!Context.IsMainPlayer)
        {
            UpdatePortalTouchAction(home, home.furniture.FirstOrDefault(IsPortalFurniture));
            return;
        }

        owner ??= home.owner;
        if (owner is null || !HasUpgrade(owner))
            return;

        // The finally block resets the guard even when placement returns early or throws, so later
        // calls aren't blocked.
        isEnsuringPortal = true;
        try
        {
            var existing = home.furniture.Where(IsPortalFurniture).ToList();
            Furniture? portal = existing.FirstOrDefault();
            foreach (Furniture duplicate in existing.Skip(1))
                home.furniture.Remove(duplicate);

            Point preferred = portal is null
                ? GetDefaultPortalPreference(home)
                : new Point((int)portal.TileLocation.X, (int)portal.TileLocation.Y);
            if (portal is null)
            {
                if (!TryFindSafeWallTile(home, preferred, null, out Point fallback))
                {
                    monitor.LogOnce($"Couldn't place {owner.Name}'s protected Homestead Portal because the farmhouse has no valid free wall tile.", LogLevel.Warn);
                    return;
                }

                portal = ItemRegistry.Create<Furniture>(PortalFurnitureQualifiedItemId);
                portal.InitializeAtTile(fallback.ToVector2());
                portal.modData[PortalMarkerKey] = "true";
                // Marked with the modData key and made non-removable; IsPortalFurniture also
                // recognises the marker if the item ID differs.
                portal.AllowLocalRemoval = false;
                home.furniture.Add(portal);
                monitor.Log($"Created {owner.Name}'s protected Homestead Portal at wall ({fallback.X}, {fallback.Y}).", LogLevel.Debug);
            }
            else
            {
                portal.InitializeAtTile(preferred.ToVector2());
                portal.modData[PortalMarkerKey] = "true";
                portal.AllowLocalRemoval = false;
                if (!IsValidWallTile(home, preferred, portal) &&
                    TryFindSafeWallTile(home, GetDefaultPortalPreference(home), portal, out Point safeWall))
                {
                    portal.InitializeAtTile(safeWall.ToVector2());
                    if (owner == Game1.player)
                        Game1.addHUDMessage(new HUDMessage("Your Homestead Portal moved to a safe wall after the house layout changed.", HUDMessage.newQuest_type));
                    monitor.Log($"Relocated {owner.Name}'s Homestead Portal to safe wall ({safeWall.X}, {safeWall.Y}).", LogLevel.Info);
                }
            }

            UpdatePortalTouchAction(home, portal);
        }
        finally
        {
            isEnsuringPortal = false;
        }
    }

    /// <summary>
    /// Matches either the mod's qualified item ID or the marker key, so a re-marked furniture piece
    /// also counts as a portal.
    /// </summary>
    internal bool IsPortalFurniture(Furniture? furniture)
        => furniture is not null &&
            (furniture.QualifiedItemId == PortalFurnitureQualifiedItemId || furniture.modData.ContainsKey(PortalMarkerKey));

    /// <summary>
    /// Aims three columns right of the kitchen standing spot, clamped to the map width. With the
    /// kitchen at (5,10) it uses x=8 and that column's wall top; if GetWallTopY returns negative, y
    /// becomes 6.
    /// </summary>
    private Point GetDefaultPortalPreference(FarmHouse home)
    {
        Point kitchen = home.getKitchenStandingSpot();
        int x = Math.Clamp(kitchen.X + 3, 0, home.Map.Layers[0].LayerWidth - 1);
        int wallTop = home.GetWallTopY(x, kitchen.Y);
        return new Point(x, wallTop >= 0 ? wallTop : Math.Max(0, kitchen.Y - 4));
    }

    /// <summary>
    /// Scans the whole map for valid walls and picks the smallest Manhattan distance to the
    /// preference, breaking ties by row and then by column. Around preference (8,6), candidates
    /// (7,6) and (9,6) tie, so (7,6) wins.
    /// </summary>
    private bool TryFindSafeWallTile(FarmHouse home, Point preferred, Furniture? portal, out Point result)
    {
        result = Point.Zero;
        if (home?.Map is null)
            return false;

        List<Point> candidates = new();
        for (int y = 0; y < home.Map.Layers[0].LayerHeight; y++)
        {
            for (int x = 0; x < home.Map.Layers[0].LayerWidth; x++)
            {
                var point = new Point(x, y);
                if (IsValidWallTile(home, point, portal))
                    candidates.Add(point);
            }
        }
        if (candidates.Count == 0)
            return false;

        result = candidates
            .OrderBy(candidate => Math.Abs(candidate.X - preferred.X) + Math.Abs(candidate.Y - preferred.Y))
            .ThenBy(candidate => candidate.Y)
            .ThenBy(candidate => candidate.X)
            .First();
        return true;
    }

    /// <summary>
    /// A placement needs two stacked wall tiles with the upper one at the wall's top row, no
    /// NoFurniture on the Back layer of either, and no overlap with non-portal furniture.
    /// ignoredPortal and every other portal are skipped in the overlap check.
    /// </summary>
    private bool IsValidWallTile(FarmHouse home, Point tile, Furniture? ignoredPortal)
    {
        if (home?.Map is null || tile.X < 0 || tile.Y < 0 || tile.X >= home.Map.Layers[0].LayerWidth ||
            tile.Y >= home.Map.Layers[0].LayerHeight || !home.isTileOnWall(tile.X, tile.Y) ||
            tile.Y + 1 >= home.Map.Layers[0].LayerHeight || !home.isTileOnWall(tile.X, tile.Y + 1) ||
            home.GetWallTopY(tile.X, tile.Y) != tile.Y ||
            home.doesTileHaveProperty(tile.X, tile.Y, "NoFurniture", "Back") is not null ||
            home.doesTileHaveProperty(tile.X, tile.Y + 1, "NoFurniture", "Back") is not null)
            return false;

        // Pixel footprint one tile wide and two tall, matching the portal's two-tile height.
        var footprint = new Rectangle(tile.X * Game1.tileSize, tile.Y * Game1.tileSize, Game1.tileSize, Game1.tileSize * 2);
        foreach (Furniture fixture in home.furniture)
        {
            if (fixture == ignoredPortal || IsPortalFurniture(fixture))
                continue;
            if (fixture.GetBoundingBox().Intersects(footprint))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Draws Robin on the managed main farm beside each plot whose doorway is still pending, using
    /// the local player's view of pending state.
    /// </summary>
    internal void DrawKitchenPortal(GameLocation location, SpriteBatch spriteBatch)
    {
        if (location is not Farm farm || spriteBatch is null || MainFarmManager.Instance?.IsActive(farm) != true)
            return;

        robinTexture ??= helper.GameContent.Load<Texture2D>("Characters/Robin");

        const int frameWidth = 16;
        const int frameHeight = 32;
        // Cycles 0,1,2,3 every 350 ms, and 3 is shown as frame 1, so the source x runs 0, 16, 32,
        // 16.
        int animationIndex = (int)(Game1.currentGameTime.TotalGameTime.TotalMilliseconds / 350) % 4;
        Rectangle sourceRectangle = new(
            (animationIndex == 3 ? 1 : animationIndex) * frameWidth,
            0,
            frameWidth,
            frameHeight);

        // Draw Robin at every doorway that is still under construction.
        foreach (Farmer player in Game1.getAllFarmers()
                     .Where(player => player is not null && !player.isUnclaimedFarmhand)
                     .GroupBy(player => player.UniqueMultiplayerID)
                     .Select(group => group.First()))
        {
            if (!IsUpgradePending(player, out _) || !MainFarmPlotAssignment.TryGet(player, out int plot))
                continue;

            // Robin stands at column 21.5 on the plot's row OffsetY(5, plot); layer depth grows
            // with that pixel row, with a floor of 0.001.
            int offsetY = ExteriorDoorwayLayout.OffsetY(5, plot);
            Vector2 tilePosition = new(21.5f * Game1.tileSize, offsetY * Game1.tileSize);
            Vector2 drawPosition = Game1.GlobalToLocal(Game1.viewport, tilePosition);
            float layerDepth = Math.Max(0.001f, (offsetY * Game1.tileSize) / 10000f);
            spriteBatch.Draw(
                texture: robinTexture,
                position: drawPosition,
                sourceRectangle: sourceRectangle,
                color: Color.White,
                rotation: 0f,
                origin: new Vector2(frameWidth / 2f, 32),
                scale: Game1.pixelZoom,
                effects: SpriteEffects.FlipHorizontally,
                layerDepth: layerDepth);
        }
    }

    /// <summary>
    /// Any portal furniture claims the interaction, even when no menu can open, so vanilla
    /// furniture handling never runs on it.
    /// </summary>
    internal bool TryHandlePortalAction(Furniture portal, Farmer who, bool justCheckingForActivity)
    {
        if (!IsPortalFurniture(portal))
            return false;
        if (justCheckingForActivity)
            return true;

        if (portal.Location is not FarmHouse home || who is null || !HasUpgrade(home.owner))
            return true;
        OpenKitchenDoorwayMenu(home, portal, who);
        return true;
    }

    /// <summary>
    /// On the main farm, the plot comes from the first positive number after the action name, or
    /// else from the touched row. In a Homestead, the plot comes from the owner's assignment and
    /// must be in range. In a farmhouse, the kitchen menu opens only if the owner has the upgrade
    /// and a portal exists.
    /// </summary>
    private void OnPortalTouched(GameLocation location, string[] action, Farmer who, Vector2 tile)
    {
        if (location is Farm farm && MainFarmManager.Instance?.IsActive(farm) == true)
        {
            int plot = action?.Skip(1).Select(value => int.TryParse(value, out int index) ? index : 0)
                .FirstOrDefault(value => value > 0) ?? 0;
            if (plot == 0)
                plot = ExteriorDoorwayLayout.GetPlot((int)tile.Y);
            Farmer? owner = GetPlotOwner(plot);
            if (who is not null && owner is not null && HasUpgrade(owner))
                OpenExteriorDoorwayMenu(who, plot);
            return;
        }

        if (homesteadManager.IsHomestead(location))
        {
            string ownerId = homesteadManager.GetOwnerId(location);
            Farmer? owner = Game1.getAllFarmers().FirstOrDefault(player => player.UniqueMultiplayerID.ToString() == ownerId);
            int plot = owner is not null && MainFarmPlotAssignment.TryGet(owner, out int assigned) ? assigned : 0;
            if (who is not null && plot is >= 1 and <= MainFarmManager.PlotCount && owner is not null && HasUpgrade(owner))
                OpenExteriorDoorwayMenu(who, plot);
            return;
        }

        if (location is not FarmHouse home || who is null || home.owner is null ||
            !HasUpgrade(home.owner) ||
            home.furniture.FirstOrDefault(IsPortalFurniture) is not { } portal)
        {
            return;
        }
        OpenKitchenDoorwayMenu(home, portal, who);
    }

    /// <summary>
    /// When this home is the current location, the result is recorded for change detection first.
    /// Then the old marker is removed and the marker is set on the first tile below the portal's
    /// wall.
    /// </summary>
    private void UpdatePortalTouchAction(FarmHouse home, Furniture? portal)
    {
        if (Game1.currentLocation == home)
        {
            screens.Value.TouchHome = home;
            screens.Value.TouchPortal = portal;
            screens.Value.TouchTile = portal?.TileLocation ?? Vector2.Zero;
        }

        ClearPortalTouchActions(home);
        if (home?.Map is null || portal is null)
            return;

        int x = (int)portal.TileLocation.X;
        int portalBottom = (int)portal.TileLocation.Y;
        if (x < 0 || x >= home.Map.Layers[0].LayerWidth ||
            portalBottom < 0 || portalBottom >= home.Map.Layers[0].LayerHeight)
            return;

        // Walks down while tiles stay on the same wall: a portal at row 3 on a wall covering rows
        // 3 and 4 ends with wallY 5, the floor row.
        int wallY = portalBottom;
        while (wallY < home.Map.Layers[0].LayerHeight &&
               home.isTileOnWall(x, wallY) &&
               home.GetWallTopY(x, wallY) == portalBottom)
            wallY++;
        if (wallY < 0 || wallY >= home.Map.Layers[0].LayerHeight)
            return;

        // Mark the first floor tile below the portal's wall so stepping on it opens the portal menu.
        if (home.Map.GetLayer("Back")?.Tiles[x, wallY] is not null)
            home.setTileProperty(x, wallY, "Back", "TouchAction", PortalTouchAction);
    }

    /// <summary>
    /// Removes only markers equal to the bare action name, which is the form farmhouse portal tiles
    /// carry.
    /// </summary>
    private void ClearPortalTouchActions(FarmHouse home)
    {
        if (home?.Map is null)
            return;

        for (int y = 0; y < home.Map.Layers[0].LayerHeight; y++)
        {
            for (int x = 0; x < home.Map.Layers[0].LayerWidth; x++)
            {
                if (home.doesTileHaveProperty(x, y, "TouchAction", "Back") == PortalTouchAction)
                    home.removeTileProperty(x, y, "Back", "TouchAction");
            }
        }
    }

    /// <summary>
    /// The move label reflects ownership, and the callback checks it again against the answering
    /// player. Each warp clears the remembered entrance first so the next house exit isn't
    /// redirected to an old porch.
    /// </summary>
    private void OpenKitchenDoorwayMenu(FarmHouse home, Furniture portal, Farmer who)
    {
        var ownedHomestead = homesteadManager.GetOwnedHomestead(who);
        string access = ownedHomestead is null ? "Unavailable" : homesteadManager.GetAccessLevel(ownedHomestead).ToString();
        Response[] options =
        {
            new("MyHomestead", "Home — your homestead"),
            new("Directory", "Directory — visit another"),
            new("MainFarm", "Farm — main farm"),
            new("Access", $"Access — {access}"),
            new("RelocatePortal", home.owner.UniqueMultiplayerID == who.UniqueMultiplayerID
                ? "Move — choose wall"
                : "Move — owner only"),
            new("Cancel", "Cancel")
        };

        Game1.currentLocation.createQuestionDialogue("Quantum doorway", options, delegate(Farmer player, string answer)
        {
            switch (answer)
            {
                case "MyHomestead":
                    QueueAfterCurrentDialogue(delegate
                    {
                        // This trip was chosen from the permanent doorway, so it takes precedence over stale data.
                        ClearRememberedEntrance(player);
                        teleporterManager.WarpToOwnedHomestead(player);
                    });
                    break;
                case "Directory":
                    QueueAfterCurrentDialogue(delegate
                    {
                        // The remembered entrance is cleared only if the directory invokes the
                        // callback, so closing the directory keeps it.
                        teleporterManager.OpenHomesteadDirectory(delegate { ClearRememberedEntrance(player); });
                    });
                    break;
                case "MainFarm":
                    QueueAfterCurrentDialogue(delegate
                    {
                        ClearRememberedEntrance(player);
                        teleporterManager.WarpToMainFarm();
                    });
                    break;
                case "Access":
                    QueueAfterCurrentDialogue(delegate { OpenAccessMenu(player); });
                    break;
                case "RelocatePortal":
                    if (home.owner.UniqueMultiplayerID == player.UniqueMultiplayerID)
                        QueueAfterCurrentDialogue(delegate { BeginPortalMove(home, portal); });
                    else
                        Game1.addHUDMessage(new HUDMessage("Only the homeowner can move this doorway.", HUDMessage.error_type));
                    break;
            }
        });
    }

    /// <summary>
    /// Starts a move session only for the homeowner standing in that home, and only if the portal
    /// is still in its furniture list.
    /// </summary>
    private void BeginPortalMove(FarmHouse home, Furniture portal)
    {
        if (!Context.IsWorldReady || home is null || portal is null || !home.furniture.Contains(portal) ||
            Game1.currentLocation != home || home.owner?.UniqueMultiplayerID != Game1.player.UniqueMultiplayerID)
            return;

        movingPortalHome = home;
        movingPortal = portal;
        movingPortalPreview = null;
        movingPortalPreviewValid = false;
        Game1.addHUDMessage(new HUDMessage("Choose a wall for the portal. Click to place; right-click or Escape to cancel.", HUDMessage.newQuest_type));
    }

    /// <summary>
    /// Returns true when the button was consumed. Leaving the home ends the session without
    /// consuming input. Cancel buttons end it, and a use or action button either confirms or, on an
    /// invalid wall, plays a sound and keeps the session open.
    /// </summary>
    public bool TryHandlePortalPlacementInput(ButtonPressedEventArgs e)
    {
        if (movingPortal is null)
            return false;
        if (Game1.currentLocation != movingPortalHome)
        {
            CancelPortalMove();
            return false;
        }

        if (e.Button == SButton.Escape || e.Button == SButton.ControllerB || e.Button == SButton.MouseRight)
        {
            helper.Input.Suppress(e.Button);
            CancelPortalMove();
            Game1.playSound("bigDeSelect");
            return true;
        }
        if (!e.Button.IsUseToolButton() && !e.Button.IsActionButton())
            return false;

        helper.Input.Suppress(e.Button);
        if (!TryGetPortalPlacement(movingPortalHome!, e.Cursor.GrabTile, movingPortal!, out var destination))
        {
            Game1.playSound("cancel");
            return true;
        }

        // The host moves the portal immediately. A farmhand sends a request and ends its session
        // without waiting, so a move the host refuses simply leaves the portal where it was.
        if (Context.IsMainPlayer)
            TryMovePortal(movingPortalHome!, movingPortal!, Game1.player, destination.ToVector2());
        else
        {
            helper.Multiplayer.SendMessage(
                new PortalMoveRequest
                {
                    SaveId = Game1.uniqueIDForThisGame,
                    LocationName = movingPortalHome!.NameOrUniqueName,
                    FromX = (int)movingPortal.TileLocation.X,
                    FromY = (int)movingPortal.TileLocation.Y,
                    X = destination.X,
                    Y = destination.Y
                },
                PortalMoveRequestType,
                new[] { helper.ModRegistry.ModID },
                new[] { Game1.MasterPlayer.UniqueMultiplayerID });
        }
        CancelPortalMove();
        Game1.playSound("dwop");
        return true;
    }

    /// <summary>
    /// Host-side gate shared by local moves and farmhand requests: the mover must own the home,
    /// stand in it, and target a valid wall. The protection flags and marker are reapplied after
    /// the move.
    /// </summary>
    private bool TryMovePortal(FarmHouse home, Furniture portal, Farmer player, Vector2 tile)
    {
        if (!Context.IsWorldReady || !Context.IsMainPlayer || home is null || portal is null || player is null ||
            home.owner?.UniqueMultiplayerID != player.UniqueMultiplayerID || player.currentLocation != home ||
            !home.furniture.Contains(portal) || !IsPortalFurniture(portal) ||
            !TryGetPortalPlacement(home, tile, portal, out Point destination))
        {
            return false;
        }

        portal.InitializeAtTile(destination.ToVector2());
        portal.AllowLocalRemoval = false;
        portal.modData[PortalMarkerKey] = "true";
        UpdatePortalTouchAction(home, portal);
        return true;
    }

    /// <summary>
    /// On the managed farm or a Homestead farm, it rebuilds exterior doorways. In a farmhouse, it
    /// rewrites the touch tile only when the home, portal or portal tile differ from the last
    /// recorded values.
    /// </summary>
    internal void UpdateLocalPortalTouchAction()
    {
        if (!Context.IsWorldReady)
            return;

        if (Game1.currentLocation is Farm farm &&
            (MainFarmManager.Instance?.IsActive(farm) == true || homesteadManager.IsHomestead(farm)))
        {
            RefreshExteriorDoorways();
            return;
        }

        if (Game1.currentLocation is not FarmHouse home)
            return;

        Furniture? portal = home.furniture.FirstOrDefault(IsPortalFurniture);
        if (screens.Value.TouchHome != home || screens.Value.TouchPortal != portal || screens.Value.TouchTile != (portal?.TileLocation ?? Vector2.Zero))
            UpdatePortalTouchAction(home, portal);
    }

    /// <summary>
    /// Recomputes the snapped candidate every frame from the cursor, then draws a tinted two-tile
    /// box, the portal texture and a 4-pixel border. The box is green when the placement is valid
    /// and red otherwise.
    /// </summary>
    public void OnRenderedPortalPlacement(object? sender, RenderedWorldEventArgs e)
    {
        if (movingPortal is null || Game1.currentLocation != movingPortalHome)
            return;

        Vector2 cursorTile = helper.Input.GetCursorPosition().GrabTile;
        movingPortalPreviewValid = TryGetPortalPlacement(movingPortalHome!, cursorTile, movingPortal, out Point candidate);
        movingPortalPreview = candidate;

        Rectangle tile = new(candidate.X * Game1.tileSize, candidate.Y * Game1.tileSize, Game1.tileSize, Game1.tileSize * 2);
        Rectangle screenTile = Game1.GlobalToLocal(Game1.viewport, tile);
        Color color = movingPortalPreviewValid ? Color.LimeGreen : Color.Red;
        e.SpriteBatch.Draw(Game1.staminaRect, screenTile, color * 0.25f);

        portalFurnitureTexture ??= helper.ModContent.Load<Texture2D>("assets/kitchen-portal.png");
        e.SpriteBatch.Draw(portalFurnitureTexture, screenTile, Color.White * 0.8f);
        e.SpriteBatch.Draw(Game1.staminaRect, new Rectangle(screenTile.X, screenTile.Y, screenTile.Width, 4), color);
        e.SpriteBatch.Draw(Game1.staminaRect, new Rectangle(screenTile.X, screenTile.Bottom - 4, screenTile.Width, 4), color);
        e.SpriteBatch.Draw(Game1.staminaRect, new Rectangle(screenTile.X, screenTile.Y, 4, screenTile.Height), color);
        e.SpriteBatch.Draw(Game1.staminaRect, new Rectangle(screenTile.Right - 4, screenTile.Y, 4, screenTile.Height), color);
    }

    /// <summary>
    /// Snaps the cursor to its column's wall top: a cursor at (6,4) with wall top 3 gives (6,3).
    /// candidate is set even on failure, so the preview has a tile to draw at.
    /// </summary>
    private bool TryGetPortalPlacement(FarmHouse home, Vector2 cursorTile, Furniture portal, out Point candidate)
    {
        int x = (int)cursorTile.X;
        int y = (int)cursorTile.Y;
        candidate = new Point(x, y);
        if (home?.Map is null || x < 0 || y < 0 || x >= home.Map.Layers[0].LayerWidth ||
            y >= home.Map.Layers[0].LayerHeight)
            return false;

        int wallTop = home.GetWallTopY(x, y);
        if (wallTop < 0)
            return false;

        candidate = new Point(x, wallTop);
        return IsValidWallTile(home, candidate, portal);
    }

    private void CancelPortalMove()
    {
        movingPortalHome = null;
        movingPortal = null;
        movingPortalPreview = null;
        movingPortalPreviewValid = false;
    }

    /// <summary>
    /// Any furniture change in any farmhouse triggers the full refresh, including changes made by
    /// this class.
    /// </summary>
    public void OnFurnitureListChanged(object? sender, FurnitureListChangedEventArgs e)
    {
        if (Context.IsWorldReady && e.Location is FarmHouse)
            RefreshKitchenDoorways();
    }

    /// <summary>Returns whether the item is this mod's protected portal furniture.</summary>
    internal bool IsProtectedPortalItem(Item? item)
        => item is Furniture furniture && IsPortalFurniture(furniture);

    /// <summary>Refreshes the doorways after the farmhouse layout changes.</summary>
    internal void OnFarmhouseLayoutChanged(FarmHouse? home)
    {
        if (Context.IsWorldReady && home?.owner is not null)
            RefreshKitchenDoorways();
    }

    /// <summary>
    /// Answer keys are enum names, so Cancel fails to parse and nothing is requested.
    /// </summary>
    private void OpenAccessMenu(Farmer who)
    {
        Response[] options =
        {
            new(HomesteadAccessLevel.Private.ToString(), "Private — owner only"),
            new(HomesteadAccessLevel.Visitors.ToString(), "Visitors — visit, but don't edit"),
            new(HomesteadAccessLevel.Communal.ToString(), "Communal — everyone may edit"),
            new("Cancel", "Cancel")
        };

        Game1.currentLocation.createQuestionDialogue("Who can use your homestead?", options, delegate(Farmer player, string answer)
        {
            if (Enum.TryParse(answer, ignoreCase: true, out HomesteadAccessLevel level))
                homesteadManager.RequestAccessLevel(player, level);
        });
    }

    /// <summary>
    /// Stores the origin and porch before the warp so the exit from the shared home can return
    /// there; if either the home or the origin can't be found, it only shows a message.
    /// </summary>
    private void EnterSharedHome(Building entrance, Farmer homeOwner, Farmer visitor)
    {
        FarmHouse? home = GetPlayerHome(homeOwner);
        GameLocation? origin = entrance.GetParentLocation() ?? visitor.currentLocation;
        if (home is null || origin is null)
        {
            Game1.addHUDMessage(new HUDMessage("The connected home interior couldn't be found.", HUDMessage.error_type));
            return;
        }

        Point porch = GetPorchTile(entrance);
        RememberEntrance(visitor, origin, porch, home);

        Point entry = home.getEntryLocation();
        monitor.Log($"Entering {homeOwner.Name}'s shared home '{home.NameOrUniqueName}' from '{origin.NameOrUniqueName}'.", LogLevel.Debug);
        Game1.warpFarmer(home.NameOrUniqueName, entry.X, entry.Y, false);
    }

    /// <summary>
    /// Captures the farm map once and then touches only plots whose desired state differs from
    /// state.Installed. Plots are 1-based and the array is 0-based, so plot 1 uses index 0.
    /// </summary>
    internal void RefreshExteriorDoorways()
    {
        if (!Context.IsWorldReady || Game1.getFarm() is not { } farm || MainFarmManager.Instance?.IsActive(farm) != true || farm.Map is null)
            return;

        if (!exteriorMaps.TryGetValue(farm.Map, out ExteriorMapState? state))
        {
            state = CaptureExteriorMapState(farm.Map);
            exteriorMaps[farm.Map] = state;
        }

        Farmer[] farmers = Game1.getAllFarmers().Where(player => player is not null && !player.isUnclaimedFarmhand)
            .GroupBy(player => player.UniqueMultiplayerID).Select(group => group.First()).ToArray();
        for (int plot = 1; plot <= MainFarmManager.PlotCount; plot++)
        {
            // Any owner of this plot who has paid keeps its doorway available;
            // every other plot's original cliff remains blocked.
            bool upgraded = farmers.Any(player => MainFarmPlotAssignment.TryGet(player, out int assigned) && assigned == plot && HasUpgrade(player));
            if (state.Installed[plot - 1] == upgraded)
                continue;
            ApplyExteriorDoorway(farm.Map, state, plot, upgraded);
            state.Installed[plot - 1] = upgraded;
        }
        RefreshHomesteadReturnDoorways(farmers);
    }

    /// <summary>
    /// Applies the same change-only pattern to each Homestead map, with a single installed flag per
    /// map.
    /// </summary>
    private void RefreshHomesteadReturnDoorways(Farmer[] farmers)
    {
        // Every Homestead has a reverse doorway. It is open only while its owner
        // has a main-farm plot and the upgrade.
        foreach (GameLocation homestead in homesteadManager.GetAllHomesteads())
        {
            if (homestead?.Map is null)
                continue;
            if (!homesteadReturnMaps.TryGetValue(homestead.Map, out HomesteadReturnMapState? state))
            {
                state = CaptureHomesteadReturnMapState(homestead.Map);
                homesteadReturnMaps[homestead.Map] = state;
            }

            string ownerId = homesteadManager.GetOwnerId(homestead);
            Farmer? owner = farmers.FirstOrDefault(player => player.UniqueMultiplayerID.ToString() == ownerId);
            bool upgraded = owner is not null && MainFarmPlotAssignment.TryGet(owner, out _) && HasUpgrade(owner);
            if (state.Installed == upgraded)
                continue;

            ApplyHomesteadReturnDoorway(homestead, state, upgraded);
            state.Installed = upgraded;
        }
    }

    /// <summary>
    /// Tile snapshots keyed by layer, x and y. Both dictionaries use the closed area's coordinates,
    /// so applying either set writes into the same region.
    /// </summary>
    private sealed class HomesteadReturnMapState
    {
        public bool Installed { get; set; }
        public Dictionary<(string, int, int), Tile> ClosedTiles { get; } = new();
        public Dictionary<(string, int, int), Tile> OpenTiles { get; } = new();
    }

    /// <summary>
    /// Captures a 5-by-8 block at columns 40–44, rows 0–7, from five layers. The open variant is
    /// read from columns 65–69 of the same rows. A missing layer throws instead of capturing a
    /// partial state.
    /// </summary>
    private static HomesteadReturnMapState CaptureHomesteadReturnMapState(xTile.Map map)
    {
        var state = new HomesteadReturnMapState();
        // Capture the closed wall and the open doorway variant authored further right.
        foreach (string layerId in new[] { "Back", "Buildings", "Paths", "Front", "AlwaysFront" })
        {
            Layer layer = map.GetLayer(layerId) ?? throw new InvalidOperationException($"Quantum Homestead is missing its {layerId} layer.");
            for (int y = 0; y < 8; y++)
            {
                for (int x = 0; x < 5; x++)
                {
                    int closedX = 40 + x;
                    int openedX = 65 + x;
                    state.ClosedTiles[(layerId, closedX, y)] = CloneTile(layer.Tiles[closedX, y], layer);
                    state.OpenTiles[(layerId, closedX, y)] = CloneTile(layer.Tiles[openedX, y], layer);
                }
            }
        }
        return state;
    }

    /// <summary>
    /// Back is among the swapped layers and (42,6) lies inside the block, so closing restores that
    /// tile's captured properties. Opening writes the marker onto the fresh clone, not onto the
    /// snapshot.
    /// </summary>
    private void ApplyHomesteadReturnDoorway(GameLocation homestead, HomesteadReturnMapState state, bool installed)
    {
        foreach (var tile in installed ? state.OpenTiles : state.ClosedTiles)
        {
            Layer layer = homestead.Map.GetLayer(tile.Key.Item1);
            layer.Tiles[tile.Key.Item2, tile.Key.Item3] = CloneTile(tile.Value, layer);
        }

        Tile? touchTile = homestead.Map.GetLayer("Back")?.Tiles[42, 6];
        if (touchTile is null)
            return;

        Farmer? owner = Game1.getAllFarmers().FirstOrDefault(player => player.UniqueMultiplayerID.ToString() == homesteadManager.GetOwnerId(homestead));
        int plot = owner is not null && MainFarmPlotAssignment.TryGet(owner, out int assignedPlot) ? assignedPlot : 0;
        // The marker is added only when the owner has a plot in range; without one, the doorway
        // opens visually but stepping there does nothing.
        if (installed && plot is >= 1 and <= MainFarmManager.PlotCount)
        {
            touchTile.Properties["TouchAction"] = $"{PortalTouchAction} {plot}";
            touchTile.Properties["NoSpawn"] = "All";
        }
    }

    /// <summary>
    /// For every plot, it captures four rows at OffsetY(slot, plot), columns 19–20, with the open
    /// variant from columns 30–31. Back is not captured, so the touch markers are managed
    /// separately in ApplyExteriorDoorway.
    /// </summary>
    private static ExteriorMapState CaptureExteriorMapState(xTile.Map map)
    {
        var state = new ExteriorMapState();
        foreach (string layerId in new[] { "Back2", "Back3", "Buildings" })
        {
            Layer layer = map.GetLayer(layerId) ?? throw new InvalidOperationException($"Quantum main farm is missing its {layerId} layer.");
            for (int plot = 1; plot <= MainFarmManager.PlotCount; plot++)
            {
                for (int slot = 0; slot < 4; slot++)
                {
                    int y = ExteriorDoorwayLayout.OffsetY(slot, plot);
                    // Every plot owns the same two-column wall slot.
                    for (int column = 0; column < 2; column++)
                    {
                        int closedX = 19 + column;
                        int openedX = 30 + column;
                        state.ClosedTiles[(layerId, closedX, y)] = CloneTile(layer.Tiles[closedX, y], layer);
                        state.OpenTiles[(layerId, closedX, y)] = CloneTile(layer.Tiles[openedX, y], layer);
                    }
                }
            }
        }
        return state;
    }

    private static void ApplyExteriorDoorway(xTile.Map map, ExteriorMapState state, int plot, bool installed)
    {
        // Filters the snapshots by the plot each row belongs to, so one plot's swap never rewrites
        // another plot's tiles.
        foreach ((var key, Tile tile) in installed
            ? state.OpenTiles.Where(pair => ExteriorDoorwayLayout.GetPlot(pair.Key.Item3) == plot)
            : state.ClosedTiles.Where(pair => ExteriorDoorwayLayout.GetPlot(pair.Key.Item3) == plot))
        {
            Layer layer = map.GetLayer(key.Item1);
            layer.Tiles[key.Item2, key.Item3] = CloneTile(tile, layer);
        }

        // This is the pair of Back tiles in front of the doorway.
        Layer? back = map.GetLayer("Back");
        // The marker row is slot 3 of the plot, the same row HasInstalledExteriorDoorway checks.
        int frontSlotY = ExteriorDoorwayLayout.OffsetY(3, plot);
        for (int x = 19; x <= 20; x++)
        {
            Tile? touchTile = back?.Tiles[x, frontSlotY];
            if (touchTile is null)
                continue;
            if (installed)
            {
                // Each doorway carries its own plot's marker on its Back floor tiles.
                touchTile.Properties["TouchAction"] = $"{PortalTouchAction} {plot}";
                touchTile.Properties["NoSpawn"] = "All";
            }
            else
            {
                // On closing, a marker is removed only if it names this plot, while NoSpawn is
                // cleared regardless.
                if (touchTile.Properties.TryGetValue("TouchAction", out PropertyValue? touchAction) &&
                    string.Equals(touchAction?.ToString(), $"{PortalTouchAction} {plot}", StringComparison.Ordinal))
                {
                    touchTile.Properties.Remove("TouchAction");
                }
                touchTile.Properties.Remove("NoSpawn");
            }
        }
    }

    /// <summary>
    /// A null source returns null, so an empty position stays empty after the swap.
    /// </summary>
    private static Tile CloneTile(Tile tile, Layer destinationLayer)
    {
        if (tile is null)
            return null!;
        // Clone rather than reusing a Tile instance from the source map. A reused tile keeps
        // its original layer, and a freshly constructed tile prevents BlendMode and index
        // state from leaking across maps.
        var clone = new StaticTile(destinationLayer, tile.TileSheet, tile.BlendMode, tile.TileIndex);
        foreach (var property in tile.Properties)
            clone.Properties[property.Key] = property.Value;
        return clone;
    }

    private Farmer? GetPlotOwner(int plot) =>
        MainFarmPlotAssignment.FindOwner(Game1.getAllFarmers(), plot);

    /// <summary>
    /// Reports the doorway as installed only when column 19 of the plot's marker row has this
    /// plot's marker and no Buildings tile there.
    /// </summary>
    internal bool HasInstalledExteriorDoorway(Farm farm, Farmer? owner)
    {
        if (farm?.Map is null || owner is null || MainFarmManager.Instance?.IsActive(farm) != true || !HasUpgrade(owner))
            return false;
        if (!MainFarmPlotAssignment.TryGet(owner, out int plot))
            return false;
        int offsetY = ExteriorDoorwayLayout.OffsetY(3, plot);
        string expected = $"{PortalTouchAction} {plot}";
        if (!string.Equals(farm.doesTileHaveProperty(19, offsetY, "TouchAction", "Back"), expected, StringComparison.Ordinal))
            return false;
        return farm.Map.GetLayer("Buildings")?.Tiles[19, offsetY] is null;
    }

    /// <summary>
    /// Same test for the Homestead side at (42,6), using the owner's plot number in the expected
    /// marker.
    /// </summary>
    internal bool HasInstalledHomesteadReturnDoorway(GameLocation? homestead, Farmer? owner)
    {
        if (homestead?.Map is null || owner is null || !homesteadManager.IsHomestead(homestead) || !HasUpgrade(owner))
            return false;
        if (!MainFarmPlotAssignment.TryGet(owner, out int plot))
            return false;
        string expected = $"{PortalTouchAction} {plot}";
        if (!string.Equals(homestead.doesTileHaveProperty(42, 6, "TouchAction", "Back"), expected, StringComparison.Ordinal))
            return false;
        return homestead.Map.GetLayer("Buildings")?.Tiles[42, 6] is null;
    }

    private void OpenExteriorDoorwayMenu(Farmer who, int mainFarmPlot)
    {
        // Halts the farmer before the menu opens; the destination options mirror the kitchen menu,
        // except that the main-farm option arrives at this plot's doorway.
        who.Halt();
        var ownedHomestead = homesteadManager.GetOwnedHomestead(who);
        string access = ownedHomestead is null ? "Unavailable" : homesteadManager.GetAccessLevel(ownedHomestead).ToString();
        Response[] options =
        {
            new("MyHomestead", "My Homestead"),
            new("Directory", "Another Homestead"),
            new("MainFarm", "Main Farm"),
            new("Access", $"Access — {access}"),
            new("Cancel", "Cancel")
        };

        Game1.currentLocation.createQuestionDialogue("Where would you like to go?", options, delegate(Farmer player, string answer)
        {
            switch (answer)
            {
                // Defer the actual map change until the current dialogue has closed.
                case "MyHomestead":
                    QueueAfterCurrentDialogue(delegate { teleporterManager.WarpToOwnedHomestead(player); });
                    break;
                case "Directory":
                    QueueAfterCurrentDialogue(delegate { teleporterManager.OpenHomesteadDirectory(null); });
                    break;
                case "MainFarm":
                    QueueAfterCurrentDialogue(delegate { WarpToMainFarmDoorway(player, mainFarmPlot); });
                    break;
                case "Access":
                    QueueAfterCurrentDialogue(delegate { OpenAccessMenu(player); });
                    break;
            }
        });
    }

    /// <summary>
    /// Clears the remembered entrance so a later exit isn't redirected, then warps to the plot's
    /// doorway arrival tile.
    /// </summary>
    private void WarpToMainFarmDoorway(Farmer who, int plot)
    {
        Point destination = ExteriorDoorwayLayout.GetMainFarmDoorwayArrival(plot);
        ClearRememberedEntrance(who);
        who.Halt();
        Game1.warpFarmer("Farm", destination.X, destination.Y, false);
    }

    /// <summary>
    /// Prefers the farmer's stored home location name and falls back to the game's own home lookup
    /// when that name is blank or isn't a FarmHouse.
    /// </summary>
    private static FarmHouse? GetPlayerHome(Farmer player)
    {
        if (player is null)
            return null;
        if (!string.IsNullOrWhiteSpace(player.homeLocation.Value) &&
            Game1.getLocationFromName(player.homeLocation.Value) is FarmHouse home)
            return home;
        return Utility.getHomeOfFarmer(player);
    }

    /// <summary>
    /// Runs before a warp and may rewrite the destination in place. Only door warps to a Farm are
    /// considered. A matching remembered record sends the player to the stored porch. Without one,
    /// exits from the player's own farmhouse go to their main-farm home arrival.
    /// </summary>
    internal void RedirectHomeExitBeforeWarp(ref LocationRequest? destination, ref int tileX, ref int tileY)
    {
        var player = Game1.player;
        if (player?.currentLocation is null || destination?.Location is not Farm ||
            !OwnedWarpPatcher.IsCurrentDoorRequest(destination, tileX, tileY))
            return;

        if (!player.modData.TryGetValue(EnteredHomeKey, out string? enteredHome) ||
            enteredHome != player.currentLocation.NameOrUniqueName ||
            !player.modData.TryGetValue(OriginLocationKey, out _))
        {
            // Fallback for exits from the player's own FarmHouse: go straight to that
            // player's main-farm plot when assigned. Other exits retain their own destination.
            if ((destination.Location == Game1.getFarm() || IsCanonicalHomeExteriorWarp(player.currentLocation, destination, tileX, tileY)) &&
                TryGetDefaultMainFarmHomeExit(player, player.currentLocation, out Point exteriorDestination))
            {
                destination = Game1.getLocationRequest("Farm");
                tileX = exteriorDestination.X;
                tileY = exteriorDestination.Y;
                ClearRememberedEntrance(player);
                monitor.Log($"Redirected {player.Name}'s canonical-home exit to main-farm plot {MainFarmManager.Instance!.GetPlotIndex(player)}.", LogLevel.Debug);
            }
            return;
        }

        if (!TryGetRememberedHomeExit(player, player.currentLocation, out GameLocation? origin, out Point porch))
        {
            monitor.Log("Couldn't redirect a shared-home exit because its remembered origin was invalid.", LogLevel.Warn);
            return;
        }

        destination = Game1.getLocationRequest(origin!.NameOrUniqueName);
        tileX = porch.X;
        tileY = porch.Y;
        monitor.Log($"Redirected {player.Name}'s shared-home exit directly to '{origin.NameOrUniqueName}'.", LogLevel.Debug);
    }

    /// <summary>
    /// A warp counts as the house's normal exit when a non-NPC warp in the farmhouse targets the
    /// same tile and the same location, matched by name or instance.
    /// </summary>
    internal bool IsCanonicalHomeExteriorWarp(GameLocation currentLocation, LocationRequest destination, int tileX, int tileY)
    {
        if (currentLocation is not FarmHouse home || destination?.Location is not Farm)
            return false;

        return home.warps.Any(warp =>
            !warp.npcOnly.Value &&
            warp.TargetX == tileX &&
            warp.TargetY == tileY &&
            (string.Equals(warp.TargetName, destination.Name, StringComparison.OrdinalIgnoreCase) ||
                Game1.getLocationFromName(warp.TargetName) == destination.Location));
    }

    /// <summary>
    /// Only the player's own farmhouse qualifies, matched by instance or by unique name, and only
    /// while the main farm manager is active.
    /// </summary>
    internal bool TryGetDefaultMainFarmHomeExit(Farmer? player, GameLocation? currentLocation, out Point destination)
    {
        destination = Point.Zero;
        if (player is null || currentLocation is not FarmHouse currentHome || MainFarmManager.Instance?.IsActive(null) != true)
            return false;

        FarmHouse? playerHome = GetPlayerHome(player);
        if (playerHome is null || (playerHome != currentHome &&
            !string.Equals(playerHome.NameOrUniqueName, currentHome.NameOrUniqueName, StringComparison.Ordinal)))
            return false;

        destination = MainFarmManager.Instance.GetHomeArrival(player);
        return true;
    }

    /// <summary>
    /// Entering a building from a Homestead or managed exterior farm remembers that porch. Leaving
    /// the remembered home for a Farm clears the record, while moving anywhere else keeps it.
    /// </summary>
    public void OnWarped(object? sender, WarpedEventArgs e)
    {
        if (!e.IsLocalPlayer)
            return;

        if (movingPortal is not null && e.NewLocation != movingPortalHome)
            CancelPortalMove();

        if (e.NewLocation is FarmHouse)
            RefreshKitchenDoorways();
        else if (e.NewLocation is Farm farm && (MainFarmManager.Instance?.IsActive(farm) == true))
            RefreshExteriorDoorways();

        if (e.OldLocation is Farm paired &&
            (homesteadManager.IsHomestead(paired) || (MainFarmManager.Instance?.IsManagedExterior(paired) ?? false)) &&
            paired.buildings.FirstOrDefault(building => building.GetIndoors() == e.NewLocation) is { } building)
            RememberEntrance(e.Player, paired, GetPorchTile(building), e.NewLocation);
        else if (e.Player.modData.TryGetValue(EnteredHomeKey, out string? enteredHome) &&
                 enteredHome == e.OldLocation.NameOrUniqueName)
        {
            // Only leaving the remembered home for a farm ends the remembered entrance.
            if (e.NewLocation is not Farm)
                return;
            ClearRememberedEntrance(e.Player);
        }
    }

    /// <summary>
    /// One tile below the human door: a building at (10,5) with its door at (2,3) gives (12,9).
    /// Without a door, it uses the tile below the building's bottom-left corner.
    /// </summary>
    private static Point GetPorchTile(Building building)
    {
        if (building.humanDoor.X < 0 || building.humanDoor.Y < 0)
            return new Point(building.tileX.Value, building.tileY.Value + building.tilesHigh.Value);
        return new Point(building.tileX.Value + building.humanDoor.X, building.tileY.Value + building.humanDoor.Y + 1);
    }

    private void RememberEntrance(Farmer player, GameLocation origin, Point porch, GameLocation home)
    {
        player.modData[OriginLocationKey] = origin.NameOrUniqueName;
        player.modData[OriginXKey] = porch.X.ToString();
        player.modData[OriginYKey] = porch.Y.ToString();
        player.modData[EnteredHomeKey] = home.NameOrUniqueName;
    }

    /// <summary>
    /// All four keys must be present and parsable, and the stored home must be this one. The origin
    /// must still resolve to a Homestead or managed exterior, or the record is treated as invalid.
    /// </summary>
    private bool TryGetRememberedHomeExit(Farmer player, GameLocation home, out GameLocation? origin, out Point porch)
    {
        origin = null;
        porch = Point.Zero;
        if (player is null || home is null ||
            !player.modData.TryGetValue(EnteredHomeKey, out string? enteredHome) ||
            !string.Equals(enteredHome, home.NameOrUniqueName, StringComparison.Ordinal) ||
            !player.modData.TryGetValue(OriginLocationKey, out string? originName) ||
            !int.TryParse(player.modData.TryGetValue(OriginXKey, out string? x) ? x : null, out int porchX) ||
            !int.TryParse(player.modData.TryGetValue(OriginYKey, out string? y) ? y : null, out int porchY))
            return false;

        origin = Game1.getLocationFromName(originName);
        if (!homesteadManager.IsHomestead(origin) && (MainFarmManager.Instance?.IsManagedExterior(origin) != true))
        {
            origin = null;
            return false;
        }

        porch = new Point(porchX, porchY);
        return true;
    }

    /// <summary>
    /// Writes the candidate record and runs the same check the exit uses, then removes all four
    /// keys and restores only those that existed before, leaving the player's modData exactly as it
    /// was.
    /// </summary>
    internal bool ValidateRememberedOvernightExit(Farmer player, FarmHouse home, GameLocation origin, Point porch)
    {
        // Validate a scratch copy so a sleep attempt cannot create, replace, or clear the player's real record.
        string[] keys = { OriginLocationKey, OriginXKey, OriginYKey, EnteredHomeKey };
        var original = keys.Where(player.modData.ContainsKey).ToDictionary(key => key, key => player.modData[key]);
        try
        {
            RememberEntrance(player, origin, porch, home);
            GameLocation? validatedOrigin;
            Point validatedPorch;
            return TryGetRememberedHomeExit(player, home, out validatedOrigin, out validatedPorch) &&
                string.Equals(validatedOrigin!.NameOrUniqueName, origin.NameOrUniqueName, StringComparison.Ordinal) &&
                validatedPorch == porch;
        }
        finally
        {
            foreach (string key in keys)
                player.modData.Remove(key);
            foreach ((string key, string value) in original)
                player.modData[key] = value;
        }
    }

    internal void ClearRememberedEntrance(Farmer player)
    {
        if (player is null)
            return;
        player.modData.Remove(OriginLocationKey);
        player.modData.Remove(OriginXKey);
        player.modData.Remove(OriginYKey);
        player.modData.Remove(EnteredHomeKey);
    }

    /// <summary>
    /// Installed starts all false, matching the captured closed tiles, so the first refresh swaps
    /// only the plots that should be open.
    /// </summary>
    private sealed class ExteriorMapState
    {
        public Dictionary<(string, int, int), Tile> ClosedTiles { get; } = new();
        public Dictionary<(string, int, int), Tile> OpenTiles { get; } = new();
        public bool[] Installed { get; } = new bool[MainFarmManager.PlotCount];
    }
}
