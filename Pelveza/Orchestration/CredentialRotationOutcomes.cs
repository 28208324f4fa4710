using Pelveza.OperationalHistory;

namespace Pelveza.Orchestration;

/// <summary>An account of one credential rotation.</summary>
public enum CredentialRotationOutcomeKind
{
    /// <summary>The new material is authoritative and the former material fails every later authentication.</summary>
    Rotated,

    /// <summary>The accountable actor is not a Principal the institution currently recognises as Active.</summary>
    IneligibleActor,

    /// <summary>The target is not a Principal of the Credential's own class.</summary>
    IneligiblePrincipal,

    /// <summary>The authorization basis was absent.</summary>
    NoAuthorizationBasis,

    /// <summary>The slot is not Active; Replacement or Reset applies instead.</summary>
    SlotNotActive,

    /// <summary>The evaluated version no longer stands; nothing was written.</summary>
    Conflicted,

    /// <summary>The material does not satisfy its compatibility contract.</summary>
    InvalidMaterial,

    /// <summary>The rotation was not accepted by persistence.</summary>
    Failed
}

/// <summary>The outcome of a rotation attempt, naming the created declaration where there is one.</summary>
public sealed record CredentialRotationOutcome(
    CredentialRotationOutcomeKind Kind,
    OccurrenceId? Declaration = null,
    string? Detail = null)
{
    /// <summary>
    /// A Rotated outcome always carries the declaration Id and no detail.
    /// </summary>
    internal static CredentialRotationOutcome Rotated(OccurrenceId declaration) =>
        new(CredentialRotationOutcomeKind.Rotated, Declaration: declaration);

    /// <summary>
    /// A refusal always carries a detail and never a declaration Id.
    /// </summary>
    internal static CredentialRotationOutcome Refused(
        CredentialRotationOutcomeKind kind,
        string detail) =>
        new(kind, Detail: detail);
}
