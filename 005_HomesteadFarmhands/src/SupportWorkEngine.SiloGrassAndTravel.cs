/*
 * Lets a rancher cut pasture grass into silo hay, and holds small helpers for role travel and for
 * queueing crabber work in the same partial engine. GetSiloGrassTargets and
 * TryHarvestGrassIntoSilo both get a harvestable-unit budget from FarmhandSiloPolicy. That budget
 * comes from the pasture total, the reserve owed to the farm's animals, the hay already stored and
 * the silo capacity, and the cut recomputes it from live state before every swing. Cut counts and
 * stored hay build up on the RancherJob, and DescribeRancherResult reports them. QueueCrabber
 * acquires one queue kind, scans every location's crab pots, orders them and starts the first trip
 * of a CrabberJob.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.Objects;
using StardewValley.TerrainFeatures;
using StardewValley.Tools;
using SObject = StardewValley.Object;

namespace HomesteadFarmhands;

internal sealed partial class SupportWorkEngine
{
    /// <summary>
    /// Tiles are scanned top row first and left to right, so repeated calls give the same order. A
    /// tile is taken only if its whole weed count fits the remaining budget: with a budget of 5 and
    /// tiles of 3, 4 and 2, the first is taken (2 left), the second is skipped and the third is
    /// taken (0 left, loop ends).
    /// </summary>
    internal static IReadOnlyList<Vector2> GetSiloGrassTargets(Farm farm)
    {
        int harvestableUnits = FarmhandSiloPolicy.GetHarvestableGrassUnits(
            GetPastureGrassUnits(farm),
            GetPastureReserve(farm),
            farm.piecesOfHay.Value,
            farm.GetHayCapacity());
        // Clamped at zero so an overfilled silo counts as having no room rather than negative
        // room.
        int remainingCapacity = Math.Max(0, farm.GetHayCapacity() - farm.piecesOfHay.Value);
        if (harvestableUnits <= 0 || remainingCapacity <= 0) return Array.Empty<Vector2>();

        List<Vector2> targets = new();
        foreach ((Vector2 tile, Grass grass) in farm.terrainFeatures.Pairs
            .Where(pair => pair.Value is Grass candidate && IsHayGrass(candidate))
            .Select(pair => (pair.Key, (Grass)pair.Value))
            .OrderBy(pair => pair.Key.Y)
            .ThenBy(pair => pair.Key.X))
        {
            int grassUnits = Math.Max(0, grass.numberOfWeeds.Value);
            if (grassUnits == 0 || grassUnits > harvestableUnits) continue;
            targets.Add(tile);
            harvestableUnits -= grassUnits;
            // Charges the hay a fully cut tile could yield, two for blue grass and one otherwise,
            // as TryHarvestGrassIntoSilo does, so the list stops once the silo could be full.
            remainingCapacity -= grass.grassType.Value == Grass.blueGrass ? 2 : 1;
            if (harvestableUnits <= 0 || remainingCapacity <= 0) break;
        }
        return targets;
    }

    /// <summary>
    /// Makes one cut on the task's tile and reports whether the task is done. It returns false only
    /// while the SUPPLIES chest is busy; a missing scythe, a tile that changed or a budget that no
    /// longer allows the cut all return true.
    /// </summary>
    private static bool TryHarvestGrassIntoSilo(RancherJob job, RancherTask task)
    {
        if (FarmhandChestAccess.IsBusy(job.Supply))
        {
            // A busy chest is written to the lodge's role-issue key, while a missing scythe sets
            // BlockedReason, which DescribeRancherResult appends to the final report.
            job.Lodge.modData[FarmhandData.RoleIssueKey("Rancher")] = "Waiting for the SUPPLIES chest to be closed before borrowing its scythe.";
            return false;
        }

        MeleeWeapon? scythe = FindBestScythe(job.Supply);
        if (scythe is null)
        {
            job.BlockedReason = "waiting for a scythe in SUPPLIES";
            return true;
        }

        // The tile may have been cut, cleared or changed type since the targets were chosen, and
        // the task is then dropped without cutting.
        if (!job.Farm.terrainFeatures.TryGetValue(task.Tile, out TerrainFeature? feature)
            || feature is not Grass grass
            || !IsHayGrass(grass))
        {
            return true;
        }

        int capacity = job.Farm.GetHayCapacity();
        int reserve = GetPastureReserve(job.Farm);
        int pastureUnits = GetPastureGrassUnits(job.Farm);
        int harvestableUnits = FarmhandSiloPolicy.GetHarvestableGrassUnits(
            pastureUnits,
            reserve,
            job.Farm.piecesOfHay.Value,
            capacity);
        // Rechecked against live counts, so a tile larger than what may now be harvested is left
        // whole, matching the selection rule in GetSiloGrassTargets.
        if (harvestableUnits <= 0 || grass.numberOfWeeds.Value > harvestableUnits) return true;

        int cutPower = FarmhandSiloPolicy.GetCutPower(scythe.ItemId);
        // The cut is the smallest of scythe power, tile count and budget. With power 2 on a tile
        // of 3, one unit remains and the task still ends with that grass standing.
        int amountCut = Math.Min(cutPower, Math.Min(grass.numberOfWeeds.Value, harvestableUnits));
        if (amountCut <= 0) return true;

        grass.numberOfWeeds.Value -= amountCut;
        job.CutGrass += amountCut;
        job.Farm.playSound("daggerswipe", task.Tile);

        if (grass.numberOfWeeds.Value > 0)
            return true;

        // The grass is removed and a hay roll is made only once its count reaches zero.
        job.Farm.terrainFeatures.Remove(task.Tile);
        // Outside multiplayer the roll is seeded from the game id and the tile, so a given tile in
        // a given save always rolls the same value.
        Random random = Game1.IsMultiplayer
            ? Game1.recentMultiplayerRandom
            : Utility.CreateRandom(Game1.uniqueIDForThisGame, task.Tile.X * 1000, task.Tile.Y * 11);
        // Hay is granted only when the roll is below the chance from FarmhandSiloPolicy, which
        // takes the scythe and whether the farm is in winter.
        if (random.NextDouble() >= FarmhandSiloPolicy.GetHayChance(scythe.ItemId, job.Farm.IsWinterHere()))
            return true;

        int hayUnits = grass.grassType.Value == Grass.blueGrass ? 2 : 1;
        // tryToAddHay returns the part that did not fit, so stored counts only hay that actually
        // entered the silo.
        int notStored = job.Farm.tryToAddHay(hayUnits);
        int stored = hayUnits - notStored;
        job.StoredHay += stored;
        if (stored > 0)
        {
            job.LastCompletedItemId = "(O)178";
            job.LastCompletedStack = stored;
        }

        return true;
    }

    /// <summary>
    /// Returns the scythe with the highest cut power, or null when the chest holds none. On a tie
    /// the earlier chest slot wins because OrderByDescending keeps the original order.
    /// </summary>
    private static MeleeWeapon? FindBestScythe(Chest supply)
    {
        return supply.Items
            .OfType<MeleeWeapon>()
            .Where(tool => tool.isScythe())
            .OrderByDescending(tool => FarmhandSiloPolicy.GetCutPower(tool.ItemId))
            .FirstOrDefault();
    }

    private static int GetPastureGrassUnits(Farm farm)
    {
        return farm.terrainFeatures.Values
            .OfType<Grass>()
            .Where(IsHayGrass)
            .Sum(grass => Math.Max(0, grass.numberOfWeeds.Value));
    }

    /// <summary>
    /// Distinct counts each animal once. Each animal reserves its GrassEatAmount, 2 when its data
    /// is missing, and never less than 1: amounts 0 and 3 plus one animal without data reserve 1 +
    /// 3 + 2 = 6.
    /// </summary>
    private static int GetPastureReserve(Farm farm)
    {
        return farm.getAllFarmAnimals().Distinct()
            .Sum(animal => Math.Max(1, animal.GetAnimalData()?.GrassEatAmount ?? 2));
    }

    private static bool IsHayGrass(Grass grass)
    {
        byte grassType = grass.grassType.Value;
        return grassType == Grass.springGrass || grassType == Grass.blueGrass;
    }

    /// <summary>
    /// The plural suffix is dropped only for a count of exactly one, so 0 gives "products" and 1
    /// gives "product".
    /// </summary>
    private static string DescribeRancherResult(RancherJob job)
    {
        return $"Completed animal work at the visited stops: petted {job.Petted}, fed {job.Fed}, "
            + $"milked/sheared {job.HarvestedAnimals}, collected {job.Collected} product{(job.Collected == 1 ? "" : "s")}, "
            + $"filled {job.WateredTroughs} slime trough{(job.WateredTroughs == 1 ? "" : "s")}, and cut {job.CutGrass} grass into {job.StoredHay} silo hay."
            + (string.IsNullOrWhiteSpace(job.BlockedReason) ? "" : " Remaining work is " + job.BlockedReason + ".");
    }
    /// <summary>
    /// Start and target are stored as "X,Y" text under keys built from the role name.
    /// </summary>
    private static void SetRoleTravel(Building lodge, string role, GameLocation location, Point start, Point target, string phase)
    {
        lodge.modData[FarmhandData.RolePhaseKey(role)] = phase;
        lodge.modData[FarmhandData.RoleLocationKey(role)] = location.NameOrUniqueName;
        lodge.modData[FarmhandData.RoleStartKey(role)] = $"{start.X},{start.Y}";
        lodge.modData[FarmhandData.RoleTargetKey(role)] = $"{target.X},{target.Y}";
    }

    /// <summary>
    /// Leaves the phase key in place, so the role's phase can still be read after its travel keys
    /// are gone.
    /// </summary>
    private static void ClearRoleTravel(Building lodge, string role)
    {
        lodge.modData.Remove(FarmhandData.RoleTargetKey(role));
        lodge.modData.Remove(FarmhandData.RoleStartKey(role));
        lodge.modData.Remove(FarmhandData.RoleLocationKey(role));
    }

    /// <summary>
    /// Uses the gardener route distance, while farm travel below uses the general route distance
    /// capped by the configured building detour. Both convert distance to ticks with the tile size
    /// and a speed argument of 3.
    /// </summary>
    private static int GetRancherTravelTicks(Farm farm, Point start, Point target)
    {
        int distance = WorkerRoutePlanner.GetGardenerRouteDistance(farm, start, target);
        return WorkerTravelLogic.GetWaypointTravelTicks(distance, Game1.tileSize, 3);
    }
    private int GetFarmTravelTicks(Farm farm, Point start, Point target)
    {
        int distance = WorkerRoutePlanner.GetRouteDistance(farm, start, target, config.MaximumBuildingDetourTiles);
        return WorkerTravelLogic.GetWaypointTravelTicks(distance, Game1.tileSize, 3);
    }
    /// <summary>
    /// Returns false when persisted cargo can't be recovered, when no queue kind is acquired or
    /// when the owner can't be resolved. It returns true once a job starts or when the scan finds
    /// nothing to do.
    /// </summary>
    private bool QueueCrabber(Farm farm, Building lodge, Chest supply, Chest harvest)
    {
        if (!TryRecoverPersistedCrabberCargo(lodge, harvest))
            return false;
        if (!workQueue.TryAcquire(
            lodge,
            "Crabber",
            new HashSet<WorkQueueKind>
            {
                WorkQueueKind.TimedMachineGather,
                WorkQueueKind.CrabPotGather,
                WorkQueueKind.CrabPotReplenish,
                WorkQueueKind.AquariumReplenish
            },
            out WorkQueueKind kind,
            out _))
            return false;
        // Timed machine gathering and aquarium replenishing are handed to QueueAquariumJob before
        // any crab-pot scan.
        if (kind is WorkQueueKind.TimedMachineGather or WorkQueueKind.AquariumReplenish)
            return QueueAquariumJob(farm, lodge, supply, harvest, kind);

        Farmer? owner = GetOwner(farm);
        if (owner is null)
        {
            lodge.modData[FarmhandData.RoleIssueKey("Crabber")] = "The homestead owner couldn't be resolved.";
            lodge.modData[FarmhandData.RoleReportKey("Crabber")] = "No crab pots were gathered.";
            // The acquired kind is deferred and the worker released, so the role isn't left
            // holding a queue slot it can't work.
            workQueue.Defer(lodge, "Crabber", kind, "the homestead owner could not be resolved");
            workforce.Release(lodge, "Crabber");
            return false;
        }

        List<CrabPotTarget> pots = new();
        // Bait availability is checked once for the whole scan and passed to every replenish
        // decision.
        bool baitAvailable = FindPreferredCrabPotBait(supply) is not null;
        foreach (GameLocation location in Game1.locations)
        {
            string locationContext = location.GetLocationContextId();
            foreach ((Vector2 tile, SObject obj) in location.Objects.Pairs)
            {
                if (obj is not CrabPot pot) continue;
                Item? held = pot.heldObject.Value;
                bool shouldService = kind == WorkQueueKind.CrabPotGather
                    ? CrabberLogic.ShouldGather(locationContext, pot.owner.Value, owner.UniqueMultiplayerID, held is not null)
                    : CrabberLogic.ShouldReplenish(locationContext, pot.owner.Value, owner.UniqueMultiplayerID, held is not null, pot.bait.Value is not null, baitAvailable);
                if (shouldService)
                    pots.Add(new CrabPotTarget(location, tile, pot));
            }
        }

        // Sorting by ordinal location name, then Y, then X makes the pot order independent of the
        // location list's order. Gathering is then regrouped into trips that each carry at most
        // the configured number of distinct held item ids.
        pots = pots.OrderBy(target => target.Location.NameOrUniqueName, StringComparer.Ordinal)
            .ThenBy(target => target.Tile.Y)
            .ThenBy(target => target.Tile.X)
            .ToList();
        if (kind == WorkQueueKind.CrabPotGather)
        {
            pots = WorkQueueLogic.OrderCollectionTrips(
                    pots,
                    config.MaximumUniqueItemTypesPerTrip,
                    target => target.Pot.heldObject.Value?.QualifiedItemId)
                .ToList();
        }
        int availableCount = pots.Count;
        // With no pots, the crabber is sent back inside, the kind is deferred and the worker
        // released, yet the call returns true.
        if (availableCount == 0)
        {
            lodge.modData[FarmhandData.RoleReportKey("Crabber")] = "Daily capacity: 0 of 0 pots needing service. No owned crab pots with catches or available-bait needs were found in the valley.";
            lodge.modData[FarmhandData.RolePhaseKey("Crabber")] = "InsideLodge";
            lodge.modData.Remove(FarmhandData.RoleIssueKey("Crabber"));
            workQueue.Defer(lodge, "Crabber", kind, "the live crab-pot scan no longer matches this queued phase");
            workforce.Release(lodge, "Crabber");
            return true;
        }
        int batchSize = pots.Count;
        if (batchSize == 0)
        {
            lodge.modData[FarmhandData.RoleReportKey("Crabber")] = $"Daily capacity: 0 of {availableCount} pots needing service. There isn't enough workday remaining for the next walking route.";
            lodge.modData[FarmhandData.RolePhaseKey("Crabber")] = "InsideLodge";
            lodge.modData.Remove(FarmhandData.RoleIssueKey("Crabber"));
            workforce.Release(lodge, "Crabber");
            return true;
        }
        CrabberJob job = new(farm, lodge, supply, harvest, owner, pots, availableCount, kind)
        {
            TripNumber = 1,
            TotalTrips = GetCrabberTripCount(pots)
        };
        // Jobs are keyed by the lodge's building key, so assigning here replaces any crabber job
        // already stored for that lodge.
        crabberJobs[FarmhandData.GetBuildingKey(lodge)] = job;
        BeginCrabberTrip(job);

        // Read after BeginCrabberTrip has run, so it reflects the batch bounds that call set for
        // trip 1.
        int firstTripPotCount = job.BatchEnd - job.Index;
        lodge.modData[FarmhandData.RoleReportKey("Crabber")] =
            kind == WorkQueueKind.CrabPotGather
                ? $"Gathering queue: {batchSize} of {availableCount} pots. Trip 1 is harvesting {firstTripPotCount} pot{(firstTripPotCount == 1 ? "" : "s")} carrying at most {config.MaximumUniqueItemTypesPerTrip} unique catch types."
                : $"Replenishing queue: trip 1 is carrying one bait type to {firstTripPotCount} empty pot{(firstTripPotCount == 1 ? "" : "s")}.";
        lodge.modData.Remove(FarmhandData.RoleIssueKey("Crabber"));
        return true;
    }
}
