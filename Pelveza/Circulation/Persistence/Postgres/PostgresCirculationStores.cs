/*
 * Reads circulation state back from the tables the circulation module maps, turning rows into
 * domain objects. Every query is untracked, and filtering and ordering happen in SQL. Rows are
 * fetched first and then mapped in memory. Single lookups return null for a missing key, and
 * members and loans also expose their history from the occurrences table, looked up by the id's
 * string form.
 */
using Microsoft.EntityFrameworkCore;
using Pelveza.DomainCore;
using Pelveza.Kernel;
using Pelveza.OperationalHistory;
using Pelveza.OperationalHistory.Persistence.Postgres;
using Pelveza.Persistence.Postgres;

namespace Pelveza.Circulation.Persistence.Postgres;

/// <summary>
/// The members as the authoritative store holds them. An unknown id reads as null. Reads are
/// not tracked, as in every circulation store here.
/// </summary>
public sealed class PostgresMemberStore : IMemberStore
{
    private readonly PelvezaDbContext _db;

    public PostgresMemberStore(PelvezaDbContext db)
    {
        _db = db;
    }

    public async Task<Member?> GetAsync(MemberId id, CancellationToken ct = default)
    {
        var row = await _db.Set<MemberRow>().AsNoTracking().FirstOrDefaultAsync(x => x.Id == id.Value, ct);
        return row is null ? null : ToDomain(row);
    }

    /// <summary>
    /// A blank search lists every member; otherwise the display name or the external member id
    /// contains the term, case-insensitively. Ordered by display name.
    /// </summary>
    public async Task<IReadOnlyList<Member>> ListAsync(string? search = null, CancellationToken ct = default)
    {
        var query = _db.Set<MemberRow>().AsNoTracking();
        if (!string.IsNullOrWhiteSpace(search))
        {
            // The term is trimmed and wrapped in % for a substring match: " smith " becomes
            // "%smith%", which ILike matches in "Goldsmith" or "SMITHSON" whatever the case.
            var term = $"%{search.Trim()}%";
            // A null external id is excluded explicitly, so such a member can match by display
            // name only.
            query = query.Where(x => EF.Functions.ILike(x.DisplayName, term)
                || (x.ExternalMemberId != null && EF.Functions.ILike(x.ExternalMemberId, term)));
        }
        // Ordering is applied in the query; Rehydrate and Enum.Parse then run on the fetched rows.
        return (await query.OrderBy(x => x.DisplayName).ToListAsync(ct)).Select(ToDomain).ToList();
    }

    /// <summary>
    /// History is looked up by id.ToString(), so it finds only occurrences recorded under that same
    /// string form.
    /// </summary>
    public Task<IReadOnlyList<Occurrence>> GetHistoryAsync(MemberId id, CancellationToken ct = default) =>
        _db.Occurrences.HistoryOfAsync(id.ToString(), ct);

    /// <summary>
    /// Enum.Parse throws on a status name the enum lacks; the members check constraint admits only
    /// 'Active'.
    /// </summary>
    private static Member ToDomain(MemberRow r) => Member.Rehydrate(new MemberId(r.Id), r.DisplayName, r.Phone, r.Email,
        r.Address, r.ExternalMemberId, Enum.Parse<MemberStatus>(r.Status), new VersionToken(r.Version));
}

/// <summary>The loans as the authoritative store holds them.</summary>
public sealed class PostgresLoanStore : ILoanStore
{
    private readonly PelvezaDbContext _db;

    public PostgresLoanStore(PelvezaDbContext db)
    {
        _db = db;
    }

    public async Task<Loan?> GetAsync(LoanId id, CancellationToken ct = default)
    {
        var row = await _db.Set<LoanRow>().AsNoTracking().FirstOrDefaultAsync(x => x.Id == id.Value, ct);
        return row is null ? null : ToDomain(row);
    }

    /// <summary>Ordered by due date.</summary>
    public async Task<IReadOnlyList<Loan>> ListAsync(Guid? memberId = null, CancellationToken ct = default)
    {
        var query = _db.Set<LoanRow>().AsNoTracking();
        // A null memberId lists every loan, still ordered by due date.
        if (memberId is { } member)
            query = query.Where(x => x.MemberId == member);
        return (await query.OrderBy(x => x.DueOn).ToListAsync(ct)).Select(ToDomain).ToList();
    }

    public Task<IReadOnlyList<Occurrence>> GetHistoryAsync(LoanId id, CancellationToken ct = default) =>
        _db.Occurrences.HistoryOfAsync(id.ToString(), ct);

    public Task<bool> IsOnLoanAsync(ItemId itemId, LoanId? excludingLoan = null, CancellationToken ct = default)
    {
        // The status is compared as its stored name, computed before the query so it reaches SQL
        // as a plain value.
        var active = LoanStatus.Active.ToString();
        var query = _db.Set<LoanRow>().AsNoTracking().Where(x => x.ItemId == itemId.Value && x.Status == active);
        // excludingLoan leaves one loan out of the check, so a caller can ask whether the item is
        // on any other active loan. With none given, every active loan of the item counts.
        if (excludingLoan is { } excluded)
            query = query.Where(x => x.Id != excluded.Value);
        return query.AnyAsync(ct);
    }

    private static Loan ToDomain(LoanRow r) => Loan.Rehydrate(new LoanId(r.Id), new MemberId(r.MemberId),
        new ItemId(r.ItemId), r.DueOn, Enum.Parse<LoanStatus>(r.Status), new VersionToken(r.Version));
}

/// <summary>The reservations as the authoritative store holds them.</summary>
public sealed class PostgresReservationStore : IReservationStore
{
    private readonly PelvezaDbContext _db;

    public PostgresReservationStore(PelvezaDbContext db)
    {
        _db = db;
    }

    public async Task<Reservation?> GetAsync(MemberId memberId, ResourceId resourceId, CancellationToken ct = default)
    {
        // Both key parts together identify at most one reservation, given the table's composite
        // key.
        var row = await _db.Set<ReservationRow>().AsNoTracking()
            .FirstOrDefaultAsync(x => x.MemberId == memberId.Value && x.ResourceId == resourceId.Value, ct);
        return row is null ? null : ToDomain(row);
    }

    /// <summary>In the order the places in line were taken.</summary>
    public async Task<IReadOnlyList<Reservation>> ListForResourceAsync(ResourceId resourceId, CancellationToken ct = default) =>
        (await _db.Set<ReservationRow>().AsNoTracking().Where(x => x.ResourceId == resourceId.Value)
            .OrderBy(x => x.PlacedAt).ToListAsync(ct)).Select(ToDomain).ToList();

    /// <summary>
    /// A member's reservations, ordered by when each was placed, as the resource listing is.
    /// </summary>
    public async Task<IReadOnlyList<Reservation>> ListForMemberAsync(MemberId memberId, CancellationToken ct = default) =>
        (await _db.Set<ReservationRow>().AsNoTracking().Where(x => x.MemberId == memberId.Value)
            .OrderBy(x => x.PlacedAt).ToListAsync(ct)).Select(ToDomain).ToList();

    private static Reservation ToDomain(ReservationRow r) =>
        new(new MemberId(r.MemberId), new ResourceId(r.ResourceId), r.PlacedAt);
}

/// <summary>The holds as the authoritative store holds them.</summary>
public sealed class PostgresHoldStore : IHoldStore
{
    private readonly PelvezaDbContext _db;

    public PostgresHoldStore(PelvezaDbContext db)
    {
        _db = db;
    }

    public async Task<Hold?> GetAsync(MemberId memberId, ItemId itemId, CancellationToken ct = default)
    {
        var row = await _db.Set<HoldRow>().AsNoTracking()
            .FirstOrDefaultAsync(x => x.MemberId == memberId.Value && x.ItemId == itemId.Value, ct);
        return row is null ? null : new Hold(new MemberId(row.MemberId), new ItemId(row.ItemId), row.CollectBy);
    }

    /// <summary>Ordered by the date each hold is to be collected by.</summary>
    public async Task<IReadOnlyList<Hold>> ListForMemberAsync(MemberId memberId, CancellationToken ct = default) =>
        (await _db.Set<HoldRow>().AsNoTracking().Where(x => x.MemberId == memberId.Value)
            .OrderBy(x => x.CollectBy).ToListAsync(ct))
        .Select(r => new Hold(new MemberId(r.MemberId), new ItemId(r.ItemId), r.CollectBy)).ToList();
}

/// <summary>The charges as the authoritative store holds them; a discharged charge is gone.</summary>
public sealed class PostgresChargeStore : IChargeStore
{
    private readonly PelvezaDbContext _db;

    public PostgresChargeStore(PelvezaDbContext db)
    {
        _db = db;
    }

    public async Task<Charge?> GetAsync(MemberId memberId, LoanId loanId, CancellationToken ct = default)
    {
        var row = await _db.Set<ChargeRow>().AsNoTracking()
            .FirstOrDefaultAsync(x => x.MemberId == memberId.Value && x.LoanId == loanId.Value, ct);
        return row is null ? null : new Charge(new MemberId(row.MemberId), new LoanId(row.LoanId), row.Amount);
    }

    /// <summary>
    /// Ordered by LoanId, which gives a repeatable order rather than a chronological one.
    /// </summary>
    public async Task<IReadOnlyList<Charge>> ListForMemberAsync(MemberId memberId, CancellationToken ct = default) =>
        (await _db.Set<ChargeRow>().AsNoTracking().Where(x => x.MemberId == memberId.Value)
            .OrderBy(x => x.LoanId).ToListAsync(ct))
        .Select(r => new Charge(new MemberId(r.MemberId), new LoanId(r.LoanId), r.Amount)).ToList();

    /// <summary>
    /// Any remaining row counts as outstanding, since a discharge deletes the row. The amount is
    /// not consulted, so a zero-amount charge still counts.
    /// </summary>
    public Task<bool> HasOutstandingAsync(MemberId memberId, CancellationToken ct = default) =>
        _db.Set<ChargeRow>().AsNoTracking().AnyAsync(x => x.MemberId == memberId.Value, ct);
}
