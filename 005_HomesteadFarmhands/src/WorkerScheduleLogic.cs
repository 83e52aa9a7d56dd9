/*
 * Checks whether a trip may start inside a window that includes both bounds, e.g. start 600 and
 * end 1800 both allow 1800, and lets work continue while a trip is active or harvest is being
 * carried.
 */
namespace HomesteadFarmhands;

/// <summary>Evaluates worker activity windows.</summary>
internal static class WorkerScheduleLogic
{
    public static bool MayStartTrip(int timeOfDay, int workStartTime, int workEndTime)
    {
        return timeOfDay >= workStartTime && timeOfDay <= workEndTime;
    }

    public static bool MayContinue(bool tripActive, bool carryingStoredHarvest)
    {
        return tripActive || carryingStoredHarvest;
    }
}
