using Pelveza.Anchoring;
using Pelveza.PrincipalCore;

namespace Pelveza.Monitoring;

/// <summary>One authentication attempt as the recognised authentication activity observed it.</summary>
public sealed record AuthenticationObservation(
    DateTimeOffset ObservedAt,
    AuthenticationOutcome Outcome,
    PrincipalId? Principal,
    AuthenticationRefusalReason? Refusal);

/// <summary>One routine anchoring operation, for the consumer that anchored.</summary>
public sealed record AnchoringObservation(
    DateTimeOffset ObservedAt,
    AnchorConsumer Consumer,
    AnchoringOutcome Outcome,
    AnchoringNonEstablishmentReason? Reason);

/// <summary>One detected change of the clock.</summary>
public sealed record ClockChangeObservation(
    DateTimeOffset ObservedAt,
    ClockChangeCharacter Character);

/// <summary>
/// Whether one observation was preserved, and where. Like <see cref="RotationResult"/>, every
/// instance comes from a factory that pairs the outcome with the fields it populates.
/// </summary>
public sealed record PreservationResult
{
    private PreservationResult(PreservationOutcome outcome, EvidenceLocation? location, string? reason)
    {
        Outcome = outcome;
        Location = location;
        Reason = reason;
    }
    public PreservationOutcome Outcome { get; }
    /// <summary>Where the record stands; populated only when preserved.</summary>
    public EvidenceLocation? Location { get; }
    /// <summary>The accountable basis of a refusal or failure; null when preserved.</summary>
    public string? Reason { get; }

    public static PreservationResult Preserved(EvidenceLocation location) => new(PreservationOutcome.Preserved, location, null);
    public static PreservationResult Refused(string reason) => new(PreservationOutcome.Refused, null, reason);
    public static PreservationResult Failed(string reason) => new(PreservationOutcome.Failed, null, reason);
}
