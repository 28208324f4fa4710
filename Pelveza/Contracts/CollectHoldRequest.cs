namespace Pelveza.Contracts;

/// <summary>
/// Member-forwarding request for the wire `library.holds.collect` operation.
/// Creates a held loan for the subject. The serve-process member binding is
/// not here; it is supplied alongside this request at the port boundary.
/// </summary>
public sealed record CollectHoldRequest(
    Guid SubjectLoanId,
    Guid MemberId,
    Guid ItemId,
    DateTimeOffset DueOn);
