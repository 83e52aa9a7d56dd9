/*
 * Decides whether a contract is active: same year and same season, ignoring case.
 */
using System;

namespace HomesteadFarmhands
{
    internal static class ContractCalendar
    {
        public static bool IsActive( int contractYear, string contractSeason, int currentYear, string currentSeason )
        {
            // A blank contract season is never active.
            return contractYear == currentYear && !String.IsNullOrWhiteSpace(contractSeason) && String.Equals(contractSeason, currentSeason, StringComparison.OrdinalIgnoreCase);
        }
    }
}
