/*
 * Immutable record bundling overdue loans with their count and the reference time AsAt.
 */
namespace Pelveza.Contracts;

public sealed record OverdueLoansView(
    DateTimeOffset AsAt,
    int Count,
    IReadOnlyList<OverdueLoanView> Loans);
