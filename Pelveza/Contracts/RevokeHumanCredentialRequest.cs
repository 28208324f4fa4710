namespace Pelveza.Contracts;

/// <summary>
/// Admin request to revoke a human's credential (password) authentication.
/// Ground is the revoker-supplied reason.
/// </summary>
public sealed record RevokeHumanCredentialRequest(Guid SubjectPrincipalId, string Ground);
