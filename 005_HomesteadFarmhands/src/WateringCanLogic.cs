/*
 * Spends one unit of watering-can water, refilling to capacity whenever the can is empty before or
 * after the use.
 */
namespace HomesteadFarmhands
{
    /// <summary>Calculates watering-can water without going below empty.</summary>
    internal readonly record struct WaterUseResult(int WaterLeft, bool Refilled);

    internal static class WateringCanLogic
    {
        public static WaterUseResult UseOne(int waterLeft, int capacity)
        {
            int normalizedCapacity = System.Math.Max(1, capacity);
            bool refilled = false;
            if (waterLeft <= 0)
            {
                waterLeft = normalizedCapacity;
                refilled = true;
            }
            // Capacity 40 with waterLeft 1 drops to 0, then refills to 40 with Refilled true; a
            // capacity of zero or less acts as 1, so every use refills.
            waterLeft--;
            if (waterLeft <= 0)
            {
                waterLeft = normalizedCapacity;
                refilled = true;
            }
            return new WaterUseResult(waterLeft, refilled);
        }
    }
}
