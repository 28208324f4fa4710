namespace Pelveza.Persistence;

/// <summary>
/// One-time establishment of a principal&apos;s sole <c>system.sshsig.ed25519</c> loopback credential. Establishes
/// the principal-core <c>principal_credential_evidence</c> row (family <c>system</c>, method
/// <c>sshsig.ed25519.key</c>, class <c>machine_loopback</c>). This effect CARRIES the subject public key info and
/// the establishment timestamp.
/// </summary>
public sealed record EstablishSystemKeyEffect(
    Guid PrincipalId,
    byte[] SubjectPublicKeyInfo,
    DateTimeOffset EstablishedAt)
    : StateEffect;
