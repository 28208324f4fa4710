namespace Pelveza.Contracts;

/// <summary>
/// Wire-level request for `accounts.privileged-reset-credential`.
/// </summary>
public sealed record ResetHumanCredentialRequest(
    Guid SubjectPrincipalId,
    string NewPassphrase,
    string? RecoveryGround = null);
