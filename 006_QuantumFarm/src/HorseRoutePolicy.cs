/*
 * Pure checks for horse travel: a request matches the current destination only when unmounted and
 * an exact non-empty ordinal match, and arrival reroutes only from outside the destination domain.
 */
namespace QuantumFarm;

internal static class HorseRoutePolicy
{
    public static bool IsCurrentDestination(string? requested, string? current, bool mounted)
        => !mounted && !string.IsNullOrEmpty(requested) && string.Equals(requested, current, StringComparison.Ordinal);

    public static bool ShouldRouteOnArrival(string? requested, string? current, bool mounted, bool originIsInDestinationDomain)
        => IsCurrentDestination(requested, current, mounted) && !originIsInDestinationDomain;
}
