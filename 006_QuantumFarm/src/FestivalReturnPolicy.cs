namespace QuantumFarm
{
    internal static class FestivalReturnPolicy
    {
        /// <summary>
        /// Forced non-festival events retain their authoritative return. Only a softlocked festival
        /// returns to the local Farmer's own porch.
        /// </summary>
        internal static bool ShouldRouteToOwnedPorch(
            bool wasFestival,
            bool isQuantumFarm,
            bool hasLocalPlayer,
            bool hasForcedEventReturn)
            => wasFestival && isQuantumFarm && hasLocalPlayer && !hasForcedEventReturn;
    }
}
