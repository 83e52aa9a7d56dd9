/*
 * Builds the display strings for slime hutch entries from tier names, tile coordinates and
 * resident counts, and gives each slime tier a sort key.
 */
namespace QuantumFarm;

internal static class AnimalHomeMatrixText
{
    internal static string SlimeType(SlimeEggTier tier)
    {
        return tier.ToString();
    }

    internal static int SlimeValueOrder(SlimeEggTier tier)
    {
        return tier switch
        {
            SlimeEggTier.Green => 0,
            SlimeEggTier.Blue => 1,
            SlimeEggTier.Red => 2,
            SlimeEggTier.Purple => 3,
            SlimeEggTier.Tiger => 4,
            _ => int.MaxValue,
        };
    }

    internal static string SlimeResident(bool isChild, bool isMale)
    {
        // e.g. a female child gives "Child  F", with two spaces.
        return (isChild ? "Child" : "Adult") + "  " + (isMale ? "M" : "F");
    }

    internal static string SlimeHutchTitle(int tileX, int tileY)
    {
        return $"Hutch {tileX},{tileY}";
    }

    internal static string SlimeHutchDetails(int residents, int capacity, int males, int females)
    {
        return $"{residents}/{capacity}  M {males}  F {females}";
    }
}
