namespace Pelveza.Circulation.Persistence.Postgres;

/// <summary>
/// A member's row: identity, display name, the contact details the library holds (null when
/// not recorded), status, and the row's version.
/// </summary>
public sealed class MemberRow
{
    public Guid Id { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? Address { get; set; }
    public string? ExternalMemberId { get; set; }
    public string Status { get; set; } = string.Empty;
    public long Version { get; set; }
}

/// <summary>
/// A loan's row: identity, the member and item, the due date, status, and the row's version.
/// </summary>
public sealed class LoanRow
{
    public Guid Id { get; set; }
    public Guid MemberId { get; set; }
    public Guid ItemId { get; set; }
    public DateTimeOffset DueOn { get; set; }
    public string Status { get; set; } = string.Empty;
    public long Version { get; set; }
}

/// <summary>A reservation's row, keyed by the member and the resource reserved.</summary>
public sealed class ReservationRow
{
    public Guid MemberId { get; set; }
    public Guid ResourceId { get; set; }
    public DateTimeOffset PlacedAt { get; set; }
}

/// <summary>A hold's row, keyed by the member and the item set aside.</summary>
public sealed class HoldRow
{
    public Guid MemberId { get; set; }
    public Guid ItemId { get; set; }
    public DateTimeOffset CollectBy { get; set; }
}

/// <summary>A charge's row, keyed by the member and the loan it arose from.</summary>
public sealed class ChargeRow
{
    public Guid MemberId { get; set; }
    public Guid LoanId { get; set; }
    public decimal Amount { get; set; }
}
