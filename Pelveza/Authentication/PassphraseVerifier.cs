using System.Security.Cryptography;
using System.Text;
using Konscious.Security.Cryptography;

namespace Pelveza.Authentication;

/// <summary>
/// The locally retained verification parameters of one principal's
/// passphrase: the algorithm identifier, its cost parameters, the salt, and
/// the derived verifier. These are <b>not</b> secret — they may be retained
/// in plaintext (the refinement's vault carries no passphrase material) —
/// and holding them conveys nothing but the ability to check a passphrase.
/// </summary>
public sealed record PassphraseVerifier(
    string Algorithm,
    int MemoryKib,
    int Iterations,
    int Parallelism,
    byte[] Salt,
    byte[] Verifier)
{
    /// <summary>The single accepted algorithm identifier.</summary>
    public const string Argon2id = "argon2id";
}

/// <summary>Enrollment and bounded verification of a passphrase verifier.</summary>
public static class PassphraseVerification
{
    /// <summary>
    /// The approved baseline memory cost for retaining user verifiers, in
    /// KiB (64 MiB).
    /// </summary>
    public const int DefaultMemoryKib = 65536;

    /// <summary>The default Argon2id iteration count.</summary>
    public const int DefaultIterations = 3;

    /// <summary>The default Argon2id parallelism.</summary>
    public const int DefaultParallelism = 4;

    /// <summary>The per-verifier salt length in bytes.</summary>
    public const int SaltBytes = 16;

    /// <summary>The derived verifier length in bytes.</summary>
    public const int VerifierBytes = 32;

    /// <summary>
    /// Enrolls a verifier for the passphrase under fresh random salt and the
    /// stated cost parameters; no reusable wrapped passphrase is made.
    /// </summary>
    public static PassphraseVerifier Enrol(string passphrase, int memoryKib = DefaultMemoryKib,
        int iterations = DefaultIterations, int parallelism = DefaultParallelism)
    {
        // Enrolment rejects null, empty and whitespace-only passphrases. Verify rejects only null
        // and empty.
        if (string.IsNullOrWhiteSpace(passphrase))
        {
            throw new ArgumentException("A passphrase is required.", nameof(passphrase));
        }

        // A fresh 16-byte salt on every enrolment means the same passphrase enrolled twice yields
        // different verifiers.
        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        // The defaults are 65536 KiB (64 MiB) of memory, 3 iterations, parallelism 4, and a
        // 32-byte output.
        var verifier = Derive(passphrase, salt, memoryKib, iterations, parallelism, VerifierBytes);

        return new PassphraseVerifier(PassphraseVerifier.Argon2id, memoryKib, iterations, parallelism, salt, verifier);
    }

    /// <summary>
    /// Checks a passphrase against a verifier by deriving under the
    /// <b>stored</b> parameters and comparing in constant time. An unknown
    /// algorithm identifier is a fixed failure, never an implicit version
    /// guess.
    /// </summary>
    public static bool Verify(string passphrase, PassphraseVerifier stored)
    {
        ArgumentNullException.ThrowIfNull(stored);

        // This is an ordinal, case-sensitive match, so "Argon2id" in another casing is a fixed
        // failure.
        if (!string.Equals(stored.Algorithm, PassphraseVerifier.Argon2id, StringComparison.Ordinal))
        {
            return false;
        }

        // This check follows the algorithm check, so null or empty input returns false without
        // running the derivation.
        if (string.IsNullOrEmpty(passphrase))
        {
            return false;
        }

        // The stored parameters and the stored length are used, so verifiers enrolled under older
        // costs or lengths still check correctly.
        var derived = Derive(passphrase, stored.Salt, stored.MemoryKib, stored.Iterations,
            stored.Parallelism, stored.Verifier.Length);

        // The comparison runs in constant time, so timing does not reveal how many leading bytes
        // matched. Differing lengths simply return false.
        return CryptographicOperations.FixedTimeEquals(derived, stored.Verifier);
    }

    /// <summary>Derives verifier material under explicit cost parameters.</summary>
    public static byte[] Derive(string passphrase, byte[] salt, int memoryKib, int iterations, int parallelism, int length)
    {
        // The passphrase is encoded as UTF-8, so the same text must reach this point in the same
        // normalisation form at enrolment and at verification.
        using var argon = new Argon2id(Encoding.UTF8.GetBytes(passphrase))
        {
            Salt = salt,
            MemorySize = memoryKib,
            Iterations = iterations,
            DegreeOfParallelism = parallelism,
        };

        return argon.GetBytes(length);
    }
}
