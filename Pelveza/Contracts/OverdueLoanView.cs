/*
 * Immutable record describing one overdue loan, with a readable one-line summary.
 */
namespace Pelveza.Contracts;

public sealed record OverdueLoanView(
    Guid LoanId,
    Guid MemberId,
    string MemberName,
    Guid ItemId,
    string Barcode,
    string? Title,
    DateTimeOffset DueOn,
    int DaysOverdue,
    decimal ProjectedFine = 0m)
{
    /// <summary>
    /// Falls back to Barcode when Title is null.
    /// </summary>
    public override string ToString() =>
        $"{Title ?? Barcode}, {MemberName}, {DaysOverdue} days overdue";
}
