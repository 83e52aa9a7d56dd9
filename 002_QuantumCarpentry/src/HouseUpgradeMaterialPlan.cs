/*
 * Splits a required amount greedily across ordered sources, taking as much as possible from each
 * source before moving on to the next.
 */
using System;
using System.Collections.Generic;

namespace QuantumCarpentry
{
    internal static class HouseUpgradeMaterialPlan
    {
        internal static bool TryCreate(int requiredAmount, IReadOnlyList<int> availableAmounts, out int[] withdrawals)
        {
            // The array is sized and filled even when the call fails. A null list throws here.
            withdrawals = new int[availableAmounts.Count];
            if (requiredAmount < 0)
                return false;

            int remaining = requiredAmount;
            for (int index = 0; index < availableAmounts.Count && remaining > 0; ++index)
            {
                // Negative amounts count as zero. For example, a requirement of 10 over [4, -2, 8]
                // gives withdrawals [4, 0, 6] and returns true.
                int available = Math.Max(0, availableAmounts[index]);
                withdrawals[index] = Math.Min(available, remaining);
                remaining -= withdrawals[index];
            }
            // A shortfall returns false but leaves the partial withdrawals in place.
            return remaining == 0;
        }
    }
}
