using Pelveza.DomainCore;
using Pelveza.OperationalHistory;

namespace Pelveza.Circulation;

/// <summary>
/// The circulation context's view of the persisted members and the member's own
/// history.
/// </summary>
public interface IMemberStore
{
    /// <summary>Obtains the member with the given identity — its current projection.</summary>
    Task<Member> GetAsync(MemberId id, CancellationToken ct = default);

    /// <summary>Lists the persisted members, filtered by a search term.</summary>
    Task<IReadOnlyList<Member>> ListAsync(string? search = null, CancellationToken ct = default);

    /// <summary>Obtains the member's retained occurrence timeline — its history.</summary>
    Task<IReadOnlyList<Occurrence>> GetHistoryAsync(MemberId id, CancellationToken ct = default);
}

/// <summary>
/// The circulation context's view of its persisted loans and the history retained
/// against them.
/// </summary>
public interface ILoanStore
{
    /// <summary>Obtains the loan with the given identity.</summary>
    Task<Loan> GetAsync(LoanId id, CancellationToken ct = default);

    /// <summary>
    /// Lists the persisted loans, by member: given a non-null
    /// <paramref name="memberId"/>, only that member's loans,
    /// else every loan.
    /// </summary>
    Task<IReadOnlyList<Loan>> ListAsync(Guid? memberId = null, CancellationToken ct = default);

    /// <summary>Obtains the occurrence history recorded against the given loan.</summary>
    Task<IReadOnlyList<Occurrence>> GetHistoryAsync(LoanId id, CancellationToken ct = default);

    /// <summary>
    /// Whether any <b>active</b> loan holds <paramref name="itemId"/> — a copy is
    /// held out at most once.
    /// <para>
    /// With <paramref name="excludingLoan"/> given, that one loan does not count,
    /// so a loan is never blocked by its own hold.
    /// </para>
    /// </summary>
    Task<bool> IsOnLoanAsync(ItemId itemId, LoanId? excludingLoan = null, CancellationToken ct = default);
}

/// <summary>The circulation context's view of its persisted holds.</summary>
public interface IHoldStore
{
    /// <summary>Obtains the hold the member has placed on the given copy.</summary>
    Task<Hold> GetAsync(MemberId memberId, ItemId itemId, CancellationToken ct = default);

    /// <summary>Lists the holds the member has placed.</summary>
    Task<IReadOnlyList<Hold>> ListForMemberAsync(MemberId memberId, CancellationToken ct = default);
}

/// <summary>The circulation context's view of its persisted reservations.</summary>
public interface IReservationStore
{
    /// <summary>Obtains the member's reservation on the given resource.</summary>
    Task<Reservation> GetAsync(MemberId memberId, ResourceId resourceId, CancellationToken ct = default);

    /// <summary>Lists the reservations placed on the given resource.</summary>
    Task<IReadOnlyList<Reservation>> ListForResourceAsync(ResourceId resourceId, CancellationToken ct = default);

    /// <summary>Lists the reservations the member has placed.</summary>
    Task<IReadOnlyList<Reservation>> ListForMemberAsync(MemberId memberId, CancellationToken ct = default);
}

/// <summary>The circulation context's view of its persisted charges.</summary>
public interface IChargeStore
{
    /// <summary>Obtains the charge raised against the member for the given loan.</summary>
    Task<Charge> GetAsync(MemberId memberId, LoanId loanId, CancellationToken ct = default);

    /// <summary>Lists the charges raised against the member.</summary>
    Task<IReadOnlyList<Charge>> ListForMemberAsync(MemberId memberId, CancellationToken ct = default);

    /// <summary>Whether the member has any charge still outstanding.</summary>
    Task<bool> HasOutstandingAsync(MemberId memberId, CancellationToken ct = default);
}
