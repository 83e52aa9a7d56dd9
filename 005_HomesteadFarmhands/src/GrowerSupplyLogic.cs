/*
 * ShouldResume is true when at least one missing supply flag is now available, and never when
 * nothing is missing. Clock checks run on minutes of the day.
 */
namespace HomesteadFarmhands;

internal static class GrowerSupplyLogic
{
    public static bool ShouldResume(GrowerSupplyNeed missing, GrowerSupplyNeed available) =>
        missing != GrowerSupplyNeed.None && (missing & available) != GrowerSupplyNeed.None;

    /// <summary>
    /// An HHMM value of 1330 gives 13*60+30 = 810. The next recheck is then 870, which is due at
    /// 1430.
    /// </summary>
    public static int GetMinuteOfDay(int timeOfDay) => timeOfDay / 100 * 60 + timeOfDay % 100;

    public static int GetNextHourlyRecheckMinute(int timeOfDay) => GetMinuteOfDay(timeOfDay) + 60;

    public static bool IsHourlyRecheckDue(int timeOfDay, int nextRecheckMinute) =>
        GetMinuteOfDay(timeOfDay) >= nextRecheckMinute;
}
