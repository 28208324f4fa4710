/*
 * Declares the vocabulary shared by the establishment engine and the authorities it consults:
 * finding and readiness enums, the EstablishmentAct steps, the outcome kinds, and one interface
 * per authority. View interfaces report current state, mostly through a synchronous Observe call.
 * Capability interfaces each expose one asynchronous method that takes an optional cancellation
 * token and returns a CapabilityResult. IEstablishmentObservationSource gathers everything into a
 * single EstablishmentObservation.
 */
using Pelveza.InstallationContinuation;
using Pelveza.InstallationModel;

namespace Pelveza.Establishment;

public enum BindingEstablishmentFinding
{
    Committed,
    NoneCommitted,
    Unobservable,
}

public interface IBindingEstablishmentView
{
    BindingEstablishmentObservation Observe();
}

public enum EstablishmentAct
{
    None,
    ObserveDurableState,
    PrepareInstitutionalStore,
    EnrolRecoveryKey,
    EstablishBinding,
    ContinueAdoption,
    CompleteTransitionInFlight,
    GenerateMachineTrustMaterial,
    AdmitMachineTrust,
    RequestServingStart,
    AwaitHostServing,
    ReportRecoveryDisposition,
}

public enum EstablishmentOutcomeKind
{
    Performed,
    Refused,
    Resumable,
    Unavailable,
}

public enum InstitutionalStoreReadiness
{
    /// <summary>
    /// NotObserved is the value EstablishmentObservation.Nothing reports for the store, which keeps
    /// it distinct from Unobservable.
    /// </summary>
    NotObserved,
    Absent,
    Present,
    Unobservable,
}

public interface IInstitutionalStoreView
{
    InstitutionalStoreObservation Observe();
}

public interface IProvenanceView
{
    /// <summary>
    /// A null result is allowed here, unlike the enum-returning views.
    /// </summary>
    Object8Adaptation? Observe();
}

public interface IEstablishmentObservationSource
{
    /// <summary>
    /// Produces the combined record that holds the store readiness, the constitutional first-run
    /// flags, the machine trust assessment and the serving answers in one value.
    /// </summary>
    Task<EstablishmentObservation> ObserveAsync(CancellationToken ct = default);
}

public interface IInstitutionalStoreCapability
{
    Task<CapabilityResult> PrepareAsync(CancellationToken ct = default);
}

public interface IRecoveryEnrolmentCapability
{
    Task<CapabilityResult> EnrolAsync(CancellationToken ct = default);
}

public interface IBindingEstablishmentCapability
{
    Task<CapabilityResult> EstablishAsync(CancellationToken ct = default);
}

public interface IMachineTrustMaterialCapability
{
    Task<CapabilityResult> GenerateAsync(CancellationToken ct = default);
}

public interface IContinuationCapability
{
    Task<CapabilityResult> ContinueAsync(CancellationToken ct = default);
}

public interface ITransitionCompletionCapability
{
    Task<CapabilityResult> CompleteAsync(CancellationToken ct = default);
}

public enum TransitionInFlightFinding
{
    None,
    InFlight,
    Unobservable,
}

public interface ITransitionInFlightView
{
    TransitionInFlightFinding Observe();
}

public interface IMachineTrustAdmissionCapability
{
    Task<CapabilityResult> AdmitAsync(CancellationToken ct = default);
}

public interface IMachineTrustAdmissionView
{
    MachineTrustAdmissionObservation Observe();
}

public interface IMachineTrustView
{
    TrustBoundaryAssessment Assess();
}

public interface IServingIdentityView
{
    ServingIdentityPresence Observe();
}

public interface IServingStartCapability
{
    Task<CapabilityResult> RequestStartAsync(CancellationToken ct = default);
}

/// <summary>
/// Unlike IServingIdentityView, which reports a synchronous presence finding, this view is awaited
/// and can be cancelled.
/// </summary>
public interface IServingObservationView
{
    Task<ServingObservation> ObserveAsync(CancellationToken ct = default);
}

public enum ServingIdentityPresence
{
    /// <summary>
    /// These four states have the same shape as InstitutionalStoreReadiness and
    /// RecoveryEnrolmentState: not yet asked, absent, present, or could not tell.
    /// </summary>
    NotObserved,
    Absent,
    Present,
    Unobservable,
}

public enum ServingObservationFinding
{
    Serving,
    Starting,
    Refused,
    Unobservable,
}

public enum RecoveryEnrolmentState
{
    NotObserved,
    Absent,
    Enrolled,
    Unobservable,
}

public interface IRecoveryEnrolmentView
{
    RecoveryEnrolmentObservation Observe();
}
