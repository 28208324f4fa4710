using Pelveza.DomainCore;
using Pelveza.Kernel;
using Pelveza.Persistence.Postgres;
using Pelveza.PrincipalCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Pelveza.ServiceHost;

// Console-first development provisioning: the one founder principal, one
// desk-clerk principal and the acts surface through running software
// (ADR-002 §6; the Development profile). This fixture exists only so
// there is a principal to act as before persisted identity, authorization
// administration, and individual-principal authentication are resolved.
public static class DevelopmentPrincipalFixture
{
    /// <summary>
    /// Fixed ids keep reruns aimed at the same rows, so the conflict clauses below turn a second
    /// run into a no-op.
    /// </summary>
    static readonly Guid Librarian =
        Guid.Parse("11111111-1111-1111-1111-111111111111");
    static readonly Guid Clerk =
        Guid.Parse("22222222-2222-2222-2222-222222222222");
    static readonly Guid SystemPrincipal =
        Guid.Parse("33333333-3333-3333-3333-333333333333");

    /// <summary>
    /// The principal to act as until individual authentication exists; it is the same id that
    /// receives every standing assignment below.
    /// </summary>
    public static PrincipalId DefaultPrincipal => new(Librarian);

    // Idempotent: insert the three development principals and the
    // founder's standing assignments if they are not already present.
    // Development profile only: ADR-014 (PA-1) and ADR-015 (AP-5) own
    // the lawful introduction of principals and standing assignments in
    // every other environment.
    public static async Task ProvisionDevelopmentDataAsync(
        this IServiceProvider services, CancellationToken ct = default)
    {
        // A scope is created because the DbContext is a scoped service; disposing the scope
        // releases it once provisioning ends.
        using var scope = services.CreateScope();
        var environment = scope.ServiceProvider.GetRequiredService<IHostEnvironment>();
        // Checked before the DbContext is resolved, so nothing reaches the database outside
        // Development.
        if (!environment.IsDevelopment())
        {
            throw new InvalidOperationException(
                $"Development test data shall not be provisioned in the " +
                $"'{environment.EnvironmentName}' environment. Outside " +
                "Development the institution's principals arrive through " +
                "the acts that own them (ADR-014 PA-1, ADR-015 AP-5), or " +
                "they do not arrive at all.");
        }
        var db = scope.ServiceProvider.GetRequiredService<PelvezaDbContext>();

        // Principals are written before any assignment, so each assignment row names a principal
        // that already exists.
        await EnsurePrincipalAsync(db, Librarian, PrincipalCategory.Human,
            "Dana Whitfield", ct);
        await EnsurePrincipalAsync(db, Clerk, PrincipalCategory.Human,
            "Desk Clerk", ct);
        // The clerk and system principals get no standing assignments here.
        await EnsurePrincipalAsync(db, SystemPrincipal, PrincipalCategory.System,
            "Pelveza System", ct);

        // The founder acts: every act the completed slices implement.
        foreach (var act in LibrarianActs())
        {
            // Each act is its own statement with no surrounding transaction. A failure partway
            // leaves the earlier rows, and a rerun fills in the rest.
            await EnsureAssignmentAsync(db, Librarian, act, ct);
        }
    }

    /// <summary>
    /// Only acts listed here gain standing. The credential lifecycle, institutional configuration,
    /// migration and desk administration acts are in the catalog but are not assigned.
    /// </summary>
    static IEnumerable<OperationName> LibrarianActs() =>
    [
        LocationActs.Create, LocationActs.Update, LocationActs.Deactivate,
        ResourceActs.Create, ResourceActs.Update, ResourceActs.Retire,
        ItemActs.Create, ItemActs.Link, ItemActs.Transfer, ItemActs.Withdraw,
        ItemActs.MarkMissing, ItemActs.MarkFound, ItemActs.WriteOff,
        Pelveza.Acquisitions.AcquisitionActs.Place,
        Pelveza.Acquisitions.AcquisitionActs.Receive,
        Pelveza.Acquisitions.AcquisitionActs.Cancel,
        // Circulation (ADR-034 §17).
        Pelveza.Circulation.CirculationActs.AdmitMember,
        Pelveza.Circulation.CirculationActs.IssueLoan,
        Pelveza.Circulation.CirculationActs.RenewLoan,
        Pelveza.Circulation.CirculationActs.ReturnLoan,
        Pelveza.Circulation.CirculationActs.PlaceReservation,
        Pelveza.Circulation.CirculationActs.FulfillReservation,
        Pelveza.Circulation.CirculationActs.CollectHold,
        Pelveza.Circulation.CirculationActs.LapseHold,
        Pelveza.Circulation.CirculationActs.EstablishCharge,
        Pelveza.Circulation.CirculationActs.DischargeCharge,
        // Principal administration and the authorization policy: the
        // founder's constitutional capability to govern principals and
        // grant standing.
        Pelveza.PrincipalAdministration.PrincipalAdministrationActs.Establish,
        Pelveza.PrincipalAdministration.PrincipalAdministrationActs.Suspend,
        Pelveza.PrincipalAdministration.PrincipalAdministrationActs.Restore,
        Pelveza.PrincipalAdministration.PrincipalAdministrationActs.Retire,
        Pelveza.Authorization.AuthorizationPolicyActs.Assign,
        Pelveza.Authorization.AuthorizationPolicyActs.Revoke,
        // The reconstitution-accountability boundary declaration
        // (ADR-030 §9).
        Pelveza.ReconstitutionAccountability.ReconstitutionAccountabilityActs.
            DeclareReconstitutionBoundary,
        // Reading is governed: the founder's standing scope holds every
        // read act the completed slices serve.
        LocationActs.Read, LocationActs.History,
        ResourceActs.Read, ResourceActs.History,
        ItemActs.Read, ItemActs.History,
        Pelveza.Acquisitions.AcquisitionActs.Read,
        Pelveza.Acquisitions.AcquisitionActs.History,
        Pelveza.Circulation.CirculationActs.ReadMember,
        Pelveza.Circulation.CirculationActs.MemberHistory,
        Pelveza.Circulation.CirculationActs.ReadLoan,
        Pelveza.Circulation.CirculationActs.LoanHistory,
        Pelveza.Circulation.CirculationActs.ReadReservation,
        Pelveza.Circulation.CirculationActs.ReadHold,
        Pelveza.Circulation.CirculationActs.ReadCharge,
        Pelveza.ReconstitutionAccountability.ReconstitutionAccountabilityActs.
            ReadBoundary,
        Pelveza.ReconstitutionAccountability.ReconstitutionAccountabilityActs.
            BoundaryHistory,
        // Reporting (orchestration).
        Pelveza.Orchestration.ReportingActs.CollectionSummary,
        Pelveza.Orchestration.ReportingActs.OutstandingAcquisitions,
        Pelveza.Orchestration.ReportingActs.Occurrences,
    ];

    /// <summary>
    /// Interpolated values are sent as parameters. The category and recognition are stored as their
    /// enum names. A principal that already exists is left unchanged, even if its display name
    /// differs.
    /// </summary>
    static Task EnsurePrincipalAsync(PelvezaDbContext db, Guid id,
        PrincipalCategory category, string displayName, CancellationToken ct)
        => db.Database.ExecuteSqlAsync(
            $"""
            INSERT INTO principals ("Id", "Category", "DisplayName", "Recognition", "IsConstitutiveRecovery", "Version")
            VALUES ({id}, {category.ToString()}, {displayName}, {PrincipalRecognition.Active.ToString()}, false, 0)
            ON CONFLICT ("Id") DO NOTHING
            """, ct);

    /// <summary>
    /// With no conflict target, a clash on any unique constraint skips the row instead of failing.
    /// </summary>
    static Task EnsureAssignmentAsync(PelvezaDbContext db,
        Guid principalId, OperationName act, CancellationToken ct)
        => db.Database.ExecuteSqlAsync(
            $"""
            INSERT INTO standing_assignments ("PrincipalId", "Act", "Scope")
            VALUES ({principalId}, {act.Value}, NULL)
            ON CONFLICT DO NOTHING
            """, ct);
}
