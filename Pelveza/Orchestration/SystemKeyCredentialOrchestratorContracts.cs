namespace Pelveza.Orchestration;

/// <summary>
/// Establishment outcome for a submitted system-key proving. Distinct causes
/// are not collapsed into a generic rejection.
/// </summary>
public enum SystemKeyOutcomeKind
{
    /// <summary>
    /// Established is 0, so default(SystemKeyOutcomeKind) reads as success; explicit numbers must
    /// stay stable.
    /// </summary>
    Established = 0,
    AlreadyEnrolled = 1,
    SlotRevoked = 2,
    SlotInvalidated = 3,
    IneligiblePrincipal = 4,
    IneligibleBootstrapActor = 5,
    InvalidVerificationMaterial = 6,
    Failed = 7
}

/// <summary>
/// Establishment outcome for the initial holder credential. Distinct causes
/// are not collapsed into a generic rejection.
/// </summary>
public enum InitialCredentialOutcomeKind
{
    /// <summary>
    /// The numbering matches SystemKeyOutcomeKind, except that value 6 names proving material
    /// rather than verification material.
    /// </summary>
    Established = 0,
    AlreadyEnrolled = 1,
    SlotRevoked = 2,
    SlotInvalidated = 3,
    IneligiblePrincipal = 4,
    IneligibleBootstrapActor = 5,
    InvalidProvingMaterial = 6,
    Failed = 7
}
