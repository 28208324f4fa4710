/*
 * Record views pairing a member's balance with a read-only list of charge rows.
 */
namespace Pelveza.Contracts;

public sealed record ChargeView(Guid MemberId, Guid LoanId, decimal Amount);

public sealed record MemberBalanceView(
    Guid MemberId,
    decimal Balance,
    IReadOnlyList<ChargeView> Charges);
