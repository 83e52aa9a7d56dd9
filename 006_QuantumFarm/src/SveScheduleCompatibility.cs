/*
 * Rewrites schedule strings so one custom location name is swapped for another when the first is
 * unavailable and the second exists.
 */
namespace QuantumFarm;

internal static class SveScheduleCompatibility
{
    internal const string OliviaCellar = "Custom_OliviaCellar";
    internal const string JenkinsHouse = "Custom_JenkinsHouse";

    /// Sends SVE Olivia to the Jenkins house when her incomplete cellar cannot be opened.
    internal static int ReplaceUnavailableOliviaCellar(
        IDictionary<string, string> schedules,
        bool oliviaCellarAvailable,
        bool jenkinsHouseAvailable)
    {
        if (oliviaCellarAvailable || !jenkinsHouseAvailable)
            return 0;

        var rewritten = 0;
        // Keys are copied first because assigning values while enumerating the dictionary's keys
        // would invalidate the enumerator.
        foreach (var season in schedules.Keys.ToArray())
        {
            var value = schedules[season];
            // Only names with a space on both sides are replaced, using ordinal comparison. The
            // returned count is the number of entries changed, not the number of replacements.
            var updated = value.Replace($" {OliviaCellar} ", $" {JenkinsHouse} ", StringComparison.Ordinal);
            if (updated != value)
            {
                schedules[season] = updated;
                rewritten++;
            }
        }
        return rewritten;
    }
}
