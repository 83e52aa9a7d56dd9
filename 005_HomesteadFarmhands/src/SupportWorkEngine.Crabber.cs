/*
 * Runs the crabber worker's crab-pot rounds. On arrival at each planned pot, it either moves the
 * catch into carried cargo or rebaits the empty pot from the SUPPLIES chest. Back at the lodge it
 * unloads that cargo into HARVEST. Carried cargo is stored in the lodge's modData after every
 * change, so catches from an interrupted trip can be recovered into HARVEST later. Each wait sets
 * a role issue message under the same modData, and it is cleared on success. Trip planning splits
 * the target list into batches capped by a configured number of unique item types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.Locations;
using StardewValley.Network;
using StardewValley.Objects;
using StardewModdingAPI;
using SObject = StardewValley.Object;

namespace HomesteadFarmhands
{
    internal sealed partial class SupportWorkEngine
    {
        private static Point GetCrabberDeparturePoint(GameLocation location, Point near)
        {
            // Reduces the location's warps to coordinate pairs and uses the one nearest the given
            // point as the way out.
            var warp = CrabberLogic.ChooseNearestPoint(near.X, near.Y, location.warps.Select(warp => (warp.X, warp.Y)));
            return new Point(warp.X, warp.Y);
        }

        private static bool IsWarpTarget(GameLocation destination, string targetName)
        {
            // Passes the unique name, the plain name and whether the destination is the farm, so
            // the match can be made on any of them.
            return CrabberLogic.IsWarpTarget(destination.NameOrUniqueName, destination.Name, destination == Game1.getFarm(), targetName);
        }

        /// <summary>
        /// Returns true once the current target counts as serviced. Returns false with an issue
        /// message and Serviced unchanged, so the same pot is handled again on a later call.
        /// </summary>
        private bool TryServiceCrabPotAtArrival(CrabberJob job)
        {
            var target = job.Targets[job.Cursor];
            var approach = WorkerRoutePlanner.GetCrabPotApproachPoint(target.Location, target.Tile);
            // The tile must still hold this exact pot object, not just any object, and the pot
            // must pass the ownership check for the job owner; otherwise the target is logged as
            // skipped but still counted.
            if (!target.Location.Objects.TryGetValue(target.Tile, out var current) || !ReferenceEquals(current, target.Pot) || !CrabberLogic.IsOwnedValleyPot(target.Location.GetLocationContextId(), target.Pot.owner.Value, job.Owner.UniqueMultiplayerID))
            {
                diagnostics.RecordWorkEvent(job.Lodge, "Crabber", "crab-pot-skipped", target.Location, target.Tile.ToPoint(), approach, null, 0, "The planned pot was removed, replaced, or no longer owned by this lodge owner.");
                job.Serviced++;
                return true;
            }
            var pot = target.Pot;
            if (FarmhandChestAccess.IsOutputPending(pot))
            {
                job.Lodge.modData[FarmhandData.RoleIssueKey("Crabber")] = "Waiting at the crab pot for its synchronized contents to settle.";
                return false;
            }
            var catchItem = pot.heldObject.Value;
            // Gathering acts only when there is a catch. Replenishing acts only when the pot holds
            // no catch and no bait, so each queue kind touches pots in a different state.
            if (job.QueueKind == WorkQueueKind.CrabPotGather && catchItem is not null)
            {
                var caught = CreateCrabberCatch(job.Owner, pot, catchItem);
                job.Cargo.Add(new CrabberCargoEntry(caught.QualifiedItemId, caught.Stack, caught.Quality));
                // Cargo is saved to modData before the pot is cleared, so the catch is not lost if
                // the trip is interrupted after this point.
                WriteCrabberCargo(job.Lodge, job.Cargo);
                job.Gathered += caught.Stack;
                RecordCrabPotCatch(job.Owner, catchItem);
                ClearHarvestedCrabPot(pot);
                diagnostics.RecordWorkEvent(job.Lodge, "Crabber", "crab-pot-harvested", target.Location, target.Tile.ToPoint(), approach, caught.QualifiedItemId, caught.Stack, "Catch moved into the worker's carried cargo.");
            }
            if (job.QueueKind == WorkQueueKind.CrabPotReplenish && catchItem is null && pot.bait.Value is null)
            {
                if (FarmhandChestAccess.IsBusy(job.Supply))
                {
                    job.Lodge.modData[FarmhandData.RoleIssueKey("Crabber")] = "Waiting at the crab pot for the SUPPLIES chest to be closed before rebaiting.";
                    return false;
                }
                var bait = FindPreferredCrabPotBait(job.Supply);
                // If no bait is found, the pot stays unbaited but still counts as serviced below.
                if (bait is not null && TryBaitCrabPot(pot, job.Supply))
                {
                    diagnostics.RecordWorkEvent(job.Lodge, "Crabber", "crab-pot-rebaited", target.Location, target.Tile.ToPoint(), approach, bait.QualifiedItemId, 1, null);
                }
            }
            job.Serviced++;
            job.Lodge.modData.Remove(FarmhandData.RoleIssueKey("Crabber"));
            return true;
        }

        /// <summary>
        /// Unloads cargo front to front. Each entry that fits fully is removed and the cargo is
        /// saved again. If an entry fits only in part, the leftover replaces it and the method
        /// waits. An empty cargo list succeeds at once and logs a deposit of 0.
        /// </summary>
        private bool TryDepositCrabberTrip(CrabberJob job)
        {
            if (FarmhandChestAccess.IsBusy(job.Harvest))
            {
                job.Lodge.modData[FarmhandData.RoleIssueKey("Crabber")] = "Waiting at the lodge for the HARVEST chest to be closed.";
                return false;
            }
            var deposited = 0;
            while (job.Cargo.Count > 0)
            {
                var entry = job.Cargo[0];
                var item = ItemRegistry.Create(entry.ItemId, entry.Stack, entry.Quality);
                if (!CropWorkEngine.CanAccept(job.Harvest, item))
                {
                    job.Lodge.modData[FarmhandData.RoleIssueKey("Crabber")] = "Waiting at the lodge for room in HARVEST before unloading this trip.";
                    WriteCrabberCargo(job.Lodge, job.Cargo);
                    return false;
                }
                var remainder = job.Harvest.addItem(item);
                if (remainder is not null)
                {
                    job.Cargo[0] = new CrabberCargoEntry(remainder.QualifiedItemId, remainder.Stack, remainder.Quality);
                    WriteCrabberCargo(job.Lodge, job.Cargo);
                    job.Lodge.modData[FarmhandData.RoleIssueKey("Crabber")] = "Waiting at the lodge for room in HARVEST before unloading this trip.";
                    return false;
                }
                deposited += entry.Stack;
                job.Cargo.RemoveAt(0);
                WriteCrabberCargo(job.Lodge, job.Cargo);
            }
            var front = WorkerRoutePlanner.GetFrontDoorPoint(job.Lodge);
            diagnostics.RecordWorkEvent(job.Lodge, "Crabber", "cargo-deposited", job.Farm, front, front, null, deposited, $"Unloaded trip {job.TripNumber} into HARVEST.");
            job.Lodge.modData.Remove(FarmhandData.RoleIssueKey("Crabber"));
            return true;
        }

        /// <summary>
        /// Copies the catch with its full stack. If the owner's Book_Crabbing stat is nonzero, the
        /// stack doubles on a 25% roll. The roll is seeded from the game ID, days played times 77,
        /// and tile X times 777 plus Y, so the same pot on the same day always rolls the same way.
        /// For example, tile (3,4) gives 2335.
        /// </summary>
        private static Item CreateCrabberCatch(Farmer owner, CrabPot pot, Item catchItem)
        {
            var result = catchItem.getOne();
            result.Stack = catchItem.Stack;
            if (owner.stats.Get("Book_Crabbing") != 0u && Utility
                .CreateDaySaveRandom(Game1.uniqueIDForThisGame, Game1.stats.DaysPlayed * 77, pot.TileLocation.X * 777 + pot.TileLocation.Y)
                .NextDouble() < 0.25)
            {
                result.Stack *= 2;
            }
            return result;
        }

        private void RecordCrabPotCatch(Farmer owner, Item catchItem)
        {
            // Grants 5 fishing experience for every catch, even ones with no fish data entry.
            owner.gainExperience(StardewValley.Farmer.fishingSkill, 5);
            if (!DataLoader.Fish(Game1.content).TryGetValue(catchItem.ItemId, out var rawFishData))
            {
                return;
            }
            try
            {
                var fishData = rawFishData.Split('/');
                // Fields 5 and 6 of the slash-separated fish data are read as the minimum and
                // maximum size. They fall back to 1 and 10 when they are missing or not numbers.
                var minSize = fishData.Length > 5 && int.TryParse(fishData[5], out var rawMinSize) ? rawMinSize : 1;
                var maxSize = fishData.Length > 6 && int.TryParse(fishData[6], out var rawMaxSize) ? rawMaxSize : 10;
                // The upper bound of Next is exclusive, so the +1 makes the maximum reachable. For
                // example, sizes 2 and 8 give a result from 2 to 8.
                owner.caughtFish(catchItem.ItemId, Game1.random.Next(minSize, maxSize + 1));
            }
            catch (Exception ex)
            {
                // Logging once keeps a broken fish entry from repeating the warning on every
                // catch.
                monitor.LogOnce($"Couldn't update the fishing record for crab-pot catch {catchItem.QualifiedItemId}: {ex.Message}", LogLevel.Warn);
            }
        }

        /// <summary>
        /// Unloads cargo left in modData from an interrupted trip, using the same step-by-step
        /// rules as the trip deposit. An empty cargo returns true before the chest is checked, so a
        /// busy HARVEST chest does not block it.
        /// </summary>
        private bool TryRecoverPersistedCrabberCargo(Building lodge, Chest harvest)
        {
            var cargo = CrabberLogic.ParseCargo(lodge.modData.GetValueOrDefault(FarmhandData.RoleCarriedItemsKey("Crabber"), null));
            if (cargo.Count == 0)
            {
                return true;
            }
            if (FarmhandChestAccess.IsBusy(harvest))
            {
                lodge.modData[FarmhandData.RoleIssueKey("Crabber")] = "Waiting at the lodge to recover carried crab-pot catches into HARVEST.";
                return false;
            }
            var recovered = 0;
            while (cargo.Count > 0)
            {
                var entry = cargo[0];
                var item = ItemRegistry.Create(entry.ItemId, entry.Stack, entry.Quality);
                if (!CropWorkEngine.CanAccept(harvest, item))
                {
                    WriteCrabberCargo(lodge, cargo);
                    lodge.modData[FarmhandData.RoleIssueKey("Crabber")] = "HARVEST needs room before the crabber can unload catches retained from an interrupted trip.";
                    return false;
                }
                var remainder = harvest.addItem(item);
                if (remainder is not null)
                {
                    cargo[0] = new CrabberCargoEntry(remainder.QualifiedItemId, remainder.Stack, remainder.Quality);
                    WriteCrabberCargo(lodge, cargo);
                    lodge.modData[FarmhandData.RoleIssueKey("Crabber")] = "HARVEST needs room before the crabber can unload catches retained from an interrupted trip.";
                    return false;
                }
                recovered += entry.Stack;
                cargo.RemoveAt(0);
                WriteCrabberCargo(lodge, cargo);
            }
            var front = WorkerRoutePlanner.GetFrontDoorPoint(lodge);
            var farm = buildings.GetParentFarm(lodge);
            // The recovery event is logged only when the lodge's parent farm can be found; the
            // cargo is cleared either way.
            if (farm is not null)
            {
                diagnostics.RecordWorkEvent(lodge, "Crabber", "cargo-recovered", farm, front, front, null, recovered, "Recovered carried catches from an interrupted trip into HARVEST.");
            }
            lodge.modData.Remove(FarmhandData.RoleIssueKey("Crabber"));
            return true;
        }

        private static void WriteCrabberCargo(Building lodge, IReadOnlyCollection<CrabberCargoEntry> cargo)
        {
            var cargoKey = FarmhandData.RoleCarriedItemsKey("Crabber");
            if (cargo.Count == 0)
            {
                // Removing the key rather than writing an empty value means a later ParseCargo
                // sees no carried items.
                lodge.modData.Remove(cargoKey);
                return;
            }
            lodge.modData[cargoKey] = CrabberLogic.SerializeCargo(cargo);
        }

        /// <summary>Leave the pot in the same empty state a player gets after emptying it.</summary>
        private static void ClearHarvestedCrabPot(CrabPot pot)
        {
            pot.heldObject.Value = null;
            pot.readyForHarvest.Value = false;
            pot.tileIndexToShow = 710;
            // The bait is cleared as well, so a later replenish pass treats the pot as needing
            // bait.
            pot.bait.Value = null;
            pot.lidFlapping = true;
            pot.lidFlapTimer = 60f;
            pot.shake = Vector2.Zero;
            pot.shakeTimer = 0f;
        }

        /// <summary>
        /// Uses the game's direction codes: 0 up, 1 right, 2 down, 3 left. When the offsets tie and
        /// X is nonzero, the horizontal direction wins; for example, (2,-2) gives 1. The same tile
        /// gives 2.
        /// </summary>
        private static int GetFacingDirection(Point workerTile, Point targetTile)
        {
            var deltaX = targetTile.X - workerTile.X;
            var deltaY = targetTile.Y - workerTile.Y;
            if (Math.Abs(deltaX) >= Math.Abs(deltaY) && deltaX != 0)
            {
                return deltaX > 0 ? 1 : 3;
            }
            return deltaY < 0 ? 0 : 2;
        }

        private static bool TryBaitCrabPot(CrabPot pot, Chest supply)
        {
            // A pot that already has bait counts as success without taking anything from the
            // chest.
            if (pot.bait.Value is not null)
            {
                return true;
            }
            var source = FindPreferredCrabPotBait(supply);
            if (source is not SObject bait)
            {
                return false;
            }
            // Only one item goes into the pot, and exactly one is taken from the chosen supply
            // stack.
            pot.bait.Value = (SObject)bait.getOne();
            ConsumeOne(supply, source);
            pot.lidFlapping = true;
            pot.lidFlapTimer = 60f;
            return true;
        }

        private static Item? FindPreferredCrabPotBait(Chest supply)
        {
            // Keeps non-empty items that count as usable bait and picks the lowest preference
            // value. Because OrderBy is stable, ties keep chest order. Returns null when no bait
            // is present.
            return supply.Items
                .Where(item => item is not null && item.Stack > 0 && CrabberLogic.IsUsableBait(item.QualifiedItemId, item.Category, SObject.baitCategory, item.HasContextTag("bait_item")))
                .OrderBy(item => CrabberLogic.GetBaitPreference(item.QualifiedItemId))
                .FirstOrDefault();
        }

        private int GetCrabberBatchEnd(CrabberJob job)
        {
            // Groups targets from job.Index on by held item ID. An empty pot adds a null key.
            return CrabberLogic.GetCollectionBatchEnd(job.Targets, job.Index, config.MaximumUniqueItemTypesPerTrip, target => target.Pot.heldObject.Value?.QualifiedItemId);
        }

        /// <summary>
        /// Counts how many trips the target list needs, batching it the same way as
        /// GetCrabberBatchEnd. An empty list needs 0 trips.
        /// </summary>
        private int GetCrabberTripCount(IReadOnlyList<CrabPotTarget> targets)
        {
            var trips = 0;
            for (var index = 0; index < targets.Count;)
            {
                var batchEnd = CrabberLogic.GetCollectionBatchEnd(targets, index, config.MaximumUniqueItemTypesPerTrip, target => target.Pot.heldObject.Value?.QualifiedItemId);
                // Math.Max forces at least one step, so a batch end that does not move forward
                // cannot loop forever. For example, five targets with batch ends at 3 and then 5
                // give 2 trips.
                index = Math.Max(index + 1, batchEnd);
                trips++;
            }
            return trips;
        }
    }
}
