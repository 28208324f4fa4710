using Pelveza.Kernel;
using Pelveza.OperationalHistory;

namespace Pelveza.Persistence;

/// <summary>
/// <c>ICredentialMaterialSubstitution</c> implementation for a human principal's sole long-term
/// <c>human.argon2id</c> loopback credential. The Argon2id material CARRIES, the expected
/// <c>principal_state.version</c> CARRIES, and the establishment timestamp CARRIES.
/// </summary>
public sealed record SubstituteHumanCredentialEffect(
    Guid PrincipalId,
    string Algorithm,
    int MemoryKib,
    int Iterations,
    int Parallelism,
    byte[] Salt,
    byte[] Verifier,
    DateTimeOffset EstablishedAt,
    VersionToken ExpectedVersion)
    : StateEffect, ICredentialMaterialSubstitution;
