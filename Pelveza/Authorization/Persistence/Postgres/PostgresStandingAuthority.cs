using Microsoft.EntityFrameworkCore;
using Pelveza.Kernel;
using Pelveza.Persistence.Postgres;
using Pelveza.PrincipalCore;

namespace Pelveza.Authorization.Persistence.Postgres;

/// <summary>
/// The standing assignments authorization evaluates, read from the standing_assignments table.
/// </summary>
public sealed class PostgresStandingAuthoritySource : IStandingAuthoritySource
{
    private readonly PelvezaDbContext _db;

    public PostgresStandingAuthoritySource(PelvezaDbContext db)
    {
        _db = db;
    }

    public IReadOnlyList<StandingAssignment> For(PrincipalId principal) =>
        _db.Set<StandingAssignmentRow>().AsNoTracking()
            .Where(x => x.PrincipalId == principal.Value)
            .ToList().Select(ToAssignment).ToList();

    internal static StandingAssignment ToAssignment(StandingAssignmentRow r) =>
        new(new PrincipalId(r.PrincipalId), new OperationName(r.Act), r.Scope);
}

/// <summary>
/// A principal's standing assignments for administration, ordered by act and scope.
/// </summary>
public sealed class PostgresStandingAssignmentRegistry : IStandingAssignmentRegistry
{
    private readonly PelvezaDbContext _db;

    public PostgresStandingAssignmentRegistry(PelvezaDbContext db)
    {
        _db = db;
    }

    public async Task<IReadOnlyList<StandingAssignment>> ListForAsync(PrincipalId principal, CancellationToken ct = default) =>
        (await _db.Set<StandingAssignmentRow>().AsNoTracking()
            .Where(x => x.PrincipalId == principal.Value)
            .OrderBy(x => x.Act).ThenBy(x => x.Scope)
            .ToListAsync(ct))
        .Select(PostgresStandingAuthoritySource.ToAssignment).ToList();
}

/// <summary>
/// The constitutive recovery principal's one act: held only by the principal whose row carries
/// the constitutive recovery flag, which the principals table allows on one active system
/// principal at most.
/// </summary>
public sealed class PostgresConstitutiveAuthoritySource : IConstitutiveAuthoritySource
{
    private readonly PelvezaDbContext _db;

    public PostgresConstitutiveAuthoritySource(PelvezaDbContext db)
    {
        _db = db;
    }

    public bool HoldsConstitutively(PrincipalId principal, OperationName act) =>
        act == ConstitutiveActs.RecoverInstitutionalAdministration
        && _db.Principals.AsNoTracking().Any(p => p.Id == principal.Value && p.IsConstitutiveRecovery);
}
