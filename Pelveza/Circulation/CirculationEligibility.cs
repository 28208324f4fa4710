/*
 * Checks whether a circulation act may go ahead and returns a Result. Admission needs a display
 * name that is not blank. Issue, collection and renewal fail while the member has an outstanding
 * charge. Reservation, hold transition and charge establishment and discharge succeed
 * unconditionally.
 */
using Pelveza.Kernel;

namespace Pelveza.Circulation;

public static class CirculationEligibility
{
    public static Result ForAdmission(string displayName) =>
        string.IsNullOrWhiteSpace(displayName) ? Result.Failure(MemberErrors.DisplayNameRequired) : Result.Success();

    public static Result ForReservation() => Result.Success();

    public static Result ForHoldTransition() => Result.Success();

    /// <summary>
    /// The charge check runs first, so a member with a charge asking for an item already on loan
    /// gets the charge error. The on-loan flag defaults to false when a caller omits it.
    /// </summary>
    public static Result ForIssue(bool memberHasOutstandingCharge, bool itemIsAlreadyOnLoan = false)
    {
        if (memberHasOutstandingCharge) return Result.Failure(ChargeErrors.OutstandingChargeBlocksAct);
        if (itemIsAlreadyOnLoan) return Result.Failure(LoanErrors.ItemAlreadyOnLoan);
        return Result.Success();
    }

    public static Result ForCollection(bool memberHasOutstandingCharge) =>
        memberHasOutstandingCharge ? Result.Failure(ChargeErrors.OutstandingChargeBlocksAct) : Result.Success();

    public static Result ForRenewal(bool memberHasOutstandingCharge) =>
        memberHasOutstandingCharge ? Result.Failure(ChargeErrors.OutstandingChargeBlocksAct) : Result.Success();

    public static Result ForChargeEstablishment() => Result.Success();

    public static Result ForChargeDischarge() => Result.Success();
}
