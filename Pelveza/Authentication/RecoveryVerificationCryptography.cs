using System.Security.Cryptography;
using Konscious.Security.Cryptography;
using Pelveza.Kernel;

namespace Pelveza.Authentication;

/// <summary>
/// Persisted verifier material for the deployment-resident recovery
/// constituent. The concrete verifier is deliberately outside the shared
/// recovery root: the deployment supplies storage and availability; this
/// assembly supplies the verification mechanics for v1.
/// </summary>
public sealed record Argon2RecoveryVerifier(
    string Algorithm,
    int MemoryKib,
    int Iterations,
    int Parallelism,
    byte[] Salt,
    byte[] Verifier)
{
    public const string Argon2id = "argon2id";
}

/// <summary>
/// Importable deployment-resident recovery verifier. It recognises
/// a passphrase-derived presentation, never a raw fixed secret compared by a
/// client string check. The relying system stores and resupplies
/// <see cref="Argon2RecoveryVerifier"/> through the deployment; recovery root
/// storage is forbidden and the root owns the challenge freshness.
/// </summary>
public sealed class Argon2DeploymentResidentVerifier : IRecoveryConstituentVerifier
{
    /// <summary>
    /// Argon2id memory cost in KiB; 64 * 1024 KiB is 64 MiB per derivation.
    /// </summary>
    public const int DefaultMemoryKib = 64 * 1024;
    public const int DefaultIterations = 3;
    public const int DefaultParallelism = 4;
    /// <summary>
    /// Sizes in bytes: a 16-byte salt and a 32-byte derived verifier.
    /// </summary>
    public const int SaltBytes = 16;
    public const int VerifierBytes = 32;

    private readonly Argon2RecoveryVerifier _stored;
    public Argon2DeploymentResidentVerifier(Argon2RecoveryVerifier stored)
        => _stored = stored ?? throw new ArgumentNullException(nameof(stored));

    /// <summary>
    /// Identifies this verifier as the deployment-resident constituent of the recovery root.
    /// </summary>
    public RecoveryConstituent Constituent => RecoveryConstituent.DeploymentResident;

    /// <returns>True only for a presentation of the passphrase whose verifier
    /// was supplied by the relying system.</returns>
    public bool Verify(RecoveryConstituentPresentation presentation, RecoveryChallenge challenge)
    {
        ArgumentNullException.ThrowIfNull(presentation);
        // Each call re-derives with the stored cost parameters, so one check costs about as much
        // as enrolment did.
        return PassphraseVerification.Verify(presentation.Material, Stored(_stored));
    }

    public static Argon2RecoveryVerifier Enrol(
        string passphrase,
        int memoryKib = DefaultMemoryKib,
        int iterations = DefaultIterations,
        int parallelism = DefaultParallelism)
    {
        // Blank and whitespace-only passphrases are rejected before any key derivation runs.
        if (string.IsNullOrWhiteSpace(passphrase))
        {
            throw new ArgumentException(
                "A recovery passphrase is required.", nameof(passphrase));
        }

        // The cost parameters are stored with the result so later checks derive with the same
        // settings even if the defaults change.
        var stored = PassphraseVerification.Enrol(passphrase, memoryKib, iterations, parallelism);
        return new Argon2RecoveryVerifier(
            stored.Algorithm,
            stored.MemoryKib,
            stored.Iterations,
            stored.Parallelism,
            stored.Salt,
            stored.Verifier);
    }

    /// <summary>
    /// Copies the record field by field into the shared verifier shape and keeps the stored
    /// parameters as they are.
    /// </summary>
    private static PassphraseVerifier Stored(Argon2RecoveryVerifier recovery)
        => new(
            recovery.Algorithm,
            recovery.MemoryKib,
            recovery.Iterations,
            recovery.Parallelism,
            recovery.Salt,
            recovery.Verifier);
}
