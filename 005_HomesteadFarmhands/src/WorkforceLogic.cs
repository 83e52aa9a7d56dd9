/*
 * Pure rules for worker time and carrying limits that use no game state. Time is counted in blocks
 * of 420 ticks per ten game minutes. A worker has capacity while its used ticks are below the
 * daily maximum. Item limits count distinct types: an item of a type already carried always fits.
 * GetBatchEnd finds where a queue must be split so that no batch exceeds the type limit.
 */
namespace HomesteadFarmhands;

/// <summary>Encapsulates deterministic rules for paid workers without Stardew Valley runtime state.</summary>
internal static class WorkforceLogic
{
    public const int TicksPerTenGameMinutes = 420;
    public const int BuriedWalnutCheckTileLimit = 8;
    /// <summary>
    /// Partial ten-minute blocks are dropped, e.g. 600 minutes gives 60 × 420 = 25200 ticks, 125
    /// minutes gives 12 blocks (5040 ticks), and a negative value gives 0.
    /// </summary>
    public static int GetMaximumWorkTicks(int workMinutes) => Math.Max(0, workMinutes) / 10 * TicksPerTenGameMinutes;

    /// <summary>
    /// The comparison is strict, so a worker exactly at the maximum has no capacity, and a maximum
    /// of 0 never leaves any.
    /// </summary>
    public static bool HasCapacity(int usedTicks, int maximumTicks) => Math.Max(0, usedTicks) < Math.Max(0, maximumTicks);

    public static bool CanAddItemType(ISet<string> carriedTypes, string qualifiedItemId, int maximumTypes)
    {
        // A blank id is always rejected; a new type fits only while fewer types than the limit are
        // carried, and the limit is never below 1.
        return !string.IsNullOrWhiteSpace(qualifiedItemId) && (carriedTypes.Contains(qualifiedItemId) || carriedTypes.Count < Math.Max(1, maximumTypes));
    }

    /// <summary>Returns the exclusive end of one preserved-type batch.</summary>
    /// <param name="values">The queued values in source order.</param>
    /// <param name="start">The first unprocessed queue index.</param>
    /// <param name="maximumTypes">The carriage limit in distinct types.</param>
    /// <param name="getItemType">Retrieves the preservation type represented by a queued value.</param>
    /// <returns>The exclusive queue index where the current batch ends.</returns>
    /// <remarks>
    /// Values with an already carried type stay in the batch after the limit is reached.
    /// The first value with a new type beyond the limit ends the batch.
    /// Values without a type count as one shared service type.
    /// </remarks>
    public static int GetBatchEnd<T>(IReadOnlyList<T> values, int start, int maximumTypes,
        Func<T, string?> getItemType)
    {
        var carried = new HashSet<string>(StringComparer.Ordinal);
        // A start past the end is clamped to Count and yields an empty batch; for example, types
        // A,B,A,C with a limit of 2 from index 0 end at 3, because C would be a third type.
        var result = Math.Clamp(start, 0, values.Count);
        for (; result < values.Count; result++)
        {
            var type = getItemType(values[result]);
            type = string.IsNullOrWhiteSpace(type) ? "<service>" : type;
            if (!carried.Contains(type) && carried.Count >= Math.Max(1, maximumTypes))
                break;
            carried.Add(type);
        }
        return result;
    }
}
