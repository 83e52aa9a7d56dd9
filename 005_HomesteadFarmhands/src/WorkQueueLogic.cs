/*
 * Sorts chore action strings into work queues, picks a worker role for each, and labels the queues
 * for display. Classify runs first, and its result feeds GetCapability, IsGathering and GetLabel.
 * The trip helpers batch collection items so that one trip carries at most a set number of
 * distinct qualified item ids. OrderCollectionTrips repeats that selection until every item has a
 * place in trip order.
 */
namespace HomesteadFarmhands;

internal enum WorkQueueKind
{
    GreenhouseGather, TimedMachineGather, AnimalGather, AnimalCare, CrabPotGather,
    GeneralGather, CrabPotReplenish, AquariumReplenish, GreenhousePlanting, Maintenance
}

internal static class WorkQueueLogic
{
    /// <summary>
    /// Tests run in order, the first match wins, and every comparison ignores case. The greenhouse
    /// test must come before the generic prefixes, because "Gather greenhouse fruit" would
    /// otherwise match the "Gather " prefix and land in GeneralGather. Anything unmatched becomes
    /// Maintenance.
    /// </summary>
    public static WorkQueueKind Classify(string category, string action)
    {
        if (action.Contains("greenhouse", StringComparison.OrdinalIgnoreCase) &&
            (action.StartsWith("Harvest", StringComparison.OrdinalIgnoreCase) ||
             action.StartsWith("Gather", StringComparison.OrdinalIgnoreCase) ||
             action.StartsWith("Collect", StringComparison.OrdinalIgnoreCase)))
            return WorkQueueKind.GreenhouseGather;
        if (action.Equals("Plant empty bed", StringComparison.OrdinalIgnoreCase) ||
            action.Equals("Plant greenhouse fruit tree", StringComparison.OrdinalIgnoreCase) ||
            action.Equals("Water greenhouse crop", StringComparison.OrdinalIgnoreCase) ||
            action.Equals("Replant dead greenhouse crop", StringComparison.OrdinalIgnoreCase))
            return WorkQueueKind.GreenhousePlanting;
        if (action.Equals("Collect output", StringComparison.OrdinalIgnoreCase) ||
            action.Equals("Collect aquarium output", StringComparison.OrdinalIgnoreCase))
            return WorkQueueKind.TimedMachineGather;
        if (action.Contains("animal product", StringComparison.OrdinalIgnoreCase) ||
            action.Contains("animal produce", StringComparison.OrdinalIgnoreCase))
            return WorkQueueKind.AnimalGather;
        if (action.Equals("Harvest crab pot", StringComparison.OrdinalIgnoreCase)) return WorkQueueKind.CrabPotGather;
        if (action.Equals("Replenish bait", StringComparison.OrdinalIgnoreCase)) return WorkQueueKind.CrabPotReplenish;
        if (action.Equals("Fulfill aquarium request", StringComparison.OrdinalIgnoreCase)) return WorkQueueKind.AquariumReplenish;
        if (action.StartsWith("Pet animal", StringComparison.OrdinalIgnoreCase) ||
            action.StartsWith("Feed animal", StringComparison.OrdinalIgnoreCase) ||
            action.StartsWith("Fill slime trough", StringComparison.OrdinalIgnoreCase))
            return WorkQueueKind.AnimalCare;
        if (action.StartsWith("Harvest crop", StringComparison.OrdinalIgnoreCase) ||
            action.StartsWith("Gather ", StringComparison.OrdinalIgnoreCase))
            return WorkQueueKind.GeneralGather;
        return WorkQueueKind.Maintenance;
    }

    /// <summary>
    /// Action overrides come before the queue kind. Any action naming aquarium goes to Crabber,
    /// even when Classify put it in TimedMachineGather or AquariumReplenish. Silo grass cutting
    /// goes to Rancher although its queue is Maintenance. Everything else falls back to the
    /// category, where only an exact, case-sensitive "Crops" yields Farmer.
    /// </summary>
    public static string GetCapability(string category, string action, WorkQueueKind kind)
    {
        if (action.Contains("aquarium", StringComparison.OrdinalIgnoreCase)) return "Crabber";
        if (action.Equals("Cut excess grass for silo", StringComparison.OrdinalIgnoreCase)) return "Rancher";
        if (kind is WorkQueueKind.GreenhouseGather or WorkQueueKind.GreenhousePlanting) return "Grower";
        if (kind is WorkQueueKind.AnimalGather or WorkQueueKind.AnimalCare) return "Rancher";
        if (kind is WorkQueueKind.CrabPotGather or WorkQueueKind.CrabPotReplenish) return "Crabber";
        return category.Equals("Crops", StringComparison.Ordinal) ? "Farmer" : "Gardener";
    }

    /// <summary>
    /// The replenish kinds, animal care, greenhouse planting and maintenance are not gathering.
    /// </summary>
    public static bool IsGathering(WorkQueueKind kind) =>
        kind is WorkQueueKind.GreenhouseGather or WorkQueueKind.TimedMachineGather or WorkQueueKind.AnimalGather or
            WorkQueueKind.CrabPotGather or WorkQueueKind.GeneralGather;

    /// <summary>
    /// The default arm covers Maintenance and any value outside the declared members.
    /// </summary>
    public static string GetLabel(WorkQueueKind kind) => kind switch
    {
        WorkQueueKind.GreenhouseGather => "greenhouse gathering",
        WorkQueueKind.TimedMachineGather => "timed machine gathering",
        WorkQueueKind.AnimalGather => "barn and coop gathering",
        WorkQueueKind.CrabPotGather => "crab-pot gathering",
        WorkQueueKind.GeneralGather => "other gathering",
        WorkQueueKind.AnimalCare => "animal care",
        WorkQueueKind.CrabPotReplenish => "crab-pot replenishing",
        WorkQueueKind.AquariumReplenish => "Aquarium replenishing",
        WorkQueueKind.GreenhousePlanting => "greenhouse planting",
        _ => "maintenance"
    };

    /// <summary>
    /// Works in two passes. The first collects distinct ids in first-seen order and skips blank
    /// ids. The second keeps every value whose id was chosen, in input order, including repeats
    /// that appear after the cap was reached. With ids A, B, A, C, B and a cap of 2, the trip is A,
    /// B, A, B, and C waits for a later trip.
    /// </summary>
    public static IReadOnlyList<T> SelectCollectionTrip<T>(
        IReadOnlyList<T> values,
        int maximumTypes,
        Func<T, string> getQualifiedItemId)
    {
        HashSet<string> selectedTypes = new(StringComparer.Ordinal);
        foreach (T value in values)
        {
            string itemId = getQualifiedItemId(value);
            if (string.IsNullOrWhiteSpace(itemId) || selectedTypes.Contains(itemId)) continue;
            // Reached only for unseen ids, so repeats of chosen ids never end the scan. A cap of
            // zero or less still allows one type.
            if (selectedTypes.Count >= Math.Max(1, maximumTypes)) break;
            selectedTypes.Add(itemId);
        }
        return values.Where(value =>
        {
            string itemId = getQualifiedItemId(value);
            // Null ids fail here, and whitespace ids never entered the set, so both drop out of
            // every trip.
            return itemId is not null && selectedTypes.Contains(itemId);
        }).ToArray();
    }

    /// <summary>
    /// Each value carries several ids and is taken whole or not at all. Selection stops at the
    /// first value whose new ids would overflow the cap, even if a later value would fit. With a
    /// cap of 2, X{A,B}, Y{B} and Z{C} select X and Y: Y adds nothing new, and Z would make three
    /// types.
    /// </summary>
    public static IReadOnlyList<T> SelectCollectionTripByItemTypes<T>(
        IReadOnlyList<T> values,
        int maximumTypes,
        Func<T, IReadOnlyCollection<string>> getQualifiedItemIds)
    {
        int remainingTypes = Math.Max(1, maximumTypes);
        HashSet<string> selectedTypes = new(StringComparer.Ordinal);
        foreach (T value in values)
        {
            string[] itemIds = getQualifiedItemIds(value)
                .Where(itemId => !string.IsNullOrWhiteSpace(itemId))
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            if (itemIds.Length == 0) continue;
            int newTypes = itemIds.Count(itemId => !selectedTypes.Contains(itemId));
            if (selectedTypes.Count + newTypes > remainingTypes)
            {
                // The work item is the unit of inventory accounting.  If its first
                // item already exceeds the cap, keep the work item intact and
                // intentionally let the simulated round trip carry that one item.
                if (selectedTypes.Count == 0) selectedTypes.UnionWith(itemIds);
                break;
            }
            selectedTypes.UnionWith(itemIds);
        }
        // The filter also admits values after the break whose non-blank ids all fall inside the chosen set.
        return values.Where(value => getQualifiedItemIds(value)
            .Where(itemId => !string.IsNullOrWhiteSpace(itemId))
            .All(selectedTypes.Contains)).ToArray();
    }

    /// <summary>
    /// Greedy batching: each pass runs SelectCollectionTrip over what is left, appends that trip,
    /// and removes its values. The result is the input regrouped trip by trip.
    /// </summary>
    public static IReadOnlyList<T> OrderCollectionTrips<T>(
        IReadOnlyList<T> values,
        int maximumTypes,
        Func<T, string> getQualifiedItemId)
    {
        var remaining = values.ToList();
        var ordered = new List<T>(values.Count);
        while (remaining.Count > 0)
        {
            IReadOnlyList<T> trip = SelectCollectionTrip(remaining, maximumTypes, getQualifiedItemId);
            // An empty trip means every remaining value has a blank id. Those values go last, in
            // input order.
            if (trip.Count == 0)
            {
                ordered.AddRange(remaining);
                break;
            }
            ordered.AddRange(trip);
            var selected = trip.ToHashSet();
            // Removal uses T's default equality through the hash set. Each non-empty trip shrinks
            // the list, so the loop ends.
            remaining.RemoveAll(selected.Contains);
        }
        return ordered;
    }
}
