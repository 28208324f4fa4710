/*
 * Holds, in one immutable record, what each authority answered about the instance. The admission,
 * serving and recovery-enrolment answers are optional and are null when they are not supplied.
 */
using Pelveza.InstallationContinuation;
using Pelveza.InstallationModel;

namespace Pelveza.Establishment;

/// <summary>
/// The engine's observation of the instance's state — what every
/// authority answered.
/// </summary>
public sealed record EstablishmentObservation(
    InstitutionalStoreReadiness Store,
    FirstRunObservation Constitutional,
    TrustBoundaryAssessment? MachineTrust,
    ServingIdentityPresence ServingIdentity,
    string Detail,
    MachineTrustAdmissionObservation? MachineTrustAdmission = null,
    ServingObservation? Serving = null,
    RecoveryEnrolmentObservation? RecoveryEnrolment = null)
{
    /// <summary>
    /// Builds an observation that reports nothing: every first-run flag is false, the store and
    /// serving identity are NotObserved, and every optional answer is null. Only the detail text is
    /// carried through.
    /// </summary>
    public static EstablishmentObservation Nothing(string detail) =>
        new(InstitutionalStoreReadiness.NotObserved,
            new FirstRunObservation(
                ObservationPerformed: false,
                EstablishmentCommitted: false,
                ContinuationComplete: false,
                TransitionInFlight: false,
                DurableStateContradictory: false),
            null, ServingIdentityPresence.NotObserved, detail,
            null, null);
}
