using Microsoft.EntityFrameworkCore;
using Pelveza.InstitutionalConfiguration;
using Pelveza.Persistence.Postgres;

namespace Pelveza.BindingEstablishment;

/// <summary>
/// The binding's structural preconditions, re-validated as live reads at the actor.
/// </summary>
internal sealed class BindingPreconditions
{
    /// <summary>
    /// The database and configuration store are held so that checks read current state rather than
    /// values captured when the request arrived.
    /// </summary>
    private readonly PelvezaDbContext _db;
    private readonly IInstitutionalConfigurationStore _configuration;

    public BindingPreconditions(PelvezaDbContext db, IInstitutionalConfigurationStore configuration)
    {
        _db = db;
        _configuration = configuration;
    }

    /// <summary>
    /// The facts the host's route checks before asking: <paramref name="principal"/> is the first
    /// administrator (the subject of the earliest FirstAdministratorEstablished occurrence, a read the
    /// binding authority grants) and holds an Active passphrase slot, and the institution is configured.
    /// </summary>
    internal async Task<Outcome> CheckAsync(Guid principal, CancellationToken ct = default)
    {
        var first = await _db.Occurrences.AsNoTracking()
            .Where(o => o.Type == "FirstAdministratorEstablished")
            .OrderBy(o => o.OccurredAt)
            .Select(o => o.SubjectRef)
            .FirstOrDefaultAsync(ct);
        if (!Guid.TryParse(first, out var administrator) || administrator != principal)
        {
            return new Outcome(false, "Only the first administrator may establish the installation binding.");
        }

        if (!await _db.PassphraseVerifiers.AsNoTracking()
                .AnyAsync(v => v.PrincipalId == principal && v.SlotState == "Active", ct))
        {
            return new Outcome(false, "The administrator holds no credential yet.");
        }

        return (await _configuration.GetAsync(ct)).Source == ConfigurationSource.Configured
            ? new Outcome(true, "The first administrator holds an active credential and the institution is configured.")
            : new Outcome(false, "The institution is not configured yet.");
    }

    internal sealed record Outcome(bool Satisfied, string Detail);
}
