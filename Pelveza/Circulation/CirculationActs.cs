/*
 * Declares the named circulation operations, with one static OperationName per act. Each string
 * carries the "Circulation." prefix and is distinct from the others, and the acts are grouped by
 * member, loan, reservation and hold, and charge.
 */
using Pelveza.Kernel;

namespace Pelveza.Circulation;

public static class CirculationActs
{
    /// <summary>
    /// Member acts cover admission, reading a member, member history and contact updates.
    /// </summary>
    public static readonly OperationName AdmitMember = new("Circulation.AdmitMember");
    public static readonly OperationName ReadMember = new("Circulation.ReadMember");
    public static readonly OperationName MemberHistory = new("Circulation.MemberHistory");
    public static readonly OperationName UpdateMemberContact = new("Circulation.UpdateMemberContact");

    /// <summary>
    /// Loan acts match the steps Loan models (issue, renew and return), plus a read and a history
    /// operation.
    /// </summary>
    public static readonly OperationName IssueLoan = new("Circulation.IssueLoan");
    public static readonly OperationName RenewLoan = new("Circulation.RenewLoan");
    public static readonly OperationName ReturnLoan = new("Circulation.ReturnLoan");
    public static readonly OperationName ReadLoan = new("Circulation.ReadLoan");
    public static readonly OperationName LoanHistory = new("Circulation.LoanHistory");

    /// <summary>
    /// Reservation and hold acts place and fulfil reservations and collect or lapse holds, with a
    /// separate read for each.
    /// </summary>
    public static readonly OperationName PlaceReservation = new("Circulation.PlaceReservation");
    public static readonly OperationName FulfillReservation = new("Circulation.FulfillReservation");
    public static readonly OperationName CollectHold = new("Circulation.CollectHold");
    public static readonly OperationName LapseHold = new("Circulation.LapseHold");
    public static readonly OperationName ReadReservation = new("Circulation.ReadReservation");
    public static readonly OperationName ReadHold = new("Circulation.ReadHold");

    /// <summary>
    /// Charge acts pair with the establish and discharge charge effects, plus a read.
    /// </summary>
    public static readonly OperationName EstablishCharge = new("Circulation.EstablishCharge");
    public static readonly OperationName DischargeCharge = new("Circulation.DischargeCharge");
    public static readonly OperationName ReadCharge = new("Circulation.ReadCharge");
}
