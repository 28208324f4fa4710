namespace Pelveza.Persistence.Postgres;

/// <summary>
/// A recovery verifier's row: the derivation parameters, salt and verifier bytes, and
/// the row's version.
/// </summary>
public sealed class RecoveryVerifierRow
{
    /// <summary>
    /// Unlike the passphrase row, this row has no slot state or cutoff and is keyed by its own Id.
    /// </summary>
    public Guid Id { get; set; }
    /// <summary>
    /// Holds the same derivation parameters as a passphrase verifier row.
    /// </summary>
    public string Algorithm { get; set; } = string.Empty;
    public int MemoryKib { get; set; }
    public int Iterations { get; set; }
    public int Parallelism { get; set; }
    public byte[] Salt { get; set; } = Array.Empty<byte>();
    public byte[] Verifier { get; set; } = Array.Empty<byte>();
    public long Version { get; set; }
}
