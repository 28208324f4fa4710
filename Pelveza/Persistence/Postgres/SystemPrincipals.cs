using Microsoft.EntityFrameworkCore;
using Pelveza.PrincipalCore;

namespace Pelveza.Persistence.Postgres;

/// <summary>The installation's two System Principals as the store records them.</summary>
public static class SystemPrincipals
{
    /// <summary>
    /// The bootstrap System Principal the first-run and bootstrap acts are recorded under: an Active System
    /// Principal other than the constitutive Recovery System Principal, which holds only its one constitutive
    /// act. Null when the installation has enrolled none.
    /// </summary>
    public static async Task<PrincipalId?> BootstrapActorAsync(PelvezaDbContext db, CancellationToken ct = default)
    {
        var system = PrincipalCategory.System.ToString();
        var active = PrincipalRecognition.Active.ToString();
        var id = await db.Principals.AsNoTracking()
            .Where(p => p.Category == system && p.Recognition == active && !p.IsConstitutiveRecovery)
            .OrderBy(p => p.Id)
            .Select(p => (Guid?)p.Id)
            .FirstOrDefaultAsync(ct);
        return id is { } value ? new PrincipalId(value) : null;
    }

    /// <summary>The constitutive Recovery System Principal; null when none is recorded.</summary>
    public static async Task<PrincipalId?> RecoveryPrincipalAsync(PelvezaDbContext db, CancellationToken ct = default)
    {
        var id = await db.Principals.AsNoTracking()
            .Where(p => p.IsConstitutiveRecovery).Select(p => (Guid?)p.Id).FirstOrDefaultAsync(ct);
        return id is { } value ? new PrincipalId(value) : null;
    }
}
