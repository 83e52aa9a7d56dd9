/*
 * Classifies qualified item IDs for slime hutch collection: which items count as loose products,
 * and which IDs to gather for a given item.
 */
namespace HomesteadFarmhands;

internal static class SlimeHutchProductPolicy
{
    internal const string SlimeBallId = "(BC)56";
    internal const string SlimeId = "(O)766";
    internal const string PetrifiedSlimeId = "(O)557";
    private static readonly HashSet<string> SlimeEggIds =
    [
        "(O)680",
        "(O)413",
        "(O)437",
        "(O)439",
        "(O)857"
    ];
    internal static bool IsSlimeEgg(string qualifiedItemId) => SlimeEggIds.Contains(qualifiedItemId);
    internal static bool IsLooseProduct(string qualifiedItemId) => qualifiedItemId is SlimeId or PetrifiedSlimeId or SlimeBallId || IsSlimeEgg(qualifiedItemId);
    /// <summary>
    /// The slime ball ID expands to the slime and petrified slime IDs, and any other ID maps to
    /// itself alone.
    /// </summary>
    internal static IReadOnlyCollection<string> GetCollectionItemIds(string qualifiedItemId) => qualifiedItemId == SlimeBallId ? [SlimeId, PetrifiedSlimeId] : [qualifiedItemId];
}
