/*
 * Declares the fixed value sets the installation model uses for actors, ceremony stages,
 * provenance and trust-boundary findings, checkpoints and rule identifiers, with no behavior of
 * its own. Most of these enums take implicit values from zero in declared order, so their first
 * member is also their default. Three number their members from one instead.
 */
namespace Pelveza.InstallationModel;

public enum ActorTier
{
    ElevatedSetup,
    SystemPrincipalBootstrap,
    RecoverySystemPrincipal,
    HumanAdministrator,
}

public enum AppendKind
{
    Intent,
    Completion,
    Supersession,
    ReAnchorAdoption,
}

public enum ArtifactClass
{
    Ordinary,
    InstitutionalContentVessel,
    LocalSecurityEvidence,
    DatabaseCoordinates,
    EvidenceStoreCoordinate,
    CeremonyRecord,
    ProvenanceRecord,
    TransactionCheckpoint,
    /// <summary>A predecessor kept as rollback material until the rollback obligation ends (PG-S3-RC-10).</summary>
    Replacement,
}

/// <summary>
/// Implicit values run from zero at NotStarted to seven at Ratified in declared order. Inserting or
/// reordering a member shifts the number of every later stage, which changes any numeric comparison
/// or stored integer built on these values.
/// </summary>
public enum CeremonyStage
{
    NotStarted,
    Generated,
    TransferPending,
    CustodyRelinquished,
    ExternalPossessionDemonstrated,
    InstitutionalEnrollment,
    HumanEstablished,
    Ratified,
}

public enum CeremonyTransitionContext
{
    Absent,
    Malformed,
    Refused,
    MismatchedIdentity,
    AdmittedRelinquishmentHalfStep,
}

public enum ChangeAgent
{
    ElevatedSetup,
    OperatorRepair,
    CeremonyStateMachine,
    TrustTransitionMachinery,
    RecoveryOperation,
    InstallationLifecycle,
    ServiceRuntime,
    InteractiveUser,
    Discovery,
}

/// <summary>
/// Numbering starts at one, so default(CheckpointSourceCategory), the value of an uninitialized
/// field, is zero and matches no named member. A switch over this type must handle that value on
/// its own.
/// </summary>
public enum CheckpointSourceCategory
{
    AdmittedActive = 1,
    AttemptResidue = 2,
    UnmarkedResidue = 3,
}

public enum CoordinateSourceCategory
{
    ConstitutionalCarrier,
    BypassEnvironment,
    LegacyResidue,
}

public enum DerivedEntryState
{
    Intended,
    Completed,
    Superseded,
}

/// <summary>
/// Implicit numbering makes None the default, so an uninitialized disposition reads as None rather
/// than Effective.
/// </summary>
public enum EffectiveDispositionKind
{
    None,
    Effective,
    Contradiction,
}

public enum EntryCommitment
{
    Committed,
    InterruptedTail,
}

public enum EstablishmentContinuationFinding
{
    NoInstitutionalCommit,
    InstitutionalCommitUnobservable,
    CorrelationMismatch,
    AdoptedIntoForeignBinding,
    AdoptionOutstanding,
    ContinuationComplete,
}

public enum EvidenceStoreState
{
    CoordinateAbsent,
    LocusAbsent,
    LocusPresentNoLease,
    LocusPresentLeaseHeld,
    Refused,
}

/// <summary>
/// Members are numbered one through nine with no zero member, so a default-initialized value names
/// no object. ProvenanceRecord carries number eight, which matches the Object 8 that the
/// Object8Namespace enum and the citation texts in GoverningRules describe as the carrier of
/// provenance.
/// </summary>
public enum InstallationObjectId
{
    DatabaseCoordinates = 1,
    CeremonyRecord = 2,
    TrustMaterial = 3,
    TransactionCheckpoint = 4,
    CertificateSelector = 5,
    BindCoordinate = 6,
    EvidenceStoreCoordinate = 7,
    ProvenanceRecord = 8,
    ReachabilityCoordinate = 9,
}

public enum InterruptionFinding
{
    ConsistentNoTransition,
    ConsistentAtTarget,
    ConsistentAtPredecessor,
    PartiallyRealizedForward,
    PartiallyRealizedBackward,
    DriftWithoutCheckpoint,
    RealityMatchesNeither,
}

public enum LineageAssociationKind
{
    None,
    CanonicalBindingReference,
    EstablishmentTransaction,
    ReAnchored,
}

public enum LineageCurrentness
{
    Established,
    Unavailable,
    Mismatched,
}

public enum Object8Namespace
{
    Attempts,
    Committed,
}

public enum ObservationOutcome
{
    Committed,
    Torn,
    Hybrid,
    Absent,
    Malformed,
    Refused,
}

public enum ProofState
{
    Unexercised,
    Proven,
}

public enum ProposedResolution
{
    CompleteForward,
    RollBack,
    RetireCheckpoint,
    ContinueWithoutResolution,
}

public enum ProvenanceCategory
{
    PelvezaCreated,
    ExternallySupplied,
    Unknown,
}

/// <summary>
/// This type has the same member names as DerivedEntryState but is a separate type. C# allows no
/// implicit conversion between the two, so moving a value across needs an explicit cast or a
/// mapping. A cast goes by numeric value and stays correct only while both enums keep the same
/// member order.
/// </summary>
public enum ProvenanceEntryState
{
    Intended,
    Completed,
    Superseded,
}

/// <summary>
/// As with the other one-based enums here, the default value zero is neither ProvisionedValue nor
/// ShippedDefault, so an unset carrier kind stays distinguishable from both.
/// </summary>
public enum ReachabilityCarrierKind
{
    ProvisionedValue = 1,
    ShippedDefault = 2,
}

public enum ReachabilityConsistency
{
    NotEstablished,
    Consistent,
    Divergent,
}

public enum RecordedDisposition
{
    InstallationOwned,
    Preserve,
}

/// <summary>
/// Each member is a key in GoverningRules.Citations, which resolves it to its citation text. The
/// eleven ISM_ members are exactly the set for which GoverningRules.IsModelOriginated returns true.
/// A new member also needs a citation entry, or Cite throws for it.
/// </summary>
public enum RuleId
{
    W1_P1,
    W1_OB_01,
    W1_OB_02,
    W1_OB_04,
    W1_OB_05,
    W1_OB_09,
    W1_OB_11,
    W1_OB_13,
    W1_OB_14,
    M3_R11_1,
    M3_R11_2,
    M3_R11_4,
    OQ_1_7,
    OQ_3_7,
    M3_F7,
    M3_F8,
    M3_R12_1,
    M3_R12_2,
    M3_RC_1,
    M3_R13_1,
    M3_R20_1,
    M3_R21_1,
    M4_A_P1,
    M4_A_P2,
    M4_B_TIERS,
    M4_B_F3,
    M4_C_F1,
    M4_C,
    M4_D,
    M4_D_P1,
    M4_D_P2,
    M4_D_P3,
    M4_D_F1,
    M5_P1,
    M5_P2,
    M5_R1,
    M5_R2,
    M5_R3,
    M5_R4,
    M5_R5,
    M5_B1,
    M5_B4,
    PG_S3_RC_8,
    PG_S3_RC_10,
    S3_L1_OBJECT1_UNEXERCISED,
    ISM_R1,
    ISM_R2,
    ISM_R3,
    ISM_R4,
    ISM_R5,
    ISM_R6,
    ISM_R7,
    ISM_R8,
    ISM_R9,
    ISM_R10,
    ISM_R11,
}

public enum SchemaRelationship
{
    Behind,
    Match,
    Ahead,
    Divergent,
}

public enum TransitionDispositionKind
{
    Permitted,
    Refused,
    Resumable,
    RollbackEligible,
    RequiresRecovery,
}

public enum TrustBoundaryReason
{
    NothingAdmittedAndNothingPresent,
    MaterialLocusUnreadable,
    SelectorUnreadable,
    SelectorMalformed,
    SelectorUsesRetiredPasswordForm,
    SelectorNamesAbsentMaterial,
    SelectorResolvesAmbiguously,
    KeyNotUsable,
    UsabilityNotProvenByServingPrincipal,
    NoAdmissionRecordsThisMaterial,
    SelectorNamesMaterialNoAdmissionRecords,
    SelectorNamesSupersededAdmission,
    MoreThanOneCurrentAdmission,
    SelectorAbsentWhileMaterialAdmitted,
    AdmittedCurrentAndUsable,
}

public enum TrustBoundaryState
{
    Absent,
    MalformedOrUnusable,
    PresentButUnadmitted,
    AdmittedButDivergent,
    AdmittedAndCurrent,
}

public enum TrustSelectorForm
{
    None,
    StoreLookup,
    FilePathWithPassword,
    Unrecognized,
}

public enum TrustTransitionFinding
{
    IntentOnlyMaterialAbsent,
    MaterialPresentProvenanceIncomplete,
    SelectorStale,
    Complete,
}
