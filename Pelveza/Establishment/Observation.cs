using Pelveza.InstallationContinuation;
using Pelveza.InstallationModel;
namespace Pelveza.Establishment;
/// <summary>The finding on institutional store readiness.</summary>
public sealed record InstitutionalStoreObservation(InstitutionalStoreReadiness Readiness, string Detail);
/// <summary>The finding on binding establishment's materialized evidence.</summary>
public sealed record BindingEstablishmentObservation(
    BindingEstablishmentFinding Finding, AcceptedBindingEstablishment? Proof, string Detail);
/// <summary>What the machine-trust admission gate found when observed this cycle.</summary>
public sealed record MachineTrustAdmissionObservation(
    MachineTrustAdmissionState State, string Detail, string? MaterialIdentity = null);
/// <summary>What the recovery-enrolment observation found.</summary>
public sealed record RecoveryEnrolmentObservation(RecoveryEnrolmentState State, string Detail);

/// <summary>The outcome of observing resident serving.</summary>
public sealed record ServingObservation(ServingObservationFinding Finding, string? Reason, string? Detail);
/// <summary>A recorded act with its cause and the observation it followed.</summary>
public sealed record AuthorizedAct(EstablishmentAct Act, string Why, EstablishmentObservation Observation);
/// <summary>The outcome of following establishment, with the act authorized, if any.</summary>
public sealed record EstablishmentOutcome(EstablishmentOutcomeKind Kind, string Detail, AuthorizedAct? Authorized);
