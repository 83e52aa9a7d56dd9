/*
 * Pure payroll rules: a hired worker needs paying until its paid date equals today, and one wage
 * is paid only when the balance covers it.
 */
namespace HomesteadFarmhands;

internal static class PayrollLogic
{
    public static bool NeedsPayment(bool hired, string paidDate, string today) =>
        hired && !string.Equals(paidDate, today, StringComparison.Ordinal);

    public static bool TryPayOne(int balance, int wage, out int remaining)
    {
        remaining = balance;
        if (balance < wage)
            return false;
        remaining = balance - wage;
        return true;
    }
}
