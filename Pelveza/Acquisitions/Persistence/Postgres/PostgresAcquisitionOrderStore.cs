/*
 * Reads acquisition orders from the authoritative store without change tracking and rebuilds each
 * row as a domain order through one mapping. A lookup by id returns null when no row matches. A
 * listing can filter by a case-insensitive term and sorts by reference. An order's history comes
 * from the shared occurrences, keyed by the id's string form.
 */
using Microsoft.EntityFrameworkCore;
using Pelveza.DomainCore;
using Pelveza.Kernel;
using Pelveza.OperationalHistory;
using Pelveza.OperationalHistory.Persistence.Postgres;
using Pelveza.Persistence.Postgres;

namespace Pelveza.Acquisitions.Persistence.Postgres;

/// <summary>
/// The acquisition orders as the authoritative store holds them, read without tracking.
/// </summary>
public sealed class PostgresAcquisitionOrderStore : IAcquisitionOrderStore
{
    private readonly PelvezaDbContext _db;

    public PostgresAcquisitionOrderStore(PelvezaDbContext db)
    {
        _db = db;
    }

    public async Task<AcquisitionOrder?> GetAsync(AcquisitionOrderId id, CancellationToken ct = default)
    {
        var row = await _db.Set<AcquisitionOrderRow>().AsNoTracking().FirstOrDefaultAsync(x => x.Id == id.Value, ct);
        return row is null ? null : ToDomain(row);
    }

    /// <summary>
    /// A blank search lists every order; otherwise the reference or supplier contains the term,
    /// case-insensitively. Ordered by reference.
    /// </summary>
    public async Task<IReadOnlyList<AcquisitionOrder>> ListAsync(string? search = null, CancellationToken ct = default)
    {
        var query = _db.Set<AcquisitionOrderRow>().AsNoTracking();
        if (!string.IsNullOrWhiteSpace(search))
        {
            // Wrapping the term in % lets ILIKE match it anywhere; a search of " acme " is trimmed
            // and becomes "%acme%".
            var term = $"%{search.Trim()}%";
            query = query.Where(x => EF.Functions.ILike(x.Reference, term) || EF.Functions.ILike(x.Supplier, term));
        }
        // Sorting runs in the database; rows are mapped to domain orders only after they load.
        return (await query.OrderBy(x => x.Reference).ToListAsync(ct)).Select(ToDomain).ToList();
    }

    public Task<IReadOnlyList<Occurrence>> GetHistoryAsync(AcquisitionOrderId id, CancellationToken ct = default) =>
        _db.Occurrences.HistoryOfAsync(id.ToString(), ct);

    /// <summary>
    /// Enum.Parse throws if a row's Status names no AcquisitionOrderStatus member.
    /// </summary>
    private static AcquisitionOrder ToDomain(AcquisitionOrderRow r) => AcquisitionOrder.Rehydrate(
        new AcquisitionOrderId(r.Id), r.Reference, r.Supplier, new ResourceId(r.ResourceId),
        r.QuantityOrdered, r.QuantityReceived, Enum.Parse<AcquisitionOrderStatus>(r.Status), new VersionToken(r.Version));
}
