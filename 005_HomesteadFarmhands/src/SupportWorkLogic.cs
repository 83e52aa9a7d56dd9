/*
 * A running appliance has a timed service route when its item carries the timed-service context
 * tag; the gardener then waits out the appliance's own service clock.
 */
namespace HomesteadFarmhands;

internal static class SupportWorkLogic
{
    public const string TimedServiceContextTag = "garnovex_homesteadfarmhands_timed_service";

    public static bool HasTimedServiceRoute(Func<string, bool> hasContextTag, string qualifiedItemId) =>
        !string.IsNullOrWhiteSpace(qualifiedItemId) && hasContextTag(TimedServiceContextTag);
}
