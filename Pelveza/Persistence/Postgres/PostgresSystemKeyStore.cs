/*
 * Reads one principal's system verification key row and classifies it like the passphrase store:
 * no row is Absent, empty public-key bytes are an IntegrityFailure, a slot not exactly Active is
 * NotCurrent, and otherwise the key bytes are returned as usable. Slot exposes the row's
 * lifecycle, cutoff and version, and Lifecycle is also used by the passphrase store to map stored
 * state strings.
 */
using Pelveza.Authentication;
using Pelveza.PrincipalCore;
using Microsoft.EntityFrameworkCore;

namespace Pelveza.Persistence.Postgres;

/// <summary>
/// The durable system-credential-key store backed by the PostgreSQL context. Every read
/// is no-tracking, so no read here serves a stale tracked row where the key was revoked,
/// changed, or continued elsewhere.
/// </summary>
public sealed class PostgresSystemKeyStore : ISystemKeyStore
{
    private readonly PelvezaDbContext _db;

    public PostgresSystemKeyStore(PelvezaDbContext db)
    {
        _db = db;
    }

    public SystemVerificationKeyRead Read(PrincipalId principal)
    {
        var row = Row(principal);
        if (row is null)
            return SystemVerificationKeyRead.Absent;
        if (row.SubjectPublicKeyInfo.Length == 0)
            return SystemVerificationKeyRead.IntegrityFailure;
        if (!string.Equals(row.SlotState, "Active", StringComparison.Ordinal))
            return SystemVerificationKeyRead.NotCurrent;
        return SystemVerificationKeyRead.Usable(new SystemVerificationKey(row.SubjectPublicKeyInfo));
    }

    public CredentialSlot Slot(PrincipalId principal)
    {
        var row = Row(principal);
        return row is null
            ? CredentialSlot.Empty
            : new CredentialSlot(Lifecycle(row.SlotState), row.ContinuationCutoff, row.Version);
    }

    private SystemVerificationKeyRow? Row(PrincipalId principal)
    {
        // SingleOrDefault throws when several rows match one principal.
        return _db.SystemVerificationKeys.AsNoTracking().SingleOrDefault(k => k.PrincipalId == principal.Value);
    }

    internal static CredentialSlotLifecycle Lifecycle(string stored)
    {
        // Matching is exact, so any other string, including "active" in lower case, maps to Empty
        // instead of throwing.
        return stored switch
        {
            "Active" => CredentialSlotLifecycle.Active,
            "Revoked" => CredentialSlotLifecycle.Revoked,
            _ => CredentialSlotLifecycle.Empty,
        };
    }
}
