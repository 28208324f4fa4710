namespace Pelveza.Persistence.Postgres;

/// <summary>
/// A passphrase's verifier: one row per principal holding one, absent while the
/// principal holds no passphrase. <see cref="SlotState"/> and
/// <see cref="ContinuationCutoff"/> carry the slot's lifecycle and continuation
/// cutoff; <see cref="Version"/> is the row's own version.
/// </summary>
public sealed class PassphraseVerifierRow
{
    public Guid PrincipalId { get; set; }
    public string Algorithm { get; set; } = string.Empty;
    public int MemoryKib { get; set; }
    public int Iterations { get; set; }
    public int Parallelism { get; set; }
    public byte[] Salt { get; set; } = Array.Empty<byte>();
    public byte[] Verifier { get; set; } = Array.Empty<byte>();
    public DateTimeOffset EstablishedAt { get; set; }
    /// <summary>
    /// Stored as a string and matched ordinally, so "Active" and "Revoked" must be written in
    /// exactly this case.
    /// </summary>
    public string SlotState { get; set; } = "Active";
    /// <summary>
    /// Null while never revoked; the continuation source takes the later of this and the system
    /// key's cutoff.
    /// </summary>
    public DateTimeOffset? ContinuationCutoff { get; set; }
    public long Version { get; set; }
}
