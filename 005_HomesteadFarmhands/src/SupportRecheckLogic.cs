/*
 * Clock rules for the hourly support-worker rechecks, on minutes of the day: 1330 is minute 810,
 * and the next recheck is an hour later.
 */
namespace HomesteadFarmhands;

internal static class SupportRecheckLogic
{
    public static int GetMinuteOfDay(int timeOfDay) => timeOfDay / 100 * 60 + timeOfDay % 100;

    public static int GetTimeOfDay(int minuteOfDay) => minuteOfDay / 60 * 100 + minuteOfDay % 60;

    public static int GetNextHourlyRecheckMinute(int timeOfDay) => GetMinuteOfDay(timeOfDay) + 60;

    public static bool ShouldRecheck(bool anyWorkerPaid, bool withinWorkHours, bool hasActiveJob, int timeOfDay, int nextRecheckMinute) =>
        anyWorkerPaid && withinWorkHours && !hasActiveJob && GetMinuteOfDay(timeOfDay) >= nextRecheckMinute;
}
