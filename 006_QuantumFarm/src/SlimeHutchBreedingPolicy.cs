/*
 * Decides daily slime egg output from slime pairs and watered troughs, picks an egg tier from a
 * slime's name and color, and maps tiers to item ids and sex labels.
 */
namespace QuantumFarm;

internal readonly record struct SlimeBreedingCandidate(bool SexMarker, SlimeEggTier Tier);

internal static class SlimeHutchBreedingPolicy
{
    internal const int SlimesSupportedPerWaterTrough = 5;

    private static readonly IReadOnlyDictionary<SlimeEggTier, string> EggIds =
        new Dictionary<SlimeEggTier, string>
        {
            [SlimeEggTier.Green] = "(O)680",
            [SlimeEggTier.Blue] = "(O)413",
            [SlimeEggTier.Red] = "(O)437",
            [SlimeEggTier.Purple] = "(O)439",
            [SlimeEggTier.Tiger] = "(O)857"
        };

    internal static IReadOnlyDictionary<SlimeEggTier, int> GetDailyEggs(
        IEnumerable<SlimeBreedingCandidate> candidates,
        int wateredTroughs)
    {
        // Each sex is sorted from the highest tier down, so pairing by index matches the best
        // slime of one sex with the best of the other.
        var males = candidates.Where(candidate => candidate.SexMarker)
            .Select(candidate => candidate.Tier).OrderByDescending(tier => tier).ToArray();
        var females = candidates.Where(candidate => !candidate.SexMarker)
            .Select(candidate => candidate.Tier).OrderByDescending(tier => tier).ToArray();
        // Each watered trough supports five slimes, halved into pairs with integer division: 1
        // trough gives 2 pairs, and 3 troughs give 7.
        var supported = Math.Max(0, wateredTroughs) * SlimesSupportedPerWaterTrough / 2;
        var pairs = Math.Min(Math.Min(males.Length, females.Length), supported);
        var result = new Dictionary<SlimeEggTier, int>();
        for (var index = 0; index < pairs; index++)
        {
            // A pair yields the lower tier of its two slimes.
            var tier = males[index] < females[index] ? males[index] : females[index];
            result[tier] = result.GetValueOrDefault(tier) + 1;
        }
        return result;
    }

    internal static SlimeEggTier Classify(string name, byte red, byte green, byte blue)
    {
        if (string.Equals(name, "Tiger Slime", StringComparison.OrdinalIgnoreCase))
            return SlimeEggTier.Tiger;
        // The checks run in order, so a tiger name beats any color, and purple beats red or blue.
        // For example, (200, 100, 50) fails purple and passes red, since 200 > 140 and 200 > 70.
        if (red > 100 && blue > 100 && green < 100)
            return SlimeEggTier.Purple;
        if (red >= 160 && red > green * 1.4 && red > blue * 1.4)
            return SlimeEggTier.Red;
        // (50, 150, 200) is blue because 200 >= 160, 200 > 70 and 200 >= 135.
        if (blue >= 160 && blue > red * 1.4 && blue >= green * 0.9)
            return SlimeEggTier.Blue;
        return SlimeEggTier.Green;
    }

    internal static string GetEggId(SlimeEggTier tier) => EggIds[tier];
    internal static string GetSexLabel(bool sexMarker) => sexMarker ? "Male" : "Female";
}
