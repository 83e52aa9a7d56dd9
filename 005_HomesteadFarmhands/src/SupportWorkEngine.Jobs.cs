/*
 * Holds the data types that carry each role's work across update ticks. RancherTask gets explicit
 * equality and deconstruction. Each job class stores the fixed inputs of one trip (farm, lodge,
 * SUPPLIES and HARVEST chests, and the planned targets) next to mutable progress: a cursor into
 * the plan, a countdown of travel or retry ticks, and counters that end up in the role report.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.Events;
using StardewValley.Menus;
using StardewValley.Network;
using StardewValley.Objects;
using StardewValley.TerrainFeatures;
using StardewValley.Tools;
using xTile.Dimensions;

namespace HomesteadFarmhands;

internal sealed partial class SupportWorkEngine
{
    private readonly partial record struct RancherTask : IEquatable<RancherTask>
    {
        /// <summary>
        /// Compares all seven components with their default comparers. Locations, animals and
        /// buildings therefore match by reference, and the two Vector2 tiles match by value.
        /// </summary>
        public bool Equals(RancherTask other)
        {
            return EqualityComparer<GameLocation>.Default.Equals(Location, other.Location)
                && EqualityComparer<Vector2>.Default.Equals(Tile, other.Tile)
                && EqualityComparer<Vector2>.Default.Equals(RouteTile, other.RouteTile)
                && EqualityComparer<RancherTaskKind>.Default.Equals(Kind, other.Kind)
                && EqualityComparer<FarmAnimal?>.Default.Equals(Animal, other.Animal)
                && EqualityComparer<Building?>.Default.Equals(Building, other.Building)
                && EqualityComparer<string>.Default.Equals(ItemId, other.ItemId);
        }

        /// <summary>
        /// The parameter order matches the record's positional order, so positional patterns and
        /// tuple-style deconstruction line up with the constructor.
        /// </summary>
        public void Deconstruct(out GameLocation Location, out Vector2 Tile, out Vector2 RouteTile, out RancherTaskKind Kind, out FarmAnimal? Animal, out Building? Building, out string ItemId)
        {
            Location = this.Location;
            Tile = this.Tile;
            RouteTile = this.RouteTile;
            Kind = this.Kind;
            Animal = this.Animal;
            Building = this.Building;
            ItemId = this.ItemId;
        }
    }

    /// <summary>
    /// State for one rancher trip. Tasks come already sorted and trimmed to the selected trip, and
    /// Index points at the task in progress.
    /// </summary>
    private sealed class RancherJob
    {
        public RancherJob(Farm farm, Building lodge, Chest supply, Chest harvest, Farmer owner, List<RancherTask> tasks, WorkQueueKind queueKind)
        {
            Farm = farm;
            Lodge = lodge;
            Supply = supply;
            Harvest = harvest;
            Owner = owner;
            Tasks = tasks;
            QueueKind = queueKind;
        }

        public Farm Farm { get; }

        public Building Lodge { get; }

        public Chest Supply { get; }

        public Chest Harvest { get; }

        public Farmer Owner { get; }

        public List<RancherTask> Tasks { get; }

        public WorkQueueKind QueueKind { get; }

        /// <summary>
        /// The current position in Tasks. It moves forward only after a task completes, so a failed
        /// task is retried in place.
        /// </summary>
        public int Index { get; set; }

        /// <summary>
        /// Ticks left before the next step. The update loop subtracts the speed multiplier each
        /// tick and acts once this reaches zero or less.
        /// </summary>
        public int TicksRemaining { get; set; }

        public int Collected { get; set; }

        public int Petted { get; set; }

        public int Fed { get; set; }

        public int HarvestedAnimals { get; set; }

        public int WateredTroughs { get; set; }

        public int CutGrass { get; set; }

        public int StoredHay { get; set; }

        /// <summary>
        /// Set once the last task is done. The next time the countdown expires, the job ends
        /// instead of reading Tasks.
        /// </summary>
        public bool Returning { get; set; }

        /// <summary>
        /// Makes sure a single arrival event is recorded per task, even when it is retried over
        /// several ticks.
        /// </summary>
        public bool ArrivalRecorded { get; set; }

        public bool MoreItemTrips { get; set; }

        /// <summary>
        /// Set when a care task could not feed. When the job ends, the queue phase is deferred with
        /// this text.
        /// </summary>
        public string? BlockedReason { get; set; }

        /// <summary>
        /// Reset before each attempt and filled in only by a successful collection, for the
        /// completion diagnostic.
        /// </summary>
        public string? LastCompletedItemId { get; set; }

        public int LastCompletedStack { get; set; }
    }

    /// <summary>
    /// State for one grower trip across one or more greenhouses, with a stage, the supply flags
    /// found missing, and a clock minute for the next recheck.
    /// </summary>
    private sealed class GrowerJob
    {
        public GrowerJob(Farm farm, Building lodge, Chest supply, Chest harvest, List<Building> greenhouses, WorkQueueKind queueKind)
        {
            Farm = farm;
            Lodge = lodge;
            Supply = supply;
            Harvest = harvest;
            Greenhouses = greenhouses;
            QueueKind = queueKind;
        }

        public Farm Farm { get; }

        public Building Lodge { get; }

        public Chest Supply { get; }

        public Chest Harvest { get; }

        public List<Building> Greenhouses { get; }

        public WorkQueueKind QueueKind { get; }

        public int Index { get; set; }

        public int TicksRemaining { get; set; }

        public GrowerStage Stage { get; set; }

        public GrowerSupplyNeed MissingSupplies { get; set; }

        public int NextRecheckMinute { get; set; }

        public bool MoreItemTrips { get; set; }

        public int CompletedActions { get; set; }
    }

    /// <summary>
    /// A gardener stop. Tile is where the work happens and RouteTile is where the worker stands.
    /// </summary>
    internal readonly record struct GardenerTask(GameLocation Location, Vector2 Tile, Vector2 RouteTile, GardenerTaskKind Kind, Building? Building);

    /// <summary>
    /// State for one gardener trip. Origin is the point the tasks were planned from.
    /// </summary>
    private sealed class GardenerJob
    {
        public GardenerJob(Farm farm, Building lodge, Chest supply, Chest harvest, Farmer owner, List<GardenerTask> tasks, Point origin)
        {
            Farm = farm;
            Lodge = lodge;
            Supply = supply;
            Harvest = harvest;
            Owner = owner;
            Tasks = tasks;
            Origin = origin;
        }

        public Farm Farm { get; }

        public Building Lodge { get; }

        public Chest Supply { get; }

        public Chest Harvest { get; }

        public Farmer Owner { get; }

        public List<GardenerTask> Tasks { get; }

        public Point Origin { get; }

        public int Index { get; set; }

        public int TicksRemaining { get; set; }

        public int Cleared { get; set; }

        public int Collected { get; set; }

        public bool Returning { get; set; }

        public bool ArrivalRecorded { get; set; }

        public bool MoreItemTrips { get; set; }
    }

    /// <summary>
    /// An aquarium building to visit, with the tile the worker walks to.
    /// </summary>
    private readonly record struct AquariumStop(Building Building, Point RouteTile);

    /// <summary>
    /// State for one aquarium trip. OutputItemIds holds the qualified ids that the stops can
    /// produce.
    /// </summary>
    private sealed class AquariumJob
    {
        public AquariumJob(Farm farm, Building lodge, Chest supply, Chest harvest, List<AquariumStop> stops, WorkQueueKind queueKind, HashSet<string> outputItemIds)
        {
            Farm = farm;
            Lodge = lodge;
            Supply = supply;
            Harvest = harvest;
            Stops = stops;
            QueueKind = queueKind;
            OutputItemIds = outputItemIds;
        }

        public Farm Farm { get; }

        public Building Lodge { get; }

        public Chest Supply { get; }

        public Chest Harvest { get; }

        public List<AquariumStop> Stops { get; }

        public WorkQueueKind QueueKind { get; }

        public HashSet<string> OutputItemIds { get; }

        public int Index { get; set; }

        public int TicksRemaining { get; set; }

        public int Outputs { get; set; }

        public int Requests { get; set; }

        public bool Returning { get; set; }

        public bool MoreItemTrips { get; set; }

        public string? BlockedReason { get; set; }
    }

    /// <summary>
    /// A crab pot to service, together with its location and tile.
    /// </summary>
    private readonly record struct CrabPotTarget(GameLocation Location, Vector2 Tile, CrabPot Pot);

    /// <summary>
    /// State for one crabber trip. Cursor and BatchEnd mark a slice of Targets, and TotalTargets is
    /// the full count supplied when the job was created. Cargo begins empty and stores the entries
    /// carried on the current trip.
    /// </summary>
    private sealed class CrabberJob
    {
        public CrabberJob(Farm farm, Building lodge, Chest supply, Chest harvest, Farmer owner, List<CrabPotTarget> targets, int totalTargets, WorkQueueKind queueKind)
        {
            Farm = farm;
            Lodge = lodge;
            Supply = supply;
            Harvest = harvest;
            Owner = owner;
            Targets = targets;
            TotalTargets = totalTargets;
            QueueKind = queueKind;
            Cargo = new();
        }

        public Farm Farm { get; }

        public Building Lodge { get; }

        public Chest Supply { get; }

        public Chest Harvest { get; }

        public Farmer Owner { get; }

        public List<CrabPotTarget> Targets { get; }

        public int TotalTargets { get; }

        public WorkQueueKind QueueKind { get; }

        public int Index { get; set; }

        public int Cursor { get; set; }

        public int BatchEnd { get; set; }

        public int TicksRemaining { get; set; }

        public int TripNumber { get; set; }

        public int TotalTrips { get; set; }

        public int Gathered { get; set; }

        public int Serviced { get; set; }

        public bool ServiceComplete { get; set; }

        public List<CrabberCargoEntry> Cargo { get; }

        public CrabberStage Stage { get; set; }
    }
}
