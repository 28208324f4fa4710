/*
 * Reads one principal's passphrase verifier row and classifies it. Read checks in a fixed order:
 * no row gives Absent, a non-argon2id algorithm, a non-positive cost or an empty salt or verifier
 * gives IntegrityFailure, a slot not exactly Active gives NotCurrent, and only then a usable
 * verifier. Slot reports the same row's lifecycle, cutoff and version through the system key
 * store's Lifecycle mapping.
 */
using Pelveza.Authentication;
using Pelveza.PrincipalCore;
using Microsoft.EntityFrameworkCore;

namespace Pelveza.Persistence.Postgres;

/// <summary>
/// The durable passphrase verifier store backed by the PostgreSQL context. Every read is
/// no-tracking, so no read here serves a stale tracked row where the verifier was
/// revoked, changed, or continued elsewhere.
/// </summary>
public sealed class PostgresPassphraseVerifierStore : IPassphraseVerifierStore
{
    private readonly PelvezaDbContext _db;

    public PostgresPassphraseVerifierStore(PelvezaDbContext db)
    {
        _db = db;
    }

    public PassphraseVerifierRead Read(PrincipalId principal)
    {
        var row = Row(principal);
        if (row is null)
            return PassphraseVerifierRead.Absent;
        // Integrity is checked before slot state, so a malformed revoked row reports
        // IntegrityFailure rather than NotCurrent.
        if (!string.Equals(row.Algorithm, "argon2id", StringComparison.Ordinal)
            || row.MemoryKib <= 0 || row.Iterations <= 0 || row.Parallelism <= 0
            || row.Salt.Length == 0 || row.Verifier.Length == 0)
            return PassphraseVerifierRead.IntegrityFailure;
        if (!string.Equals(row.SlotState, "Active", StringComparison.Ordinal))
            return PassphraseVerifierRead.NotCurrent;
        return PassphraseVerifierRead.Usable(
            new PassphraseVerifier(
                row.Algorithm,
                row.MemoryKib,
                row.Iterations,
                row.Parallelism,
                row.Salt,
                row.Verifier));
    }

    /// <summary>
    /// Slot does no integrity check, so a row Read rejects still reports its stored lifecycle and
    /// version.
    /// </summary>
    public CredentialSlot Slot(PrincipalId principal)
    {
        var row = Row(principal);
        return row is null
            ? CredentialSlot.Empty
            : new CredentialSlot(PostgresSystemKeyStore.Lifecycle(row.SlotState), row.ContinuationCutoff, row.Version);
    }

    private PassphraseVerifierRow? Row(PrincipalId principal)
    {
        // SingleOrDefault throws if several rows match one principal rather than picking one.
        return _db.PassphraseVerifiers.AsNoTracking().SingleOrDefault(v => v.PrincipalId == principal.Value);
    }
}
