/*
 * Holds the crab-pot helper's decision rules and estimates as pure functions over plain values.
 * Callers pass in pot context, owner ids, catch and bait flags, times and trip lists, and get back
 * booleans, counts or indexes. A pot qualifies only if it is owned by the homestead owner and lies
 * in the valley context. Planning combines GetTripCount, GetAvailableWorkTicks and GetPotCapacity
 * to size a day's work. Carried goods round-trip through SerializeCargo and ParseCargo as text.
 */
namespace HomesteadFarmhands;

// Pure rules and bounded estimates; SMAPI, farm, and item state stay at the edges.
internal static class CrabberLogic
{
    public const string DeluxeBaitId = "(O)DeluxeBait";
    public const string LegacyDeluxeBaitId = "(O)908";
    public const string ValleyContextId = "Default";
    public const int CarryCapacity = 2;
    public const int DefaultTicksPerTenMinutes = 420;

    public static bool ShouldGather(string locationContextId, long crabPotOwnerId, long homesteadOwnerId, bool hasCatch)
    {
        return hasCatch && IsOwnedValleyPot(locationContextId, crabPotOwnerId, homesteadOwnerId);
    }

    /// <summary>
    /// A pot is serviced if it has a catch, or if its bait slot is empty and bait is on hand.
    /// </summary>
    public static bool ShouldService(
        string locationContextId,
        long crabPotOwnerId,
        long homesteadOwnerId,
        bool hasCatch,
        bool hasBait,
        bool baitAvailable)
    {
        return IsOwnedValleyPot(locationContextId, crabPotOwnerId, homesteadOwnerId)
               && (hasCatch || (!hasBait && baitAvailable));
    }

    /// <summary>
    /// Pure rebait case: nothing to collect, empty slot and bait on hand. Pots with a catch go
    /// through ShouldGather instead.
    /// </summary>
    public static bool ShouldReplenish(
        string locationContextId,
        long crabPotOwnerId,
        long homesteadOwnerId,
        bool hasCatch,
        bool hasBait,
        bool baitAvailable)
    {
        return !hasCatch
               && !hasBait
               && baitAvailable
               && IsOwnedValleyPot(locationContextId, crabPotOwnerId, homesteadOwnerId);
    }

    public static bool IsOwnedValleyPot(string locationContextId, long crabPotOwnerId, long homesteadOwnerId)
    {
        return crabPotOwnerId == homesteadOwnerId && string.Equals(locationContextId, ValleyContextId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Matches either the unique or the plain destination name, and the main farm also answers to
    /// "Farm".
    /// </summary>
    public static bool IsWarpTarget(string destinationUniqueName, string destinationName, bool isMainFarm, string targetName)
    {
        return string.Equals(targetName, destinationUniqueName, StringComparison.Ordinal) ||
               string.Equals(targetName, destinationName, StringComparison.Ordinal) ||
               (isMainFarm && string.Equals(targetName, "Farm", StringComparison.Ordinal));
    }

    public static int GetTripCount(int readyPotCount)
    {
        // Ceiling division by CarryCapacity, e.g. 5 pots gives (5+1)/2 = 3 trips. Negative input
        // such as -3 gives -1, which is clamped to 0.
        return Math.Max(0, (readyPotCount + CarryCapacity - 1) / CarryCapacity);
    }

    public static int GetAvailableWorkTicks(int currentTime, int workStartTime, int workEndTime)
    {
        // Work cannot begin before workStartTime. Converting to minutes makes 1330 mean 810, not
        // 1330.
        int start = Math.Max(ToMinutes(currentTime), ToMinutes(workStartTime));
        int end = ToMinutes(workEndTime);
        // Only whole ten-minute blocks count. For example, 0900 to 1200 is 180 minutes, so 18
        // blocks × 420 = 7560 ticks. End before start gives 0.
        return Math.Max(0, ((end - start) / 10) * DefaultTicksPerTenMinutes);
    }

    /// <summary>
    /// Walks trips in the given order and stops at the first empty trip or the first trip whose
    /// travel would overrun the budget. Later trips are never tried. Example: (2,3000),(1,3000)
    /// with 5000 ticks yields 2.
    /// </summary>
    public static int GetPotCapacity(IEnumerable<CrabberTripEstimate> trips, int availableTicks)
    {
        int capacity = 0;
        int usedTicks = 0;
        foreach (CrabberTripEstimate trip in trips)
        {
            if (trip.PotCount <= 0)
            {
                break;
            }

            int travel = Math.Max(0, trip.TravelTicks);
            if (usedTicks + travel > availableTicks)
            {
                break;
            }

            usedTicks += travel;
            capacity += Math.Min(CarryCapacity, trip.PotCount);
        }

        return capacity;
    }

    /// <summary>
    /// Returns the exclusive end index of the run from start that holds at most maximumTypes
    /// distinct types, with a minimum of 1. Example: types A,B,A,C with a maximum of 2 gives 3.
    /// </summary>
    public static int GetCollectionBatchEnd<T>(
        IReadOnlyList<T> values,
        int start,
        int maximumTypes,
        Func<T, string> getItemType)
    {
        HashSet<string> itemTypes = new(StringComparer.Ordinal);
        int index = Math.Clamp(start, 0, values.Count);
        for (; index < values.Count; index++)
        {
            string itemType = getItemType(values[index]);
            if (string.IsNullOrWhiteSpace(itemType))
            {
                // Blank types stay in the batch but add no type.
                continue;
            }

            if (!itemTypes.Contains(itemType) && itemTypes.Count >= Math.Max(1, maximumTypes))
            {
                break;
            }

            itemTypes.Add(itemType);
        }

        return index;
    }

    /// <summary>
    /// Uses Manhattan distance and breaks ties by Y and then X. With no candidates, the target
    /// itself is returned.
    /// </summary>
    public static (int X, int Y) ChooseNearestPoint(int targetX, int targetY, IEnumerable<(int X, int Y)> candidates)
    {
        return candidates
            .OrderBy(point => Math.Abs(point.X - targetX) + Math.Abs(point.Y - targetY))
            .ThenBy(point => point.Y)
            .ThenBy(point => point.X)
            .FirstOrDefault((targetX, targetY));
    }

    public static bool IsUsableBait(string qualifiedItemId, int category, int baitCategory, bool hasBaitTag)
    {
        return IsDeluxeBait(qualifiedItemId) || category == baitCategory || hasBaitTag;
    }

    public static int GetBaitPreference(string qualifiedItemId)
    {
        // Lower sorts first, so deluxe bait is chosen before any other bait.
        return IsDeluxeBait(qualifiedItemId) ? 0 : 1;
    }

    public static bool IsDeluxeBait(string qualifiedItemId)
    {
        return string.Equals(qualifiedItemId, DeluxeBaitId, StringComparison.Ordinal) ||
               string.Equals(qualifiedItemId, LegacyDeluxeBaitId, StringComparison.Ordinal);
    }

    public static string SerializeCargo(IEnumerable<CrabberCargoEntry> cargo)
    {
        // Each row is "id,stack,quality", rows are joined by '|', and the stack is floored at 1.
        return string.Join('|', cargo.Select(entry => $"{entry.ItemId},{Math.Max(1, entry.Stack)},{entry.Quality}"));
    }

    public static List<CrabberCargoEntry> ParseCargo(string? raw)
    {
        List<CrabberCargoEntry> entries = new();
        if (string.IsNullOrWhiteSpace(raw))
        {
            return entries;
        }

        foreach (string row in raw.Split('|', StringSplitOptions.RemoveEmptyEntries))
        {
            // The limit of 3 keeps any extra commas inside the quality field, which then fails to
            // parse.
            string[] parts = row.Split(',', 3);
            if (parts.Length == 3
                && !string.IsNullOrWhiteSpace(parts[0])
                && int.TryParse(parts[1], out int stack)
                && int.TryParse(parts[2], out int quality))
            {
                // Malformed rows are dropped silently.
                entries.Add(new CrabberCargoEntry(parts[0], Math.Max(1, stack), quality));
            }
        }

        return entries;
    }

    private static int ToMinutes(int time)
    {
        return (time / 100 * 60) + (time % 100);
    }
}

internal readonly record struct CrabberTripEstimate(int PotCount, int TravelTicks);

internal readonly record struct CrabberCargoEntry(string ItemId, int Stack, int Quality);
