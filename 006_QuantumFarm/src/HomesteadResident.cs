/*
 * Holds one animal or slime housed in a source building, with display text, optional creature
 * references and a matching signature.
 */
namespace QuantumFarm;

internal sealed record HomesteadResident(
    HomesteadResidentKind Kind,
    string DisplayType,
    string DisplayName,
    StardewValley.Buildings.Building SourceBuilding,
    int SourceIndex,
    string Signature,
    StardewValley.FarmAnimal? Animal = null,
    StardewValley.Monsters.GreenSlime? Slime = null,
    bool HasGoldenCracker = false,
    SlimeEggTier? SlimeTier = null)
{
    /// <summary>
    /// Joins six slime traits with colons.
    /// </summary>
    internal static string GetSlimeSignature(StardewValley.Monsters.GreenSlime slime)
        => string.Join(':', slime.Name, slime.color.Value.PackedValue, slime.ageUntilFullGrown.Value, slime.cute.Value, slime.prismatic.Value, slime.specialNumber.Value);
}
