namespace Pelveza.Circulation;

/// <summary>The overdue fine a copy's keeping has come to — pure arithmetic.</summary>
public static class OverdueFine
{
    /// <summary>
    /// <c>finePerDay × max(0, days_overdue − grace_days)</c>, capped at
    /// <paramref name="maximumPerLoan"/> where that cap is above zero.
    /// </summary>
    /// <param name="dueOn">The day the copy fell due.</param>
    /// <param name="asOf">The day it was brought back (or the day it would have been).</param>
    public static decimal Compute(
        DateTimeOffset dueOn,
        DateTimeOffset asOf,
        decimal finePerDay,
        int graceDays,
        decimal maximumPerLoan)
    {
        // A zero or negative daily rate means no fine at all, before any date arithmetic is done.
        if (finePerDay <= 0m)
            return 0m;

        // Partial days are floored, so 2.9 days late counts as 2; returning early gives a negative
        // count that grace clamping turns into zero.
        var daysOverdue = (int)Math.Floor((asOf - dueOn).TotalDays);
        var chargeableDays = Math.Max(0, daysOverdue - Math.Max(0, graceDays));
        if (chargeableDays == 0)
            return 0m;

        var fine = chargeableDays * finePerDay;
        // A cap of zero or less means uncapped: 5 chargeable days at 0.50 is 2.50, and a cap of
        // 2.00 trims it to 2.00.
        return maximumPerLoan > 0m ? Math.Min(maximumPerLoan, fine) : fine;
    }
}
