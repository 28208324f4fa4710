using Pelveza.Kernel;
using Pelveza.OperationalHistory;

namespace Pelveza.Persistence;

/// <summary>
/// One-time establishment of a principal&apos;s sole <c>human.argon2id</c> loopback credential. Establishes BOTH the
/// principal-core <c>principal_credential_evidence</c> row (family <c>human</c>, method <c>argon2id.password</c>,
/// class <c>human_admin</c>) AND the durable <c>principal_password_auth</c> verifier row (salt + Argon2id verifier).
/// This effect CARRIES the material, its Argon2id parameters and the establishment timestamp.
/// </summary>
public sealed record EstablishInitialCredentialEffect(
    Guid PrincipalId,
    string Algorithm,
    int MemoryKib,
    int Iterations,
    int Parallelism,
    byte[] Salt,
    byte[] Verifier,
    DateTimeOffset EstablishedAt)
    : StateEffect;
