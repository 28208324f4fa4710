using Pelveza.Authentication;
using Pelveza.Kernel;
using Pelveza.OperationalHistory;
using Pelveza.Persistence;
using Pelveza.PrincipalCore;
using System.Security.Cryptography;

namespace Pelveza.Orchestration;

/// <summary>The outcome of establishing a Principal's initial Credential.</summary>
public enum InitialCredentialOutcomeKind
{
    /// <summary>The initial Credential is now authoritative, and the establishing sentence was appended.</summary>
    Established,

    /// <summary>The accountable actor is not a Principal the institution currently recognises as Active.</summary>
    IneligibleActor,

    /// <summary>The target is not a Principal of the Credential's own class.</summary>
    IneligiblePrincipal,

    /// <summary>The Credential's slot is not Unresolved.</summary>
    SlotNotUnresolved,

    /// <summary>The authorization basis was absent.</summary>
    NoAuthorizationBasis,

    /// <summary>The receipt bounding establishment failed.</summary>
    Receipted,

    /// <summary>The Principal's material is already bound.</summary>
    CredentialAlreadyBound,

    /// <summary>The declared instant lies beyond the receipt's validity window.</summary>
    EstablishedAfterReceipt,

    /// <summary>Another act changed the Credential first; nothing was written.</summary>
    Conflicted,

    /// <summary>The material does not satisfy its compatibility contract.</summary>
    InvalidMaterial,

    /// <summary>The establishment was not accepted by persistence.</summary>
    Failed
}

/// <summary>
/// The outcome of an initial-establishment attempt, naming the Establishment sentence only where
/// the act was accepted and otherwise carrying a detail.
/// </summary>
public sealed record InitialCredentialOutcome(
    InitialCredentialOutcomeKind Kind,
    OccurrenceId? Establishment = null,
    string? Detail = null)
{
    /// <summary>
    /// Only an accepted establishment names its sentence; every other kind goes through Refused
    /// with a detail.
    /// </summary>
    internal static InitialCredentialOutcome Established(OccurrenceId establishment) =>
        new(InitialCredentialOutcomeKind.Established, Establishment: establishment);

    /// <summary>
    /// Refusals carry a detail and never an Establishment Id, matching the record's rule that the
    /// sentence is named only on acceptance.
    /// </summary>
    internal static InitialCredentialOutcome Refused(
        InitialCredentialOutcomeKind kind,
        string detail) =>
        new(kind, Detail: detail);
}
