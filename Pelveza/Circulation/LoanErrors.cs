using Pelveza.Kernel;

namespace Pelveza.Circulation;

/// <summary>The typed refusals the loan behaviours report.</summary>
public static class LoanErrors
{
    /// <summary>The term was not given a real moment.</summary>
    public static readonly Error DueDateRequired = new(
        "loan.due_date_required",
        "A loan due date is required.");

    /// <summary>The loan has already been brought back and holds nothing to renew.</summary>
    public static readonly Error NotActive = new(
        "loan.not_active",
        "The loan is not active and cannot be changed.");

    /// <summary>A renewal would not give the caller a further term.</summary>
    public static readonly Error RenewalNotLater = new(
        "loan.renewal_not_later",
        "A renewal must extend the due date beyond the current one.");

    /// <summary>
    /// The copy is already out to another caller — a copy is lent once at a time,
    /// so a new loan cannot be struck for a copy already on loan.
    /// </summary>
    public static readonly Error ItemAlreadyOnLoan = new(
        "loan.item_already_on_loan",
        "This copy is already on loan to someone else. Check it in first, or use another copy.");
}
