/*
 * Support work is tried only when today's wage is paid and the work has not yet started.
 */
namespace HomesteadFarmhands
{
    /// <summary>Keeps support services independent from the literal wage amount.</summary>
    internal static class SupportWorkStartLogic
    {
        public static bool ShouldAttempt(bool paidToday, bool alreadyStarted)
        {
            return paidToday && !alreadyStarted;
        }
    }
}
