/*
 * Pure predicates over caller-supplied flags decide whether a queued menu opens or the active menu
 * is cancelled.
 */
namespace QuantumFarm;

/// <summary>Applies only the placement collision of exactly one active and one matching queued menu.</summary>
internal static class PairedStablePlacementPolicy
{
    internal static bool ShouldOpenQueued(bool hasPendingPair, bool hasActiveMenu, bool playerFree) =>
        hasPendingPair && !hasActiveMenu && playerFree;

    /// <summary>
    /// Cancels only once the grace period has elapsed, and only when the second menu differs or
    /// placement mode has ended.
    /// </summary>
    internal static bool ShouldCancelActive(
        bool hasSecondMenu,
        bool sameActiveMenu,
        bool isPlacementMode,
        bool graceElapsed) => hasSecondMenu && graceElapsed && (!sameActiveMenu || !isPlacementMode);
}
