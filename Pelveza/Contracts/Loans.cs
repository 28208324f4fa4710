using System;

namespace Pelveza.Contracts;

/// <summary>
/// The client's read model of a loan — identifiers, status, and as much presentation data as the
/// querying admin needs: barcode when staff are working at the desk, title where denormalised (for
/// the member timeline).
/// </summary>
public sealed record LoanView(
    Guid Id,
    Guid MemberId,
    Guid ItemId,
    DateTimeOffset DueOn,
    string Status,
    long Version,
    string? Barcode = null,
    string? Title = null)
{
    // Natural-language summary wherever the loan is shown, so a screen reader gets a sentence
    // rather than a reconstruction of the UI's styling or a register of raw identifiers.
    public override string ToString() =>
        $"{Title ?? Barcode ?? "an item"}, due {DueOn:d MMM yyyy}, {Status}";
}

/// <summary>The result of issuing; <see cref="Loan"/> reflects the loan as written.</summary>
public sealed record IssueLoanResponse(string Status, LoanView? Loan, string? Reason)
{
    /// <summary>
    /// Only the accepted outcome carries the loan; every other factory leaves Loan null and
    /// explains itself through Reason.
    /// </summary>
    public static IssueLoanResponse Accepted(LoanView loan) => new("Accepted", loan, null);

    /// <summary>
    /// A null reason still yields a readable message, so Reason is never null for this status.
    /// </summary>
    public static IssueLoanResponse Unauthorized(string? reason) =>
        new("Unauthorized", null, reason ?? "Not authorized to perform this operation.");

    public static IssueLoanResponse Invalid(string reason) => new("Invalid", null, reason);

    public static IssueLoanResponse Refused(string reason) => new("Refused", null, reason);

    public static IssueLoanResponse Failed(string reason) => new("Failed", null, reason);
}

/// <summary>
/// ExpectedVersion is the loan Version the client last read; a mismatch is answered with
/// ConcurrencyConflict rather than applied.
/// </summary>
public sealed record RenewLoanRequest(Guid LoanId, DateTimeOffset NewDueOn, long ExpectedVersion);

public sealed record ReturnLoanRequest(Guid LoanId, long ExpectedVersion);

/// <summary>
/// The outcome of an operation on an existing loan (renew/return): <c>Status</c> plus, on success,
/// the loan's new state.
/// </summary>
public sealed record LoanLifecycleResponse(
    string Status,
    Guid? LoanId,
    string? LoanStatus,
    long? Version,
    string? Reason)
{
    /// <summary>
    /// Only the accepted outcome fills LoanId, LoanStatus and Version; callers should keep the
    /// returned Version as the ExpectedVersion of their next renew or return.
    /// </summary>
    public static LoanLifecycleResponse Accepted(Guid id, string loanStatus, long version) =>
        new("Accepted", id, loanStatus, version, null);

    public static LoanLifecycleResponse Unauthorized(string? reason) =>
        new("Unauthorized", null, null, null, reason ?? "Not authorized to perform this operation.");

    public static LoanLifecycleResponse Invalid(string reason) =>
        new("Invalid", null, null, null, reason);

    public static LoanLifecycleResponse NotFound() =>
        new("NotFound", null, null, null, "The loan was not found.");

    /// <summary>
    /// The reason tells staff to reload, because retrying with the same ExpectedVersion would
    /// conflict again.
    /// </summary>
    public static LoanLifecycleResponse ConcurrencyConflict() =>
        new("ConcurrencyConflict", null, null, null, "The loan was changed by someone else. Reload and try again.");

    public static LoanLifecycleResponse Failed(string reason) =>
        new("Failed", null, null, null, reason);
}
