using Microsoft.EntityFrameworkCore;
using Pelveza.Kernel;
using Pelveza.Persistence;
using Pelveza.Persistence.Postgres;
using Pelveza.PrincipalCore;
using Pelveza.PrincipalCore.Persistence.Postgres;

namespace Pelveza.PrincipalAdministration.Persistence.Postgres;

/// <summary>
/// Principal administration writes the core principals table: an established principal is
/// inserted at the initial version, and a recognition change supersedes the row at the version
/// the caller read. It maps no table of its own.
/// </summary>
public sealed class PrincipalAdministrationPersistenceModule : IPersistenceModule
{
    public void ConfigureModel(ModelBuilder modelBuilder)
    {
    }

    public IReadOnlyList<PersistenceContribution> TryContribute(StateEffect effect) => effect switch
    {
        EstablishPrincipalEffect establish => [new AddTrackedRow(ToRow(establish.Principal, VersionToken.Initial))],
        SupersedePrincipalRecognitionEffect supersede =>
        [
            new CompareAndSupersedeRow(ToRow(supersede.Principal, supersede.ExpectedVersion.Next()),
                [nameof(PrincipalRow.Recognition)], nameof(PrincipalRow.Version), supersede.ExpectedVersion.Value),
        ],
        _ => [],
    };

    private static PrincipalRow ToRow(Principal p, VersionToken version) => new()
    {
        Id = p.Id.Value, Category = p.Category.ToString(), DisplayName = p.DisplayName,
        Recognition = p.Recognition.ToString(), Version = version.Value,
    };

    internal static PrincipalLifecycleSubject ToSubject(PrincipalRow r) => new(
        new Principal(new PrincipalId(r.Id), Enum.Parse<PrincipalCategory>(r.Category), r.DisplayName,
            Enum.Parse<PrincipalRecognition>(r.Recognition)),
        new VersionToken(r.Version), r.IsConstitutiveRecovery);
}

/// <summary>
/// Every recorded principal as a lifecycle subject. A blank search lists all; otherwise the
/// display name contains the term, case-insensitively. Ordered by display name.
/// </summary>
public sealed class PostgresPrincipalRegistry : IPrincipalRegistry
{
    private readonly PelvezaDbContext _db;

    public PostgresPrincipalRegistry(PelvezaDbContext db)
    {
        _db = db;
    }

    public async Task<IReadOnlyList<PrincipalLifecycleSubject>> ListAsync(string? search = null, CancellationToken ct = default)
    {
        var query = _db.Principals.AsNoTracking();
        if (!string.IsNullOrWhiteSpace(search))
        {
            var term = $"%{search.Trim()}%";
            query = query.Where(x => EF.Functions.ILike(x.DisplayName, term));
        }
        return (await query.OrderBy(x => x.DisplayName).ToListAsync(ct))
            .Select(PrincipalAdministrationPersistenceModule.ToSubject).ToList();
    }
}

/// <summary>One principal as a lifecycle subject, or null when no principal has the id.</summary>
public sealed class PostgresPrincipalLifecycleSubjects : IPrincipalLifecycleSubjects
{
    private readonly PelvezaDbContext _db;

    public PostgresPrincipalLifecycleSubjects(PelvezaDbContext db)
    {
        _db = db;
    }

    public async Task<PrincipalLifecycleSubject?> FindAsync(PrincipalId id, CancellationToken ct = default)
    {
        var row = await _db.Principals.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id.Value, ct);
        return row is null ? null : PrincipalAdministrationPersistenceModule.ToSubject(row);
    }
}
