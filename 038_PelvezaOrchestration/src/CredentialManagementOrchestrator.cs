namespace Pelveza.Orchestration;

/// <summary>Credential issuance's outcomes, one per ratified refusal.</summary>
public enum CredentialIssuanceOutcomeKind
{
    /// <summary>
    /// Each kind other than Issued and Failed names a distinct refusal, so a caller can tell them
    /// apart without parsing text.
    /// </summary>
    Issued,
    SlotOccupied,
    SlotRevoked,
    SlotInvalidated,
    IneligiblePrincipal,
    IneligibleActor,
    NoAuthorizationBasis,
    InvalidMaterial,
    /// <summary>
    /// Separate from SlotOccupied: the slot was empty when checked but another issuance was
    /// accepted first.
    /// </summary>
    LostToConcurrentIssuance,
    Failed,
}

/// <summary>Credential replacement's outcomes.</summary>
public enum CredentialReplacementOutcomeKind
{
    /// <summary>
    /// Replacement requires an occupied slot, so an empty slot is its own refusal.
    /// </summary>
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
    /// <summary>
    /// Revocation and invalidation each refuse the other's end state rather than moving a slot
    /// between them.
    /// </summary>
    AlreadyRevoked,
    SlotInvalidated,
    IneligiblePrincipal,
    IneligibleActor,
    NoAuthorizationBasis,
    Conflicted,
    Failed,
}

/// <summary>Credential invalidation's outcomes — the staff-driven withdrawal of an active key.</summary>
public enum CredentialInvalidationOutcomeKind
{
    Invalidated,
    SlotEmpty,
    AlreadyInvalidated,
    SlotRevoked,
    IneligiblePrincipal,
    IneligibleActor,
    NoAuthorizationBasis,
    Conflicted,
    Failed,
}

/// <summary>Credential rotation's outcomes.</summary>
public enum CredentialRotationOutcomeKind
{
    Rotated,
    /// <summary>
    /// Rotation names one condition, a slot that is not active, and has no separate empty or
    /// revoked kinds.
    /// </summary>
    SlotNotActive,
    IneligiblePrincipal,
    IneligibleActor,
    NoAuthorizationBasis,
    InvalidMaterial,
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
    /// <summary>
    /// Reset refuses for lack of reset authority, where the other operations refuse for lack of an
    /// authorization basis.
    /// </summary>
    NoResetAuthority,
    InvalidMaterial,
    Conflicted,
    Failed,
}
