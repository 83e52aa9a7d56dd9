/*
 * Links a stable on the main farm with a stable on the player's owned homestead so both carry the
 * same HorseId and owner marks, then keeps that shared horse beside the player. Placement runs in
 * stages: CapturePlacement snapshots a farm's buildings before a Robin build, and
 * CompletePlacement diffs against that snapshot to find the new stable. It then either links the
 * new stable to an existing one on the counterpart farm or queues a second placement, which
 * OnUpdateTicked opens once the player is free. Pending placement state is kept per split-screen
 * screen. Warps and day starts request a horse route, which only the host carries out, so
 * farmhands send it a mod message instead. ReconcilePairedStableOwnership repairs owners across
 * stables that share a HorseId, and the validation methods exercise these rules on a test save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Netcode;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewModdingAPI.Utilities;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.Characters;
using StardewValley.GameData.Buildings;
using StardewValley.Locations;
using StardewValley.Menus;
using StardewValley.Network;

namespace QuantumFarm;

/// <summary>Makes two player-owned stables behave as one logical horse home.</summary>
internal sealed class PairedStableManager
{
    /// <summary>
    /// Payload a farmhand sends to the host to ask that its horse be routed to a farm; it is read
    /// back with ReadAs in OnModMessageReceived.
    /// </summary>
    private sealed class RouteRequest
    {
        public long PlayerId { get; set; }
        public string LocationName { get; set; } = "";
    }

    /// <summary>
    /// Holds the shared horse id in "D" Guid format on each stable of a pair; FindPairedStable and
    /// the recovery check treat the key's presence as the mark of a paired stable.
    /// </summary>
    internal const string PairMarkerKey = "dortatro.QuantumFarm/PairedStable";
    /// <summary>
    /// Holds the owner's multiplayer id as a decimal string on each paired stable, so ownership can
    /// still be matched when the owner field differs.
    /// </summary>
    internal const string PairOwnerKey = "dortatro.QuantumFarm/PairedStableOwner";
    /// <summary>
    /// Set on the player's modData to the counterpart farm's name while a second placement is
    /// queued; ClearPendingPlacement removes it.
    /// </summary>
    internal const string SecondPlacementKey = "dortatro.QuantumFarm/PairedStableSecondPlacement";
    private const string RouteRequestType = "PairedStableRouteRequest";

    private readonly IModHelper helper;
    private readonly IMonitor monitor;
    private readonly HomesteadManager homesteads;
    /// <summary>
    /// Buildings present on each menu's target location before a stable build, keyed by menu and
    /// consumed by CompletePlacement.
    /// </summary>
    private Dictionary<CarpenterMenu, HashSet<Building>> placementSnapshots => this.placements.Value.Snapshots;
    /// <summary>
    /// Per-screen, so each split-screen player has their own queued placement;
    /// ClearPendingPlacement swaps in a fresh object, which resets every field and snapshot at
    /// once.
    /// </summary>
    private readonly PerScreen<PlacementState> placements = new(() => new PlacementState());
    /// <summary>
    /// Players already checked this session for an unpaired stable, so recovery is tried at most
    /// once per player until returning to title.
    /// </summary>
    private readonly PerScreen<HashSet<long>> recoveryOffered = new(() => new HashSet<long>());
    /// <summary>
    /// Null until OpenSecondPlacement shows the second menu; while it is null and a stable is
    /// queued, OnUpdateTicked waits to open it.
    /// </summary>
    private CarpenterMenu? pendingSecondMenu { get => this.placements.Value.Menu; set => this.placements.Value.Menu = value; }
    private Stable? pendingFirstStable { get => this.placements.Value.First; set => this.placements.Value.First = value; }
    private Farm? pendingSecondFarm { get => this.placements.Value.Farm; set => this.placements.Value.Farm = value; }
    /// <summary>
    /// Game tick when the second menu opened, used to give the menu a few ticks before cancellation
    /// is judged.
    /// </summary>
    private int pendingMenuOpenedTick { get => this.placements.Value.OpenedTick; set => this.placements.Value.OpenedTick = value; }

    private sealed class PlacementState
    {
        public CarpenterMenu? Menu;
        public Stable? First;
        public Farm? Farm;
        public int OpenedTick;
        public readonly Dictionary<CarpenterMenu, HashSet<Building>> Snapshots = new();
    }

    internal PairedStableManager(IModHelper helper, IMonitor monitor, HomesteadManager homesteads)
    {
        this.helper = helper;
        this.monitor = monitor;
        this.homesteads = homesteads;
    }

    /// <summary>
    /// Must run before the build so CompletePlacement can tell the new stable apart; non-stable
    /// blueprints and menus with no target location are ignored.
    /// </summary>
    internal void CapturePlacement(CarpenterMenu menu)
    {
        if (!PairedStableManager.IsStableBuild(menu) || menu.TargetLocation is null) return;
        this.placementSnapshots[menu] = menu.TargetLocation.buildings.ToHashSet();
    }

    /// <summary>
    /// Remove both consumes the snapshot and gates the method: without a snapshot, a finished build
    /// or a Farm target, nothing happens. The new stable is the first one on the farm that the
    /// snapshot lacks.
    /// </summary>
    internal void CompletePlacement(CarpenterMenu menu, bool wasBuilt)
    {
        if (!this.placementSnapshots.Remove(menu, out var before) || !wasBuilt || menu.TargetLocation is not Farm firstFarm) return;
        Stable? first = firstFarm.buildings.OfType<Stable>().FirstOrDefault(stable => !before.Contains(stable));
        if (first is null) return;
        first.owner.Value = Game1.player.UniqueMultiplayerID;
        // This build came from the queued second menu, so the two freshly started stables are
        // linked and their construction days are aligned.
        if (menu == this.pendingSecondMenu && this.pendingFirstStable is not null)
        {
            PairedStableManager.LinkPair(this.pendingFirstStable, first, Game1.player, true);
            this.ClearPendingPlacement();
            Game1.addHUDMessage(new HUDMessage("Robin started both linked stables. They share one horse.", HUDMessage.newQuest_type));
            return;
        }
        // Main farm maps to the player's owned homestead, and that homestead maps back to the main
        // farm; any other farm yields null.
        Farm? secondFarm = this.GetCounterpartFarm(firstFarm, Game1.player);
        if (secondFarm is null)
        {
            Game1.addHUDMessage(new HUDMessage("No owned homestead was available for the linked stable.", HUDMessage.error_type));
            return;
        }
        // The counterpart already has a stable of this player's, so it is reused as the pair's
        // second side and its construction is left unchanged.
        Stable? existingOwnerStable = PairedStableManager.FindOwnerStable(secondFarm, Game1.player.UniqueMultiplayerID);
        if (existingOwnerStable is not null)
        {
            PairedStableManager.LinkPair(first, existingOwnerStable, Game1.player, false);
            Game1.addHUDMessage(new HUDMessage("The new stable was linked to your existing stable and horse.", HUDMessage.newQuest_type));
            return;
        }
        // Otherwise the second placement is queued; OnUpdateTicked opens it once Robin's dialogue
        // and menu are gone.
        this.pendingFirstStable = first;
        this.pendingSecondFarm = secondFarm;
        Game1.player.modData[PairedStableManager.SecondPlacementKey] = secondFarm.NameOrUniqueName;
        this.monitor.Log($"Queued linked stable placement on {secondFarm.NameOrUniqueName} after Robin's first-build dialogue.", LogLevel.Debug);
    }

    private void OpenSecondPlacement()
    {
        // The queue may be stale after a world unload, so it is dropped rather than opening a menu
        // on a missing farm.
        if (this.pendingFirstStable is null || this.pendingSecondFarm is null || !Context.IsWorldReady)
        {
            this.ClearPendingPlacement();
            return;
        }
        CarpenterMenu second = new("Robin", this.pendingSecondFarm);
        if (!Game1.buildingData.TryGetValue("Stable", out BuildingData? stableData))
        {
            this.monitor.Log("Could not open linked stable placement because Data/Buildings has no Stable definition.", LogLevel.Error);
            Game1.addHUDMessage(new HUDMessage("Robin couldn't open the linked stable placement screen.", HUDMessage.error_type));
            this.ClearPendingPlacement();
            return;
        }
        // Only the Stable blueprint is offered, at index 0, so this menu cannot build anything
        // else.
        second.Blueprints.Clear();
        second.Blueprints.Add(new CarpenterMenu.BlueprintEntry(0, "Stable", stableData, null));
        second.SetNewActiveBlueprint(0);
        this.pendingSecondMenu = second;
        // Recorded before the menu becomes active; the cancel check stays false on elapsed time
        // until more than two ticks pass, for example opened at tick 100 it becomes true at tick
        // 103.
        this.pendingMenuOpenedTick = Game1.ticks;
        Game1.activeClickableMenu = second;
        second.setUpForBuildingPlacement();
        this.monitor.Log($"Opened linked stable placement on {this.pendingSecondFarm.NameOrUniqueName}.", LogLevel.Info);
        Game1.addHUDMessage(new HUDMessage($"Now place the linked stable on {this.pendingSecondFarm.DisplayName}.", HUDMessage.newQuest_type));
    }

    internal void OnUpdateTicked(object? sender, UpdateTickedEventArgs e)
    {
        // Does nothing unless a first stable and counterpart farm are queued.
        if (this.pendingFirstStable is null || this.pendingSecondFarm is null) return;
        if (this.pendingSecondMenu is null)
        {
            // The first argument marks that a placement is queued; the policy weighs whether
            // another menu is open and whether the player is free.
            if (PairedStablePlacementPolicy.ShouldOpenQueued(true, Game1.activeClickableMenu is not null, Context.IsPlayerFree))
                this.OpenSecondPlacement();
            return;
        }
        // The policy is told whether our menu is still the active one, whether it is in its
        // on-farm placement view, and whether the grace ticks have passed.
        bool shouldCancel = PairedStablePlacementPolicy.ShouldCancelActive(
            true,
            Game1.activeClickableMenu == this.pendingSecondMenu,
            this.pendingSecondMenu.onFarm,
            Game1.ticks > this.pendingMenuOpenedTick + 2);
        if (!shouldCancel) return;
        this.monitor.Log("Linked stable placement was cancelled before the Homestead stable was built.", LogLevel.Info);
        Game1.addHUDMessage(new HUDMessage("Linked stable placement was cancelled; the first stable remains under construction.", HUDMessage.error_type));
        this.ClearPendingPlacement();
    }

    internal void OnReturnedToTitle(object? sender, ReturnedToTitleEventArgs e)
    {
        // Also clears the recovery set so the next loaded save can offer recovery again.
        this.ClearPendingPlacement();
        this.recoveryOffered.Value.Clear();
    }

    private void ClearPendingPlacement()
    {
        // Game1.player can be null at the title screen, hence the null-conditional access.
        Game1.player?.modData.Remove(PairedStableManager.SecondPlacementKey);
        this.placements.Value = new();
    }

    private Farm? GetCounterpartFarm(Farm firstFarm, Farmer player)
    {
        // Placing on the main farm pairs with the homestead this player owns, which may be null
        // when they own none.
        if (firstFarm == Game1.getFarm())
            return this.homesteads.GetOwnedHomestead(player) as Farm;
        // Placing on a homestead pairs with the main farm only when that homestead is the player's
        // own.
        if (this.homesteads.IsHomestead(firstFarm) && this.homesteads.GetOwnedHomestead(player) == firstFarm)
            return Game1.getFarm();
        return null;
    }

    /// <summary>
    /// Writes one horse id, owner and marker set onto both stables. The id is the first's if
    /// non-empty, unless a live horse carries the second's: first A with no horse and second B with
    /// a horse gives B; both empty gives a new Guid.
    /// </summary>
    private static void LinkPair(Stable first, Stable second, Farmer owner, bool synchronizeConstruction)
    {
        Guid horseId = PairedStableManager.FindHorse(first.HorseId) is not null || first.HorseId != Guid.Empty
            ? first.HorseId
            : second.HorseId;
        if (PairedStableManager.FindHorse(second.HorseId) is not null) horseId = second.HorseId;
        if (horseId == Guid.Empty) horseId = Guid.NewGuid();
        // The larger remaining build time wins, for example 2 and 3 days give 3 on both sides.
        int daysLeft = Math.Max(first.daysOfConstructionLeft.Value, second.daysOfConstructionLeft.Value);
        foreach (Stable side in new[] { first, second })
        {
            side.HorseId = horseId;
            side.owner.Value = owner.UniqueMultiplayerID;
            if (synchronizeConstruction) side.daysOfConstructionLeft.Value = daysLeft;
            side.modData[PairedStableManager.PairMarkerKey] = horseId.ToString("D");
            side.modData[PairedStableManager.PairOwnerKey] = owner.UniqueMultiplayerID.ToString();
        }
        // An existing horse is given the pair's id and owner so FindHorse and ownership repair
        // agree with the stables.
        Horse? horse = PairedStableManager.FindHorse(horseId);
        if (horse is not null)
        {
            horse.HorseId = horseId;
            horse.ownerId.Value = owner.UniqueMultiplayerID;
        }
        // One builder entry per owner, pointing at the first stable's tile; a later synchronized
        // pair for the same owner overwrites it.
        if (synchronizeConstruction && daysLeft > 0)
        {
            string builderKey = $"Robin_{owner.UniqueMultiplayerID}_PairedStable";
            Game1.netWorldState.Value.Builders[builderKey] = new BuilderData(
                first.buildingType.Value, daysLeft, first.parentLocationName.Value, new Point(first.tileX.Value, first.tileY.Value), false);
        }
    }

    /// <summary>
    /// Host-only self-test on two stables that sit on opposite farms (main farm and the owner's
    /// homestead) and are both owned by ownerId. It links them with build times of 2 and 3 days,
    /// then checks ownership repair, the shared id, both marks, 3 days on each side and the builder
    /// entry. The stables always end finished, with the builder entry removed.
    /// </summary>
    internal bool ConfigurePairForValidation(Stable first, Stable second, long ownerId)
    {
        if (!Context.IsWorldReady || !Context.IsMainPlayer || first == second) return false;
        Farmer? owner = Game1.getAllFarmers().FirstOrDefault(farmer => farmer.UniqueMultiplayerID == ownerId);
        if (owner is null || first is null || second is null) return false;
        Farm main = Game1.getFarm();
        Farm? homestead = this.homesteads.GetOwnedHomestead(owner) as Farm;
        if (homestead is null
            || (!(main.buildings.Contains(first) && homestead.buildings.Contains(second))
                && !(main.buildings.Contains(second) && homestead.buildings.Contains(first)))
            || first.owner.Value != ownerId || second.owner.Value != ownerId) return false;

        first.daysOfConstructionLeft.Value = 2;
        second.daysOfConstructionLeft.Value = 3;
        PairedStableManager.LinkPair(first, second, owner, true);

        // The owner is cleared on purpose to prove reconciliation restores it; if it does not, the
        // owner is put back so the stable is not left ownerless.
        first.owner.Value = 0;
        bool singleOwnerRepairSucceeded = ReconcilePairedStableOwnership() > 0
            && first.owner.Value == ownerId && second.owner.Value == ownerId;
        if (!singleOwnerRepairSucceeded)
        {
            first.owner.Value = ownerId;
        }

        string builderKey = $"Robin_{ownerId}_PairedStable";
        bool firstConstructionPairSucceeded = singleOwnerRepairSucceeded
            && first.HorseId != Guid.Empty && first.HorseId == second.HorseId
            && first.daysOfConstructionLeft.Value == 3 && second.daysOfConstructionLeft.Value == 3
            && first.modData.GetValueOrDefault(PairedStableManager.PairMarkerKey) == first.HorseId.ToString("D")
            && second.modData.GetValueOrDefault(PairedStableManager.PairMarkerKey) == first.HorseId.ToString("D")
            && first.modData.GetValueOrDefault(PairedStableManager.PairOwnerKey) == ownerId.ToString()
            && second.modData.GetValueOrDefault(PairedStableManager.PairOwnerKey) == ownerId.ToString()
            && Game1.netWorldState.Value.Builders.ContainsKey(builderKey);
        // Cleanup runs whatever the result, so the test leaves two completed stables behind.
        first.daysOfConstructionLeft.Value = 0;
        second.daysOfConstructionLeft.Value = 0;
        Game1.netWorldState.Value.Builders.Remove(builderKey);
        return firstConstructionPairSucceeded;
    }

    /// <summary>
    /// Throws instead of returning false, so a misconfigured test save fails loudly; the result is
    /// the main-farm stable followed by the homestead stable.
    /// </summary>
    internal IList<Stable> EnsureFixturesForValidation(long playerId)
    {
        if (!Context.IsWorldReady || !Context.IsMainPlayer) throw new InvalidOperationException("Only the host may create stable fixtures on a disposable validation save.");
        Farmer owner = Game1.getAllFarmers().FirstOrDefault(farmer => farmer.UniqueMultiplayerID == playerId)
            ?? throw new InvalidOperationException("The stable fixture owner does not exist in this save.");
        Farm main = Game1.getFarm();
        if (GetCounterpartFarm(main, owner) is not { } homestead) throw new InvalidOperationException("The stable fixture owner has no assigned Homestead.");
        Stable mainStable = PairedStableFixtureSetup.Ensure(main, FindMainHome(main, playerId), owner);
        Stable homesteadStable = PairedStableFixtureSetup.Ensure(homestead, MainFarmManager.FindPlayerFarmhouse(homestead), owner);
        return new[] { mainStable, homesteadStable };
    }
    /// <summary>
    /// Passes only when both paired stables, found by their markers, sit beside the player's home
    /// on each farm.
    /// </summary>
    internal bool ValidateFixturePlacement(long playerId)
    {
        Farmer? owner = Game1.getAllFarmers().FirstOrDefault(farmer => farmer.UniqueMultiplayerID == playerId);
        Farm main = Game1.getFarm();
        Farm? homestead = owner is null ? null : GetCounterpartFarm(main, owner);
        return owner is not null && homestead is not null
            && PairedStableFixtureSetup.IsBesideHome(main, FindPairedStable(main, playerId), FindMainHome(main, playerId))
            && PairedStableFixtureSetup.IsBesideHome(homestead, FindPairedStable(homestead, playerId), MainFarmManager.FindPlayerFarmhouse(homestead));
    }

    /// <summary>
    /// Finds the main-farm farmhouse whose plot mark equals the player's assigned plot; a player
    /// without a plot gets null.
    /// </summary>
    private static Building? FindMainHome(Farm farm, long playerId)
    {
        Farmer? candidate = Game1.getAllFarmers().FirstOrDefault(farmer => farmer is not null && farmer.UniqueMultiplayerID == playerId);
        if (!MainFarmPlotAssignment.TryGet(candidate, out int plot)) return null;
        return farm.buildings.FirstOrDefault(building =>
            string.Equals(building.buildingType.Value, "Farmhouse", StringComparison.OrdinalIgnoreCase)
            && building.modData.GetValueOrDefault("dortatro.QuantumFarm/MainFarmPlot") == plot.ToString());
    }

    /// <summary>Routes the shared horse when the local player arrives on the main farm or their own homestead.</summary>
    internal void OnWarped(object? sender, WarpedEventArgs e)
    {
        // Mounted players already bring the horse, and only farm arrivals matter; recovery is
        // tried on any farm, before the ownership check.
        if (!e.IsLocalPlayer || e.Player.mount is not null || e.NewLocation is not Farm farm) return;
        this.TryQueueUnpairedStableRecovery(e.Player);
        if (farm != Game1.getFarm() && farm != this.homesteads.GetOwnedHomestead(e.Player)) return;
        if (!HorseRoutePolicy.ShouldRouteOnArrival(
            farm.NameOrUniqueName,
            e.Player.currentLocation?.NameOrUniqueName,
            e.Player.mount is not null,
            PairedStableManager.IsWithinFarmDomain(farm, e.OldLocation))) return;
        this.RequestRoute(e.Player, farm);
    }

    /// <summary>
    /// True for the farm itself, for the interior of any of its buildings, and for a farmhouse's
    /// cellar, so moving within one farm can be told apart from arriving from elsewhere.
    /// </summary>
    private static bool IsWithinFarmDomain(Farm farm, GameLocation? location)
    {
        if (farm is null || location is null) return false;
        if (farm == location) return true;
        return farm.buildings.Any(building =>
        {
            GameLocation? indoors = building.GetIndoors();
            return indoors == location || indoors is FarmHouse home && home.GetCellar() == location;
        });
    }

    internal void OnDayStarted(object? sender, DayStartedEventArgs e)
    {
        // The screen id and player are captured so the delayed callback, run 200 ms later, is
        // dropped if the active screen or player changed in the meantime.
        Farmer player = Game1.player;
        this.TryQueueUnpairedStableRecovery(player);
        int screen = Context.ScreenId;
        if (player.currentLocation is Farm farm)
            DelayedAction.functionAfterDelay(() => { if (Context.ScreenId == screen && Game1.player == player) this.RequestRoute(player, farm); }, 200);
    }

    private void TryQueueUnpairedStableRecovery(Farmer player)
    {
        // Skipped while a placement is already queued or once this player was checked this
        // session.
        if (!Context.IsWorldReady || player is null || this.pendingFirstStable is not null || this.recoveryOffered.Value.Contains(player.UniqueMultiplayerID)) return;
        Farm? main = Game1.getFarm();
        Farm? homestead = this.homesteads.GetOwnedHomestead(player) as Farm;
        if (main is null || homestead is null) return;
        // Marked before the candidates are examined, so a player with no candidate is not
        // rescanned on every warp.
        this.recoveryOffered.Value.Add(player.UniqueMultiplayerID);
        Stable[] candidates = main.buildings.OfType<Stable>().Concat(homestead.buildings.OfType<Stable>())
            .Where(stable => stable.owner.Value == player.UniqueMultiplayerID
                || stable.modData.GetValueOrDefault(PairedStableManager.PairOwnerKey) == player.UniqueMultiplayerID.ToString())
            .ToArray();
        // Recovery acts only when exactly one of the player's stables exists across both farms and
        // it carries no pair marker; zero, two, or one already paired leaves things alone.
        if (candidates.Length != 1 || candidates[0].modData.ContainsKey(PairedStableManager.PairMarkerKey)) return;

        this.pendingFirstStable = candidates[0];
        // The missing side goes on the opposite farm; the queued placement then runs through the
        // normal second-menu path.
        this.pendingSecondFarm = main.buildings.Contains(candidates[0]) ? homestead : main;
        player.modData[PairedStableManager.SecondPlacementKey] = this.pendingSecondFarm.NameOrUniqueName;
        this.monitor.Log($"Recovered an unpaired stable for {player.Name}; queued its linked placement on {this.pendingSecondFarm.NameOrUniqueName}.", LogLevel.Info);
        Game1.addHUDMessage(new HUDMessage("Your earlier stable is missing its linked counterpart. Finish placing it after the current menu closes; no second payment is required.", HUDMessage.newQuest_type));
    }

    private void RequestRoute(Farmer player, Farm farm)
    {
        // Routes only for the local player and only while the policy says this farm is still their
        // current destination.
        if (!Context.IsWorldReady || player != Game1.player
            || !HorseRoutePolicy.IsCurrentDestination(farm.NameOrUniqueName, player.currentLocation?.NameOrUniqueName, player.mount is not null)) return;
        if (Context.IsMainPlayer)
            this.RouteHorse(player.UniqueMultiplayerID, farm.NameOrUniqueName);
        else
            this.helper.Multiplayer.SendMessage(new RouteRequest { PlayerId = player.UniqueMultiplayerID, LocationName = farm.NameOrUniqueName }, PairedStableManager.RouteRequestType, new[] { this.helper.ModRegistry.ModID }, new[] { Game1.MasterPlayer.UniqueMultiplayerID });
    }

    internal void OnModMessageReceived(object? sender, ModMessageReceivedEventArgs e)
    {
        if (!Context.IsWorldReady || !Context.IsMainPlayer || e.FromModID != this.helper.ModRegistry.ModID || e.Type != PairedStableManager.RouteRequestType) return;
        RouteRequest request = e.ReadAs<RouteRequest>();
        // A request is honoured only for the sender's own player id, and the destination is
        // rechecked against the host's view of that player.
        if (request.PlayerId != e.FromPlayerID) return;
        Farmer? player = Game1.getOnlineFarmers().FirstOrDefault(farmer => farmer.UniqueMultiplayerID == e.FromPlayerID);
        if (player is null || !HorseRoutePolicy.IsCurrentDestination(request.LocationName, player.currentLocation?.NameOrUniqueName, player.mount is not null)) return;
        this.RouteHorse(request.PlayerId, request.LocationName);
    }

    /// <summary>
    /// Returns true only when the horse was moved. The destination must be the main farm or the
    /// player's own homestead, and the stable there must be paired and finished.
    /// </summary>
    internal bool RouteHorse(long playerId, string locationName)
    {
        if (!Context.IsWorldReady || !Context.IsMainPlayer) return false;
        Farmer? player = Game1.getAllFarmers().FirstOrDefault(farmer => farmer.UniqueMultiplayerID == playerId);
        if (player is null || player.mount is not null || Game1.getLocationFromName(locationName) is not Farm destination) return false;
        if (destination != Game1.getFarm() && destination != this.homesteads.GetOwnedHomestead(player)) return false;
        // Ownership is repaired first because FindPairedStable matches on the owner key.
        this.ReconcilePairedStableOwnership();
        Stable? stable = PairedStableManager.FindPairedStable(destination, playerId);
        if (stable is null || stable.isUnderConstruction()) return false;
        Horse? horse = PairedStableManager.FindHorse(stable.HorseId);
        // No horse with the stable's id exists anywhere, so the stable is asked to grab and return
        // its own horse.
        if (horse is null)
        {
            stable.grabHorse();
            horse = stable.getStableHorse();
        }
        // A ridden horse or one whose mutex is held is left where it is.
        if (horse is null || horse.rider is not null || horse.mutex.IsLocked()) return false;
        // The horse is warped onto the destination farm at tile zero, then the stable's grabHorse
        // call handles it there.
        Game1.warpCharacter(horse, destination, Vector2.Zero);
        stable.grabHorse();
        this.monitor.Log($"Routed {player.Name}'s shared horse to the paired stable on {destination.NameOrUniqueName}.", LogLevel.Debug);
        return true;
    }

    /// <summary>On the main-player host, repairs the owner of stables sharing one horse and of that horse.</summary>
    internal int ReconcilePairedStableOwnership()
    {
        // Only the host repairs ownership, and callers read zero as no repairs.
        if (!Context.IsWorldReady || !Context.IsMainPlayer) return 0;
        Farm? mainFarm = Game1.getFarm();
        if (mainFarm is null) return 0;
        // Every stable on every Farm location, paired with its farm, grouped by HorseId; only ids
        // shared by two or more stables are examined.
        var anchors = Game1.locations.OfType<Farm>()
            .SelectMany(farm => farm.buildings.OfType<Stable>().Select(stable => (stable, farm))).ToArray();
        int ownerRepairs = 0, horseRepairs = 0;
        foreach (var group in anchors.GroupBy(anchor => anchor.stable.HorseId).Where(group => group.Count() > 1))
        {
            var current = group.ToArray();
            // Each stable becomes an anchor with its horse id, owner, both marks, farm name,
            // whether it is the main farm, whether it is a homestead and that homestead's owner id
            // (empty otherwise); if the policy cannot settle an owner the group is skipped.
            if (!DalroVel.Shared.PairedStableIdentityPolicy.TryGetOwner(
                current.Select(anchor => { bool homestead = this.homesteads.IsHomestead(anchor.farm); return new DalroVel.Shared.PairedStableIdentityPolicy.Anchor(
                    anchor.stable.HorseId, anchor.stable.owner.Value,
                    anchor.stable.modData.GetValueOrDefault(PairedStableManager.PairMarkerKey),
                    anchor.stable.modData.GetValueOrDefault(PairedStableManager.PairOwnerKey),
                    anchor.farm.NameOrUniqueName, ReferenceEquals(anchor.farm, mainFarm),
                    homestead, homestead ? this.homesteads.GetOwnerId(anchor.farm) : "");}).ToArray(),
                out long ownerId)) continue;
            foreach (var anchor in current.Where(anchor => anchor.stable.owner.Value != ownerId))
            {
                anchor.stable.owner.Value = ownerId;
                ownerRepairs++;
            }
            Horse? horse = PairedStableManager.FindHorse(group.Key);
            if (horse is not null && horse.ownerId.Value != ownerId)
            {
                horse.ownerId.Value = ownerId;
                horseRepairs++;
            }
        }
        // Stable and horse repairs are summed, for example one wrong stable owner plus a wrong
        // horse owner returns 2.
        int repairs = ownerRepairs + horseRepairs;
        if (repairs > 0)
            this.monitor.Log($"Repaired authoritative paired-Stable ownership on {ownerRepairs} anchor(s) and {horseRepairs} horse(s).", LogLevel.Info);
        return repairs;
    }

    /// <summary>
    /// Matches the owner field or the owner mark and does not require the pair marker, so unpaired
    /// stables are found too.
    /// </summary>
    private static Stable? FindOwnerStable(Farm? farm, long ownerId)
    {
        if (farm is null) return null;
        return farm.buildings.OfType<Stable>().FirstOrDefault(stable =>
            stable.owner.Value == ownerId || stable.modData.GetValueOrDefault(PairedStableManager.PairOwnerKey) == ownerId.ToString());
    }

    /// <summary>
    /// Requires the pair marker and matches the owner only through the owner mark; the owner field
    /// is ignored.
    /// </summary>
    private static Stable? FindPairedStable(Farm farm, long ownerId)
    {
        if (farm is null) return null;
        return farm.buildings.OfType<Stable>().FirstOrDefault(stable =>
            stable.modData.ContainsKey(PairedStableManager.PairMarkerKey)
            && stable.modData.GetValueOrDefault(PairedStableManager.PairOwnerKey) == ownerId.ToString());
    }

    /// <summary>
    /// An empty id never matches; otherwise every location's characters are scanned for the first
    /// horse with that id.
    /// </summary>
    private static Horse? FindHorse(Guid horseId) =>
        horseId == Guid.Empty ? null : Game1.locations.SelectMany(location => location.characters).OfType<Horse>()
            .FirstOrDefault(horse => horse.HorseId == horseId);

    internal static bool IsStableBuild(CarpenterMenu? menu) =>
        menu?.Blueprint is not null && IsStableId(menu.Blueprint.Id);

    /// <summary>
    /// Strips everything but letters and digits, then accepts ids ending in Stable unless they
    /// contain Tractor: "Modded_Stable" passes, "TractorStable" and null do not.
    /// </summary>
    internal static bool IsStableId(string? id)
    {
        string normalized = new((id ?? "").Where(char.IsLetterOrDigit).ToArray());
        return normalized.EndsWith("Stable", StringComparison.OrdinalIgnoreCase)
            && !normalized.Contains("Tractor", StringComparison.OrdinalIgnoreCase);
    }
}
