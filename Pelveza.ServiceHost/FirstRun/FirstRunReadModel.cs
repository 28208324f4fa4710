using Microsoft.EntityFrameworkCore;
using Pelveza.Contracts;
using Pelveza.InstitutionalConfiguration;
using Pelveza.Persistence.Postgres;
using Pelveza.PrincipalCore;

namespace Pelveza.ServiceHost.FirstRun;

/// <summary>The first administrator as the first-run ceremony recorded them.</summary>
public sealed record FirstAdministrator(Guid PrincipalId, string DisplayName);

/// <summary>
/// First-launch preconditions: a deterministic, read-only join of declared state, never an
/// enforcement decision of its own. It reads the principals, the passphrase verifiers and the
/// occurrences directly, so it answers the same under the Development tolerance, where no
/// credential store is registered.
/// </summary>
public sealed class FirstRunReadModel(PelvezaDbContext db, IInstitutionalConfigurationStore configuration)
{
    /// <summary>
    /// The occurrence the establish-administrator act records; its subject is the administrator's
    /// id. The earliest one names the first administrator.
    /// </summary>
    public const string AdministratorEstablishedType = "FirstAdministratorEstablished";

    /// <summary>
    /// The occurrence the binding authority records when it establishes the installation binding.
    /// The host holds no grant on the binding's own table, so the occurrence is what it reads.
    /// </summary>
    public const string BindingEstablishedType = "InstallationBindingEstablished";

    public async Task<FirstAdministrator?> FirstAdministratorAsync(CancellationToken ct = default)
    {
        var subject = await db.Occurrences.AsNoTracking()
            .Where(o => o.Type == AdministratorEstablishedType)
            .OrderBy(o => o.OccurredAt)
            .Select(o => o.SubjectRef)
            .FirstOrDefaultAsync(ct);
        if (!Guid.TryParse(subject, out var id))
        {
            return null;
        }

        var row = await db.Principals.AsNoTracking().SingleOrDefaultAsync(p => p.Id == id, ct);
        return row is null ? null : new FirstAdministrator(row.Id, row.DisplayName);
    }

    /// <summary>
    /// The deployment's first-run status. The credential counts only while the administrator's
    /// passphrase slot is Active; configured means a recorded configuration, not the initial default.
    /// </summary>
    public async Task<FirstRunStatus> ReadAsync(CancellationToken ct = default)
    {
        var administrator = await FirstAdministratorAsync(ct);
        var credential = administrator is not null && await db.PassphraseVerifiers.AsNoTracking()
            .AnyAsync(v => v.PrincipalId == administrator.PrincipalId && v.SlotState == "Active", ct);
        var configured = (await configuration.GetAsync(ct)).Source == ConfigurationSource.Configured;
        var bound = await db.Occurrences.AsNoTracking().AnyAsync(o => o.Type == BindingEstablishedType, ct);
        return new FirstRunStatus(
            administrator is not null, credential, configured, bound,
            administrator?.PrincipalId, administrator?.DisplayName);
    }

    /// <summary>
    /// The bootstrap System Principal the first-run acts are recorded under: an Active System
    /// Principal other than the constitutive Recovery System Principal, which holds only its one
    /// constitutive act. Null when the installation has enrolled none.
    /// </summary>
    public Task<PrincipalId?> BootstrapActorAsync(CancellationToken ct = default) => SystemPrincipals.BootstrapActorAsync(db, ct);
}
