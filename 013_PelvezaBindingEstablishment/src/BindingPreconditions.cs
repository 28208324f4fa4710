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

    internal sealed record Outcome(bool Satisfied, string Detail);
}
