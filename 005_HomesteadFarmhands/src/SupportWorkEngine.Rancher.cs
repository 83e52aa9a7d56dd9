/*
 * Plans and runs rancher trips. QueueRancher takes one of three queue phases (gathering, care or
 * silo grass) and scans the farm's live state for matching tasks. It keeps only tasks with an
 * action point reachable from the lodge door and orders them by distance. It then either stores a
 * RancherJob or defers the phase with a reason. UpdateRancherJobs counts each job's ticks down,
 * runs one task whenever the countdown expires, and retries failed tasks. When the trip is over it
 * releases the worker, writes the report, and queues a further trip if items were left behind.
 */
using Microsoft.Xna.Framework;
using Netcode;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.GameData.FarmAnimals;
using StardewValley.Locations;
using StardewValley.Objects;
using StardewValley.Pathfinding;
using StardewValley.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace HomesteadFarmhands;

internal sealed partial class SupportWorkEngine
{
        /// <summary>
        /// Returns false only when no rancher phase could be acquired. A phase with nothing to do
        /// still returns true, after deferring the phase and releasing the worker.
        /// </summary>
        private bool QueueRancher(Farm farm, Building lodge, Chest supply, Chest harvest)
        {
            if (!workQueue.TryAcquire(lodge, "Rancher", new HashSet<WorkQueueKind>(
                    [WorkQueueKind.AnimalGather, WorkQueueKind.AnimalCare, WorkQueueKind.Maintenance]), out WorkQueueKind candidateKind, out _))
                return false;
            bool animalPhase = candidateKind == WorkQueueKind.AnimalGather;
            bool animalCare = candidateKind == WorkQueueKind.AnimalCare;
            bool siloMaintenance = candidateKind == WorkQueueKind.Maintenance;
            Farmer owner = GetOwner(farm) ?? Game1.MasterPlayer;
            Point lodgeDoor = WorkerRoutePlanner.GetFrontDoorPoint(lodge);
            HashSet<GardenerPoint> reachable = WorkerRoutePlanner.GetGardenerReachableArea(farm, lodgeDoor);
            List<RancherTask> prospective = [];
            // Grass tasks are planned only when a scythe is present, and all of them carry the
            // same item id.
            if (siloMaintenance && FindBestScythe(supply) is not null)
                foreach (Vector2 patch in GetSiloGrassTargets(farm))
                    prospective.Add(new RancherTask(farm, patch, patch, RancherTaskKind.SiloGrass, null, null, "(O)178"));
            foreach (FarmAnimal animal in farm.getAllFarmAnimals().Distinct())
            {
                // Care is chosen when the animal is unpetted or not fully fed. Produce is chosen
                // only for adults with pending produce that is harvested with a tool. Just one
                // phase flag is true per call, so each animal yields at most one task.
                RancherTaskKind? taskKind = animalCare && (!animal.wasPet.Value || (int)animal.fullness < byte.MaxValue)
                    ? RancherTaskKind.AnimalCare
                    : animalPhase && animal.currentProduce.Value is not null
                        && animal.isAdult()
                        && animal.GetAnimalData()?.HarvestType == FarmAnimalHarvestType.HarvestWithTool
                            ? RancherTaskKind.AnimalProduce
                            : null;
                if (taskKind is null)
                    continue;
                GameLocation location = animal.currentLocation ?? farm;
                // Tile is the animal's own tile. For an animal inside its home, the route tile is
                // the home building's front door, so the worker walks to the door rather than into
                // the interior.
                Vector2 routeTile = animal.Position / Game1.tileSize;
                Vector2 targetTile = location == farm
                    ? routeTile
                    : animal.home is null ? routeTile : WorkerRoutePlanner.GetFrontDoorPoint(animal.home).ToVector2();
                string itemId = taskKind == RancherTaskKind.AnimalProduce
                    ? animal.currentProduce.Value is { } produceId
                        ? ItemRegistry.Create(produceId).QualifiedItemId
                        : null
                    : null;
                prospective.Add(new RancherTask(location, routeTile, targetTile, taskKind.Value, animal, animal.home, itemId));
            }
            foreach (Building building in farm.buildings)
            {
                GameLocation indoors = building.GetIndoors();
                Point indoorDoor = WorkerRoutePlanner.GetFrontDoorPoint(building);
                Vector2 port = indoorDoor.ToVector2();
                // A trough task is queued when any water spot is empty. Its tile is unused and its
                // route tile is the building's door.
                if (animalCare && indoors is SlimeHutch slimeHutch && slimeHutch.waterSpots.Any(filled => !filled))
                    prospective.Add(new RancherTask(
                        indoors, Vector2.Zero, port, RancherTaskKind.SlimeTrough, null, building, null));
                if (animalPhase && (indoors is AnimalHouse || indoors is SlimeHutch))
                    foreach (KeyValuePair<Vector2, StardewValley.Object> entry in indoors.Objects.Pairs)
                    {
                        (Vector2 tile, StardewValley.Object drop) = entry;
                        // Slime hutches also accept their loose products, which are not animal
                        // drops.
                        if (IsAnimalDrop(drop) || indoors is SlimeHutch &&
                            SlimeHutchProductPolicy.IsLooseProduct(drop.QualifiedItemId))
                            prospective.Add(new RancherTask(
                                indoors, tile, port, RancherTaskKind.IndoorProduct, null, building, drop.QualifiedItemId));
                    }
            }
            if (animalPhase)
                foreach (KeyValuePair<Vector2, StardewValley.Object> entry in farm.Objects.Pairs)
                {
                    (Vector2 tile, StardewValley.Object drop) = entry;
                    // On the farm itself, two further ids count as outdoor products beside the
                    // animal drops.
                    if (IsAnimalDrop(drop) || drop.QualifiedItemId is "(O)766" or "(O)557")
                        prospective.Add(new RancherTask(
                            farm, tile, tile, RancherTaskKind.OutdoorProduct, null, null, drop.QualifiedItemId));
                }
            // Tasks with no reachable action point are dropped. The rest are ordered by squared
            // distance from the door, then by location name, row and column, so the order is
            // stable when distances are equal.
            List<RancherTask> tasks = prospective
                .Select(task => ResolveRancherActionPoint(task, reachable, lodgeDoor))
                .Where(task => task.HasValue)
                .Select(task => task!.Value)
                .OrderBy(task => Vector2.DistanceSquared(task.RouteTile, lodgeDoor.ToVector2()))
                .ThenBy(task => task.Location.NameOrUniqueName, StringComparer.Ordinal)
                .ThenBy(task => task.Tile.Y)
                .ThenBy(task => task.Tile.X)
                .ToList();
            // The number of tasks dropped as unreachable. For example, 10 planned and 8 resolved
            // gives 2.
            int actionFailures = prospective.Count - tasks.Count;
            // Only the gathering phase caps the trip by distinct item types, mapping each task to
            // the ids it yields. Care and grass phases take every task.
            IReadOnlyList<RancherTask> selection = animalPhase
                ? WorkQueueLogic.SelectCollectionTripByItemTypes(
                    tasks,
                    config.MaximumUniqueItemTypesPerTrip,
                    task => task.ItemId is { } itemId ? SlimeHutchProductPolicy.GetCollectionItemIds(itemId) : Array.Empty<string>())
                : tasks;
            bool hasMoreItemTrips = selection.Count < tasks.Count;
            if (selection.Count == 0)
            {
                // Unreachable tasks are reported first, then a missing scythe for grass work, then
                // the live scan finding no work.
                string blocker = actionFailures > 0
                    ? $"no reachable animal-care action tile; skipped {actionFailures} blocked task{(actionFailures == 1 ? "" : "s")} until the next clock change"
                    : siloMaintenance && FindBestScythe(supply) is null
                        ? "waiting for a scythe in SUPPLIES"
                        : "the live animal scan no longer contains work for this queue phase";
                workQueue.Defer(lodge, "Rancher", candidateKind, blocker);
                lodge.modData[FarmhandData.RolePhaseKey("Rancher")] = "InsideLodge";
                ClearRoleTravel(lodge, "Rancher");
                lodge.modData[FarmhandData.RoleReportKey("Rancher")] = blocker + ".";
                workforce.Release(lodge, "Rancher");
                return true;
            }
            RancherTask routeAnchor = selection[0];
            // The first travel leg runs from the lodge door to the first selected task's route
            // tile.
            RancherJob job = new(farm, lodge, supply, harvest, owner, selection.ToList(), candidateKind)
            {
                TicksRemaining = GetRancherTravelTicks(farm, lodgeDoor, routeAnchor.RouteTile.ToPoint()),
                MoreItemTrips = hasMoreItemTrips
            };
            // Keyed by the lodge, so a new job for the same lodge replaces the entry.
            rancherJobs[FarmhandData.GetBuildingKey(lodge)] = job;
            lodge.modData[FarmhandData.RoleReportKey("Rancher")] =
                $"Walking to {selection.Count} animal-care/product action{(selection.Count == 1 ? "" : "s")}." +
                $"{(actionFailures == 0 ? "" : $" Skipped {actionFailures} unreachable action{(actionFailures == 1 ? "" : "s")}.")}";
            SetRoleTravel(lodge, "Rancher", farm, lodgeDoor,
                routeAnchor.RouteTile.ToPoint(), "WalkingToAnimalWork");
            return true;
        }

        private void UpdateRancherJobs()
        {
            // The dictionary is copied before the loop because finished jobs are removed during
            // it.
            foreach ((string key, RancherJob job) in rancherJobs.ToArray())
            {
                // Travel time shrinks by the speed multiplier each update. For example, 20 ticks
                // at a multiplier of 4 run out after 5 updates.
                job.TicksRemaining -= runtime.SpeedMultiplier;
                if (job.TicksRemaining > 0)
                    continue;
                Point lodgeDoor = WorkerRoutePlanner.GetFrontDoorPoint(job.Lodge);
                if (job.Returning)
                {
                    rancherJobs.Remove(key);
                    if (!string.IsNullOrWhiteSpace(job.BlockedReason))
                        workQueue.Defer(job.Lodge, "Rancher", job.QueueKind, job.BlockedReason);
                    workforce.Release(job.Lodge, "Rancher");
                    job.Lodge.modData[FarmhandData.RolePhaseKey("Rancher")] = "InsideLodge";
                    ClearRoleTravel(job.Lodge, "Rancher");
                    job.Lodge.modData.Remove(FarmhandData.RoleIssueKey("Rancher"));
                    job.Lodge.modData[FarmhandData.RoleReportKey("Rancher")] = DescribeRancherResult(job);
                    // A follow-up trip is queued right away only when items were left for later
                    // and the lodge still has a free worker.
                    if (job.MoreItemTrips && workforce.HasAvailableWorker(job.Lodge))
                        QueueRancher(job.Farm, job.Lodge, job.Supply, job.Harvest);
                    continue;
                }
                RancherTask task = job.Tasks[job.Index];

                if (!job.ArrivalRecorded)
                {
                    diagnostics.RecordWorkEvent(job.Lodge, "Rancher", "target-arrived",
                        task.Location, task.Tile.ToPoint(), task.RouteTile.ToPoint(), task.ItemId, 0, task.Kind.ToString());
                    job.ArrivalRecorded = true;
                }
                job.LastCompletedItemId = null;
                job.LastCompletedStack = 0;
                // A failed task keeps its Index and is tried again after 15 ticks, so a full
                // HARVEST holds the worker in place.
                if (!TryCompleteRancherTask(job, task))
                {
                    job.TicksRemaining = 15;
                    continue;
                }
                diagnostics.RecordWorkEvent(job.Lodge, "Rancher", "rancher-task-completed",
                    task.Location, task.Tile.ToPoint(), task.RouteTile.ToPoint(),
                    job.LastCompletedItemId, job.LastCompletedStack, task.Kind.ToString());
                job.Index++;
                job.ArrivalRecorded = false;
                if (job.Index >= job.Tasks.Count)
                {
                    job.Returning = true;
                    // After the last task, the return leg runs from that task's route tile back to
                    // the lodge door.
                    job.TicksRemaining = GetRancherTravelTicks(job.Farm, task.RouteTile.ToPoint(), lodgeDoor);
                    SetRoleTravel(job.Lodge, "Rancher", job.Farm, task.RouteTile.ToPoint(), lodgeDoor, "ReturningToLodge");
                }
                else
                {
                    RancherTask next = job.Tasks[job.Index];
                    job.TicksRemaining = GetRancherTravelTicks(job.Farm, task.RouteTile.ToPoint(), next.RouteTile.ToPoint());
                    SetRoleTravel(job.Lodge, "Rancher", job.Farm, task.RouteTile.ToPoint(), next.RouteTile.ToPoint(), "WalkingToAnimalWork");
                }
            }
        }

        /// <summary>
        /// Returns false only when HARVEST has no room. Tasks that no longer apply return true, so
        /// the job moves past them.
        /// </summary>
        private static bool TryCompleteRancherTask(RancherJob job, RancherTask task)
        {
            if (task.Kind == RancherTaskKind.AnimalCare && task.Animal is { } animal)
            {
                if (task.Building is not null)
                {
                    // Opening the animal door is marked in the interior's mod data, so other code
                    // can tell the rancher opened it.
                    task.Building.animalDoorOpen.Value = true;
                    task.Building.GetIndoors().modData[CoopHayDoorManager.OpenedByRancherKey] = "true";
                }
                if (!animal.wasPet.Value)
                {
                    animal.wasPet.Value = true;
                    // Petting adds 15 friendship, capped at 1000, and 30 happiness, capped at 255.
                    animal.friendshipTowardFarmer.Value = Math.Min(1000, animal.friendshipTowardFarmer.Value + 15);
                    animal.happiness.Value = (byte)Math.Min(255, animal.happiness.Value + 30);
                    job.Petted++;
                }
                if ((int)animal.fullness < byte.MaxValue)
                {
                    if (TryConsumeHay(job.Farm))
                    {
                        animal.fullness.Value = byte.MaxValue;
                        job.Fed++;
                    }
                    else
                    {
                        // Lack of hay does not fail the task. The job moves on, and the reason
                        // defers this phase when the trip ends.
                        job.BlockedReason = "waiting for hay in a silo or reachable pasture grass";
                    }
                }
                return true;
            }
            if (task.Kind == RancherTaskKind.AnimalProduce && task.Animal is FarmAnimal produceAnimal)
            {
                // The animal is checked again because its state may have changed while the worker
                // was walking.
                if (produceAnimal.currentProduce.Value is null || !produceAnimal.isAdult() ||
                    produceAnimal.GetAnimalData()?.HarvestType != FarmAnimalHarvestType.HarvestWithTool)
                    return true;
                // Animals that have eaten an animal cracker give a stack of 2 instead of 1.
                Item product = ItemRegistry.Create(produceAnimal.currentProduce.Value,
                    produceAnimal.hasEatenAnimalCracker.Value ? 2 : 1, produceAnimal.produceQuality.Value);
                int quantity = product.Stack;
                // A separate copy with the original quantity is taken before the product goes into
                // HARVEST, and that copy is what progress tracking records.
                Item collected = product.getOne();
                collected.Stack = quantity;
                if (!TryAddToHarvest(job.Harvest, product))
                {
                    job.Lodge.modData[FarmhandData.RoleIssueKey("Rancher")] =
                        "Waiting for room in HARVEST before milking or shearing this animal.";
                    return false;
                }
                produceAnimal.currentProduce.Value = null;
                FarmhandSpecialOrderProgress.RecordAnimalProductCollection(job.Owner, job.Harvest, collected, quantity);
                job.Owner.gainExperience(Farmer.farmingSkill, 5);
                job.Collected += quantity;
                job.HarvestedAnimals++;
                job.LastCompletedItemId = product.QualifiedItemId;
                job.LastCompletedStack = quantity;
                return true;
            }
            if (task.Kind == RancherTaskKind.SlimeTrough &&
                task.Building?.GetIndoors() is SlimeHutch slimeHutch)
            {
                // Every spot ends up filled, but only spots that were empty count toward the
                // report.
                for (int spot = 0; spot < slimeHutch.waterSpots.Length; spot++)
                {
                    if (!slimeHutch.waterSpots[spot])
                        job.WateredTroughs++;
                    slimeHutch.waterSpots[spot] = true;
                }
                return true;
            }
            if (task.Kind == RancherTaskKind.SiloGrass)
                return TryHarvestGrassIntoSilo(job, task);
            // If the tile no longer holds a qualifying product, the task counts as done and
            // nothing is collected.
            if (!task.Location.Objects.TryGetValue(task.Tile, out StardewValley.Object? currentDrop) ||
                (!IsAnimalDrop(currentDrop) &&
                 (task.Location is not SlimeHutch || !SlimeHutchProductPolicy.IsLooseProduct(currentDrop.QualifiedItemId))))
                return true;
            if (currentDrop.QualifiedItemId == "(BC)56")
                return TryCollectSlimeBall(job, task);
            // Spawned forage takes the forage path, with quality, a possibly larger stack and the
            // forage side effects. Other drops move with their full stack.
            bool forage = currentDrop.IsSpawnedObject && currentDrop.isForage();
            Item harvest = forage
                ? CreateForageHarvest(job.Owner, task.Location, task.Tile, currentDrop, out _)
                : currentDrop.getOne();
            if (!forage)
                harvest.Stack = currentDrop.Stack;
            int collectedStack = harvest.Stack;
            Item collectedCopy = harvest.getOne();
            collectedCopy.Stack = collectedStack;
            if (!TryAddToHarvest(job.Harvest, harvest))
            {
                job.Lodge.modData[FarmhandData.RoleIssueKey("Rancher")] =
                    "Waiting for room in HARVEST before collecting this animal product.";
                return false;
            }
            // The object is removed from the tile only after HARVEST took all of it.
            task.Location.Objects.Remove(task.Tile);
            if (forage)
                RecordForageHarvest(job.Owner, task.Location, currentDrop,
                    collectedStack / Math.Max(1, currentDrop.Stack));
            FarmhandSpecialOrderProgress.RecordAnimalProductCollection(
                job.Owner, job.Harvest, collectedCopy, collectedStack);
            job.Lodge.modData.Remove(FarmhandData.RoleIssueKey("Rancher"));
            job.Collected += collectedStack;
            job.LastCompletedItemId = harvest.QualifiedItemId;
            job.LastCompletedStack = collectedStack;
            return true;
        }

        private static bool TryCollectSlimeBall(RancherJob job, RancherTask task)
        {
            // Seeded by day, game id and tile, so opening the same tile on the same day always
            // gives the same drops.
            Random random = Utility.CreateRandom(Game1.stats.DaysPlayed, Game1.uniqueIDForThisGame,
                task.Tile.X * 77.0, task.Tile.Y * 777.0, 2.0);
            // Next has an exclusive upper bound, so the first drop is 10 to 20 items.
            List<Item> drops =
            [
                ItemRegistry.Create("(O)766", random.Next(10, 21))
            ];
            int petrifiedSlimeCount = 0;
            // Each further item has a 0.33 chance, so one or more appears about a third of the
            // time and two or more about 11 percent of the time.
            while (random.NextDouble() < 0.33)
                petrifiedSlimeCount++;
            if (petrifiedSlimeCount > 0)
                drops.Add(ItemRegistry.Create("(O)557", petrifiedSlimeCount));
            int totalQuantity = drops.Sum(drop => drop.Stack);
            int slimeStack = drops[0].Stack;
            // Every drop must fit before any is added, so HARVEST never receives part of the
            // contents.
            if (FarmhandChestAccess.IsBusy(job.Harvest) || !CanAcceptAll(job.Harvest, drops))
            {
                job.Lodge.modData[FarmhandData.RoleIssueKey("Rancher")] =
                    "Waiting for room in HARVEST before opening this Slime Ball.";
                return false;
            }
            foreach (Item drop in drops)
                if (job.Harvest.addItem(drop) is not null)
                    throw new InvalidOperationException("HARVEST capacity changed while collecting a Slime Ball.");
            task.Location.Objects.Remove(task.Tile);
            job.Lodge.modData.Remove(FarmhandData.RoleIssueKey("Rancher"));
            job.Collected += totalQuantity;
            job.LastCompletedItemId = "(O)766";
            // Collected counts every drop, while the diagnostic stack records only the first drop.
            job.LastCompletedStack = slimeStack;
            return true;
        }

        /// <summary>
        /// Works on copies of the chest contents and adds each item one after another within the
        /// chest's capacity, so items earlier in the list take room from later ones. The real chest
        /// is never changed.
        /// </summary>
        private static bool CanAcceptAll(Chest harvest, IEnumerable<Item> items)
        {
            List<Item> simulated = harvest.Items
                .Where(item => item is not null)
                .Select(item =>
                {
                    Item copy = item.getOne();
                    copy.Stack = item.Stack;
                    return copy;
                })
                .ToList();
            foreach (Item item in items)
            {
                Item copy = item.getOne();
                copy.Stack = item.Stack;
                if (Utility.addItemToThisInventoryList(copy, simulated, harvest.GetActualCapacity()) is not null)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Finds where the worker can stand to act on the task's route tile, within the area
        /// reachable from origin. Returns null when no point exists. Only RouteTile is replaced,
        /// and Tile still names the work itself.
        /// </summary>
        private static RancherTask? ResolveRancherActionPoint(
            RancherTask task,
            IReadOnlySet<GardenerPoint> reachable,
            Point origin)
        {
            Vector2 target = task.RouteTile;
            if (!GardenerAreaLogic.TryGetActionPoint(
                    reachable,
                    new GardenerPoint((int)target.X, (int)target.Y),
                    new GardenerPoint(origin.X, origin.Y),
                    out GardenerPoint point))
                return null;
            return task with { RouteTile = new Vector2(point.X, point.Y) };
        }
}
