/*
 * Two pure predicates decide whether pending building work should advance by one day on a
 * repeating day. The first covers an ordinary day whose counters did not move overnight; the
 * second covers a festival day.
 */
namespace QuantumFarm;

internal static class RepeatingConstructionPolicy
{
    internal static bool ShouldRepairStalledOrdinaryDay(
        bool repeatingDayActive,
        bool locationShouldProgress,
        bool isFestivalDay,
        bool isBlockedGreenRain,
        int constructionDaysBefore,
        int upgradeDaysBefore,
        int constructionDaysAfter,
        int upgradeDaysAfter)
    {
        // Repairs only when work was pending and neither counter changed. For example, before 3/0
        // and after 3/0 gives true, while after 2/0 gives false because the day already advanced.
        return repeatingDayActive
            && locationShouldProgress
            && !isFestivalDay
            && !isBlockedGreenRain
            && (constructionDaysBefore > 0 || upgradeDaysBefore > 0)
            && constructionDaysAfter == constructionDaysBefore
            && upgradeDaysAfter == upgradeDaysBefore;
    }

    internal static bool ShouldAdvanceOnFestival(
        bool repeatingDayActive,
        bool isFestivalDay,
        bool isBlockedGreenRain,
        int constructionDays,
        int upgradeDays)
    {
        // Needs an active loop, a festival day, no blocking green rain, and some pending
        // construction or upgrade days.
        return repeatingDayActive
            && isFestivalDay
            && !isBlockedGreenRain
            && (constructionDays > 0 || upgradeDays > 0);
    }
}
