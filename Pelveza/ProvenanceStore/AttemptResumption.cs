using System.Runtime.Serialization.Json;
using System.Security.AccessControl;
using System.Security.Principal;
using Pelveza.InstallationModel;

namespace Pelveza.ProvenanceStore;

/// <summary>
/// Outcome of one resumption: Sealed is whether the attempt or record carries the seal, and Rewrote
/// is whether the attempt bytes were replaced before the move.
/// </summary>
public sealed record AttemptResumption(
    AttemptResumptionKind Kind,
    string Detail,
    bool Sealed,
    bool Rewrote
);

/// <summary>How a resumption of one append identity ended (see <see cref="Object8Store.ResumeAttempt"/>).</summary>
public enum AttemptResumptionKind
{
    /// <summary>A claimed attempt was continued to commitment under its own identity.</summary>
    CommittedByResume,
    /// <summary>The identity is already committed; nothing was appended.</summary>
    AlreadyCommitted,
    /// <summary>Neither an attempt nor a record exists: the append is still to be begun.</summary>
    NeverClaimed,
    /// <summary>The identity, the attempt or the committed record is not this append's record; nothing was changed.</summary>
    MalformedIdentity,
    /// <summary>A committed record and an attempt both exist for the identity; neither is removed.</summary>
    Contradiction,
    /// <summary>The attempt could not be read; it is left as it lies.</summary>
    Refused,
}

/// <summary>A refusal of the provenance store: establishment, append, commit, read or retirement.</summary>
public sealed class ProvenanceStoreException(string message) : Exception(message);
