/*
 * Three enums name the results of replacing, revoking and resetting a credential. All three share
 * the eligibility, conflict and failure cases; revocation adds already-revoked and
 * invalidated-slot results, and reset checks reset authority.
 */
namespace Pelveza.Orchestration;

/// <summary>Credential replacement's outcomes.</summary>
public enum CredentialReplacementOutcomeKind
{
    Replaced,
    SlotEmpty,
    IneligiblePrincipal,
    IneligibleActor,
    NoAuthorizationBasis,
    InvalidMaterial,
    Conflicted,
    Failed,
}

/// <summary>Credential revocation's outcomes.</summary>
public enum CredentialRevocationOutcomeKind
{
    Revoked,
    SlotEmpty,
    AlreadyRevoked,
    SlotInvalidated,
    IneligiblePrincipal,
    IneligibleActor,
    NoAuthorizationBasis,
    Conflicted,
    Failed,
}

/// <summary>Credential reset's outcomes.</summary>
public enum CredentialResetOutcomeKind
{
    Reset,
    SlotEmpty,
    IneligiblePrincipal,
    IneligibleActor,
    NoResetAuthority,
    InvalidMaterial,
    Conflicted,
    Failed,
}
