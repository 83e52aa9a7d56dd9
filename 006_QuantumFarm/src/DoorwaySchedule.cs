/*
 * Checks and adjusts a completion day stored as an unsigned day number two days after a purchase
 * day. Saturating addition keeps every sum from wrapping.
 */
namespace QuantumFarm;

internal static class DoorwaySchedule
{
    public static bool IsValid(uint purchased, uint completion, uint today)
    {
        return purchased <= today
            && purchased <= uint.MaxValue - 2
            && completion == purchased + 2
            && today <= completion;
    }

    public static uint ReconcileCompletion(
        uint completion,
        uint previousToday,
        uint today,
        uint maximumRemaining)
    {
        if (today < previousToday)
        {
            // For example, previousToday 10, completion 12 and today 3 keep 2 remaining days,
            // giving 5. With maximumRemaining 1 the result is then capped to 4.
            uint elapsed = completion > previousToday ? completion - previousToday : 0u;
            completion = AddSaturating(today, elapsed);
        }

        uint maximumCompletion = AddSaturating(today, maximumRemaining);
        return completion <= maximumCompletion ? completion : maximumCompletion;
    }

    private static uint AddSaturating(uint value, uint amount) =>
        amount <= uint.MaxValue - value ? value + amount : uint.MaxValue;
}
