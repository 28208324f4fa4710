namespace Pelveza.Contracts;

/// <summary>
/// The request model for recovering institutional administration (REL-001 §2.1,
/// OPS-001 §5). One Authorized Actor establishes, within an existing organization,
/// a recovery Institutional Administration. Available only beneath a declared
/// Reconstitution Boundary (4115). The caller is the authenticated Actor.
/// </summary>
public sealed record RecoverInstitutionalAdministrationRequest(
    Guid RecoveredPrincipalId, string DisplayName);
