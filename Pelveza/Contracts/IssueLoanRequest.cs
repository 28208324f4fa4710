/*
 * Immutable request data holding loan, member and item ids plus a due date.
 */
namespace Pelveza.Contracts;

public sealed record IssueLoanRequest(
    Guid SubjectLoanId,
    Guid MemberId,
    Guid ItemId,
    DateTimeOffset DueOn);
