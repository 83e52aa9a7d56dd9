/*
 * Stores a player's plot number (1 to 12) as text in that player's modData, reads it back with a
 * range check, and finds which claimed player holds a given plot. TryGet, FindOwner and Set share
 * the key and range, so FindOwner only matches values that Set wrote or that fall within that
 * range. Resolve picks a plot from five candidate sources in a fixed priority.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using StardewValley;

namespace QuantumFarm
{
    /// <summary>Farmer-scoped claim on a Main Farm plot.</summary>
    /// <remarks>
    /// One player owns exactly one plot at a time.  The assignment is stored on
    /// the player rather than on a cabin.
    /// </remarks>
    internal static class MainFarmPlotAssignment
    {
        internal const string Key = "dortatro.QuantumFarm/MainFarmPlotAssignment";
        internal const int MinimumPlot = 1;
        internal const int MaximumPlot = 12;

        internal static bool TryGet(Farmer farmer, out int plot)
        {
            plot = 0;
            // A null farmer, a missing key or unparsable text returns false. An out-of-range
            // number such as "13" also returns false, but plot is left holding 13.
            if (farmer?.modData.TryGetValue(Key, out string stored) == true &&
                int.TryParse(stored, out plot))
            {
                return plot >= MinimumPlot && plot <= MaximumPlot;
            }
            return false;
        }

        /// <summary>Find the farmhand already bound to a plot.</summary>
        /// <remarks>
        /// Unclaimed farmhands are excluded, so another player may claim their plot.
        /// </remarks>
        internal static Farmer FindOwner(IEnumerable<Farmer> farmers, int plot)
        {
            if (farmers == null || plot < MinimumPlot || plot > MaximumPlot)
                return null;

            // Duplicate entries with the same UniqueMultiplayerID count once, keeping the first.
            // The first match wins, and null means no claimed player holds the plot.
            return farmers
                .Where(farmer => farmer != null && !farmer.isUnclaimedFarmhand)
                .GroupBy(farmer => farmer.UniqueMultiplayerID)
                .Select(group => group.First())
                .FirstOrDefault(farmer => TryGet(farmer, out int assigned) && assigned == plot);
        }

        internal static void Set(Farmer farmer, int plot)
        {
            if (farmer == null || plot < MinimumPlot || plot > MaximumPlot)
                return;

            // Overwrites any earlier plot. Null farmers and out-of-range plots are ignored
            // silently.
            farmer.modData[Key] = plot.ToString(CultureInfo.InvariantCulture);
        }
    }

    internal static class MainFarmPlotResolution
    {
        private const int MinimumPlot = 1;
        private const int MaximumPlot = 12;

        /// <summary>
        /// Example: saved 3 and hostSnapshot 0 gives 3, while hostSnapshot 7 gives 7. If every
        /// value is outside 1 to 12, the result is 1.
        /// </summary>
        internal static int Resolve(int saved, int hostSnapshot, int nativeHome, int legacyHomestead, int fallback)
        {
            if (IsValid(hostSnapshot)) return hostSnapshot;
            if (IsValid(saved)) return saved;
            if (IsValid(nativeHome)) return nativeHome;
            if (IsValid(legacyHomestead)) return legacyHomestead;
            return IsValid(fallback) ? fallback : 1;
        }

        /// <summary>
        /// This inclusive range repeats MainFarmPlotAssignment's bounds, so both must change
        /// together.
        /// </summary>
        private static bool IsValid(int plot)
            => plot >= MinimumPlot
               && plot <= MaximumPlot;
    }
}
