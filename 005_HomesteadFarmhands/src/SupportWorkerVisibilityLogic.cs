/*
 * Turns a worker's phase string into lodge and rendering decisions; a null, blank or exactly
 * InsideLodge phase means the worker is at the lodge and is not drawn.
 */
using System;

namespace HomesteadFarmhands
{
    /// <summary>The farm roster remains authoritative while a worker is indoors.</summary>
    internal static class SupportWorkerVisibilityLogic
    {
        public const string InsideLodgePhase = "InsideLodge";

        public static bool IsSettledAtLodge(string phase)
        {
            return string.IsNullOrWhiteSpace(phase) || string.Equals(phase, InsideLodgePhase, StringComparison.Ordinal);
        }

        /// <summary>
        /// Exact complement of IsSettledAtLodge, matched case-sensitively, so "insidelodge" is
        /// still drawn; ShouldRenderCrabber applies the identical rule.
        /// </summary>
        public static bool ShouldRenderGardener(string phase)
        {
            return !string.IsNullOrWhiteSpace(phase) && !string.Equals(phase, InsideLodgePhase, StringComparison.Ordinal);
        }

        public static bool ShouldRenderCrabber(string phase)
        {
            return !string.IsNullOrWhiteSpace(phase) && !string.Equals(phase, InsideLodgePhase, StringComparison.Ordinal);
        }
    }
}
