namespace QuantumFarm
{
    /// <summary>Pure eligibility and recovery rules for the Enchanted Grove's Mayor's Rug reward.</summary>
    internal static class EnchantedGroveRugPolicy
    {
        /// <summary>Whether any observed Enchanted Grove progression flag is active.</summary>
        internal static bool IsUnlocked(System.Collections.Generic.IEnumerable<bool> farmerEventStates)
        {
            foreach (bool unlocked in farmerEventStates)
                if (unlocked)
                    return true;

            return false;
        }

        internal static bool ShouldGrant(bool rugAvailable, bool alreadyGranted, bool inventoryCanAccept)
            => rugAvailable && !alreadyGranted && inventoryCanAccept;

        /// <summary>
        /// Recovery owns only a previously recorded grant. It must remain safe if the player has removed,
        /// deposited, or consumed the item before a later attachment/update pass.
        /// </summary>
        internal static bool ShouldRecover(bool rugAvailable, bool grantRecorded, bool ownedRugExists)
            => rugAvailable && grantRecorded && !ownedRugExists;

        /// <summary>Repeats smoothly every 1600 ms so all attached players receive the same animation phase.</summary>
        internal static float GetPulseScale(double totalMilliseconds)
        {
            const double periodMilliseconds = 1600d;
            double phase = totalMilliseconds % periodMilliseconds;
            if (phase < 0d)
                phase += periodMilliseconds;

            return 1.06f + (0.06f * (float)System.Math.Sin((phase / periodMilliseconds) * System.Math.PI * 2d));
        }

        /// <summary>
        /// Deterministically searches the immediate exterior of the one-by-one Quantum Farm rug.
        /// South is the first choice because the source rug, like Grandpa's, lies against the house.
        /// </summary>
        internal static System.Collections.Generic.IEnumerable<Microsoft.Xna.Framework.Point> GetReturnCandidates(
            Microsoft.Xna.Framework.Point rugTile,
            int width,
            int height)
        {
            width = width < 1 ? 1 : width;
            height = height < 1 ? 1 : height;

            int centerX = rugTile.X + ((width - 1) / 2);
            int centerY = rugTile.Y + ((height - 1) / 2);

            yield return new Microsoft.Xna.Framework.Point(centerX, rugTile.Y + height); // south
            yield return new Microsoft.Xna.Framework.Point(centerX, rugTile.Y - 1); // north
            yield return new Microsoft.Xna.Framework.Point(rugTile.X - 1, centerY); // west
            yield return new Microsoft.Xna.Framework.Point(rugTile.X + width, centerY); // east
        }
    }
}
