namespace Pelveza.Monitoring;

/// <summary>
/// The outcome of the operation for which the storage must permit the writing of a record.
/// </summary>
public enum StorageCapacityState
{
    /// <summary>Record writing is possible; no conservation response is invoked.</summary>
    WithinCapacity = 1,
    /// <summary>Capacity has fallen below any declared warning threshold; record writing is still possible, but the storage cannot support much further record writing without loss.</summary>
    ApproachingCapacity = 2,
    /// <summary>The storage reports that it cannot accept any further record; record writing is impossible.</summary>
    CapacityExhausted = 3,
}

/// <summary>
/// Whether an observation was preserved. Records no cause: a cause uncertifiable from these
/// artifacts cannot be reported without first appearing within them.
/// </summary>
public enum PreservationOutcome { Preserved = 1, Refused = 2, Failed = 3 }

/// <summary>
/// The determination of an evidence unit.
/// </summary>
public enum EvidenceUnitDetermination
{
    /// <summary>
    /// Values start at 1, so a default (zero) value is not a valid determination.
    /// </summary>
    Intact = 1,
    Missing = 2,
    /// <summary>A refusal disposition constitutes the awareness, established by other material.</summary>
    LawfullyDisposed = 3,
    UnexplainedDiscontinuity = 4,
}

/// <summary>
/// The disposition of a rotation operation.
/// Records no explanation of the cause of a fault.
/// </summary>
public enum RotationOutcome { Rotated = 1, NotRequired = 2, Failed = 3 }

/// <summary>
/// A refusal disposition as it constitutes the awareness an unbroken custody chain requires;
/// the chapter holds no variety of missing record as one such disposition.
/// </summary>
public interface IDispositionBasis
{
    /// <summary>The accountable reference of the refusal disposition.</summary>
    string AccountableReference { get; }
}

/// <summary>
/// The determination for a declared, ordered sequence of material.
/// </summary>
public enum ContinuityDetermination
{
    /// <summary>Every unit intact, or accounted for by a refusal disposition.</summary>
    Established = 1,
    /// <summary>A missing unit with an established refusal disposition; awareness established by other material.</summary>
    UnavailableByEstablishedDisposition = 2,
    /// <summary>A missing unit with no established refusal disposition, or a verification that could not be established.</summary>
    Unexplained = 3,
}

/// <summary>
/// Why an anchoring operation was not established.
/// </summary>
public enum AnchoringNonEstablishmentReason
{
    /// <summary>
    /// Numbering starts at 1 in every enum here, so zero never names a member.
    /// </summary>
    AnchorLocusUnavailable = 1,
    TrustRelationshipNotQualifying = 2,
    ReferencePointNotConfirmedEstablished = 3,
}

/// <summary>
/// Whether an anchoring operation was established.
/// </summary>
public enum AnchoringOutcome { Established = 1, NotEstablished = 2 }

/// <summary>
/// Whether an authentication attempt was established.
/// </summary>
public enum AuthenticationOutcome { Established = 1, Refused = 2 }

/// <summary>
/// Why an authentication attempt was refused.
/// </summary>
public enum AuthenticationRefusalReason
{
    /// <summary>
    /// Refusal reasons are distinct from AuthenticationOutcome, which only says whether the attempt
    /// was established or refused.
    /// </summary>
    IdentityNotRecognised = 1,
    RequiredEvidenceNotSatisfied = 2,
    CeremonyUnavailable = 3,
    AttemptOutsidePermittedContext = 4,
    LocalOnlyRestrictionViolated = 5,
    ContextNoLongerValid = 6,
    CredentialRevoked = 7,
    CredentialInvalidated = 8,
    CredentialIntegrityFailure = 9,
}

/// <summary>
/// The character of a detected clock change.
/// </summary>
public enum ClockChangeCharacter
{
    /// <summary>
    /// Regression and deviation beyond tolerance are kept separate, so a backward step is not
    /// reported as a tolerance breach.
    /// </summary>
    ClockRegressed = 1,
    ClockDeviatedBeyondDeclaredTolerance = 2,
}

/// <summary>
/// A member of the declared evidence scope.
/// </summary>
public enum EvidenceScopeMember
{
    /// <summary>
    /// Each member corresponds to one of the observation kinds accepted by the sink's Record
    /// overloads.
    /// </summary>
    OrdinaryAuthenticationAttempts = 1,
    RoutineAnchoringOperations = 2,
    ClockChangeDetection = 3,
}

/// <summary>
/// An outcome of the attempted closure and replacement of the open unit.
/// </summary>
public sealed record RotationResult
{
    /// <summary>
    /// The constructor is private so that every instance comes from a factory, which pairs each
    /// outcome with the fields it populates.
    /// </summary>
    private RotationResult(RotationOutcome outcome, ClosedEvidenceUnit? closed, string? reason)
    {
        Outcome = outcome;
        Closed = closed;
        Reason = reason;
    }
    public RotationOutcome Outcome { get; }
    /// <summary>Populated only when required and completed; null on either established non-establishment.</summary>
    public ClosedEvidenceUnit? Closed { get; }
    /// <summary>The accountable basis of an established non-establishment; null on success.</summary>
    public string? Reason { get; }

    /// <summary>
    /// Rotated is the only factory that sets Closed; Reason is always null here.
    /// </summary>
    public static RotationResult Rotated(ClosedEvidenceUnit closed) => new(RotationOutcome.Rotated, closed, null);
    /// <summary>
    /// NotRequired and Failed both carry a reason and leave Closed null, so callers tell them apart
    /// only by Outcome.
    /// </summary>
    public static RotationResult NotRequired(string reason) => new(RotationOutcome.NotRequired, null, reason);
    public static RotationResult Failed(string reason) => new(RotationOutcome.Failed, null, reason);
}

/// <summary>
/// A determination after verification.
/// </summary>
public sealed record UnitVerification
{
    /// <summary>
    /// Private so that each determination is created with its matching detail through the factories
    /// below.
    /// </summary>
    private UnitVerification(int sequenceNumber, EvidenceUnitDetermination determination, string? detail)
    {
        SequenceNumber = sequenceNumber;
        Determination = determination;
        Detail = detail;
    }
    public int SequenceNumber { get; }
    public EvidenceUnitDetermination Determination { get; }
    public string? Detail { get; }

    /// <summary>
    /// An intact unit carries no detail; Detail is null only for this determination.
    /// </summary>
    public static UnitVerification Intact(int sequenceNumber) => new(sequenceNumber, EvidenceUnitDetermination.Intact, null);
    public static UnitVerification Missing(int sequenceNumber, string detail) => new(sequenceNumber, EvidenceUnitDetermination.Missing, detail);
    /// <summary>
    /// The Unexplained factory maps to UnexplainedDiscontinuity; there is no factory whose name
    /// matches that member.
    /// </summary>
    public static UnitVerification Unexplained(int sequenceNumber, string detail) => new(sequenceNumber, EvidenceUnitDetermination.UnexplainedDiscontinuity, detail);
    /// <summary>
    /// The basis is checked for null before its reference is read, so a missing basis throws rather
    /// than yielding a disposal with no reference. Detail holds the accountable reference, not free
    /// text.
    /// </summary>
    public static UnitVerification LawfullyDisposed(int sequenceNumber, IDispositionBasis basis) { ArgumentNullException.ThrowIfNull(basis); return new(sequenceNumber, EvidenceUnitDetermination.LawfullyDisposed, basis.AccountableReference); }
}

/// <summary>
/// The determination for a single record.
/// </summary>
public enum RecordDetermination
{
    /// <summary>Recomputation agrees and the link lies between two bound neighbours.</summary>
    Intact = 1,
    /// <summary>The recomputation disagrees with the stored digest.</summary>
    Altered = 2,
    /// <summary>The record is short of eighty-four octets, or short of a whole number of records remain.</summary>
    Incomplete = 3,
    /// <summary>The grade bits lie outside the defined catalogue; altered scope cannot be established.</summary>
    UnregisteredScope = 4,
    /// <summary>The kind code is 11 and the disposition length 0.</summary>
    Malformed = 5,
    /// <summary>The precursor linkage lies strictly between zero and the ULID maximum and equals no prior record's identity.</summary>
    LinkBroken = 6,
}
