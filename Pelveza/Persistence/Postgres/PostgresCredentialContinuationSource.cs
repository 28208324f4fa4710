using Pelveza.Authentication;
using Pelveza.PrincipalCore;
using Microsoft.EntityFrameworkCore;

namespace Pelveza.Persistence.Postgres;

/// <summary>
/// The PostgreSQL continuation source. It reads the per-principal continuation cutoff
/// from whichever of that principal's credential rows hold one, the passphrase verifier
/// and the system key, and takes the latest of them. Every read is deliberately
/// no-tracking: the revocation that wrote the cutoff happened on a separate
/// <see cref="PelvezaDbContext"/> instance, and a tracked read here would serve whatever
/// this context first loaded rather than what the database holds.
/// </summary>
public sealed class PostgresCredentialContinuationSource : ICredentialContinuationSource, IContextTerminationSource
{
    private readonly PelvezaDbContext _db;

    public PostgresCredentialContinuationSource(PelvezaDbContext db)
    {
        _db = db;
    }

    public DateTimeOffset? CutoffFor(PrincipalId principal)
    {
        // SingleOrDefault throws if a principal has more than one verifier row, so this relies on
        // one row per principal. No row gives null, the same as a row with no cutoff.
        var fromPassphrase = _db.PassphraseVerifiers
            .AsNoTracking()
            .Where(v => v.PrincipalId == principal.Value)
            .Select(v => v.ContinuationCutoff)
            .SingleOrDefault();
        // Read separately from the passphrase, so a principal holding only a system key still
        // yields that key's cutoff.
        var fromSystemKey = _db.SystemVerificationKeys
            .AsNoTracking()
            .Where(k => k.PrincipalId == principal.Value)
            .Select(k => k.ContinuationCutoff)
            .SingleOrDefault();
        // Either side may be null; the later of the two wins, so revoking either credential is
        // enough to move the cutoff forward.
        return ContinuationCutoff.Latest(fromPassphrase, fromSystemKey);
    }

    /// <summary>
    /// A use established before the cutoff is refused; how a null cutoff is treated is left to
    /// ContinuationCutoff.Refuses.
    /// </summary>
    public bool RefusesContinuedUse(PrincipalId principal, DateTimeOffset establishedAt)
    {
        return ContinuationCutoff.Refuses(CutoffFor(principal), establishedAt);
    }
}
