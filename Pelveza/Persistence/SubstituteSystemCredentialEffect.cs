using Pelveza.Kernel;

namespace Pelveza.Persistence;

/// <summary>
/// <c>ICredentialMaterialSubstitution</c> implementation for a system principal's sole
/// <c>system.sshsig.ed25519</c> loopback credential. The public verifier CARRIES, the expected
/// <c>principal_state.version</c> CARRIES, and the establishment timestamp CARRIES.
/// </summary>
public sealed record SubstituteSystemCredentialEffect(
    Guid PrincipalId,
    byte[] SubjectPublicKeyInfo,
    DateTimeOffset EstablishedAt,
    VersionToken ExpectedVersion)
    : StateEffect, ICredentialMaterialSubstitution;
