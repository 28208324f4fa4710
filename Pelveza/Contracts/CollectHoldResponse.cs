/*
 * Defines the hold-creation outcome as a Status string, a view of the created loan, and an
 * optional Reason. Each static factory pins one Status spelling. Only Accepted attaches a LoanView
 * and every other factory sets Loan to null, so read Loan only after checking for Accepted.
 */
namespace Pelveza.Contracts;

/// <summary>
/// Response envelope for hold creation.
/// </summary>
public sealed record CollectHoldResponse(
    string Status,
    LoanView? Loan,
    string? Reason = null)
{
    public static CollectHoldResponse Accepted(LoanView loan) =>
        new(Status: "Accepted", Loan: loan, Reason: null);

    /// <summary>
    /// A null reason falls back to a default message, so this outcome always carries a Reason.
    /// </summary>
    public static CollectHoldResponse Unauthorized(string? reason) =>
        new(Status: "Unauthorized", Loan: null, Reason: reason ?? "Not authorized to perform this operation.");

    public static CollectHoldResponse Invalid(string reason) =>
        new(Status: "Invalid", Loan: null, Reason: reason);

    public static CollectHoldResponse NotFound(string reason) =>
        new(Status: "NotFound", Loan: null, Reason: reason);

    public static CollectHoldResponse Refused(string reason) =>
        new(Status: "Refused", Loan: null, Reason: reason);

    public static CollectHoldResponse RelationshipConflict(string reason) =>
        new(Status: "RelationshipConflict", Loan: null, Reason: reason);

    public static CollectHoldResponse Failed(string reason) =>
        new(Status: "Failed", Loan: null, Reason: reason);
}
