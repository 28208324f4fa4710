using Pelveza.InstallationModel;

namespace Pelveza.InstallationContinuation;

/// <summary>
/// Recovery-first observation of which constitutional first-run act follows, derived from what is
/// actually present. Observation is an observation act: it creates no root and no artifact, and
/// everything it finds is context, never authority (R12 R4, R44). It establishes no inheritor
/// consumer permission (R10-039.2).
/// </summary>
public static class FirstRunCeremony
{
    /// <summary>R12 R50: an outstanding non-terminal transition takes precedence over normal acts.</summary>
    public static FirstRunAct NextAct(FirstRunObservation observation)
    {
        // The checks are ordered: observation, then contradiction, then transition in flight, then
        // establishment, then continuation. A contradictory state is routed to recovery even when
        // a transition is also in flight.
        ArgumentNullException.ThrowIfNull(observation);
        if (!observation.ObservationPerformed)
        {
            return FirstRunAct.ObserveInstallationState; // R12 R2: establishment is never the first admissible act
        }

        if (observation.DurableStateContradictory)
        {
            return FirstRunAct.RequiresRecovery; // R12 R49: recovery-first
        }

        if (observation.TransitionInFlight)
        {
            return FirstRunAct.CompleteTransitionInFlight; // R12 R50
        }

        if (!observation.EstablishmentCommitted)
        {
            return FirstRunAct.EstablishBinding; // R12 R42.2
        }

        if (!observation.ContinuationComplete)
        {
            return FirstRunAct.ContinueR8Adoption; // R12 R42.3: through the ordinary R8 entry point
        }

        // ordinary: evaluate the R9 operational posture through its ordinary entry point.
        return FirstRunAct.EvaluateOperationalReadiness;
    }

    /// <summary>
    /// The machine-scoped trust sequence, independent of product establishment. It returns the
    /// next act only; every act belongs to its owning subject and is requested through its
    /// ordinary entry point (R50-011.2, R50-012.2).
    /// </summary>
    public static MachineTrustCeremonyAct MachineTrustNextAct(
        MachineTrustAdmissionState admission,
        HostServingLiveness serving)
    {
        // Only a recorded admission goes on to serving; absent or divergent admission is refused
        // as damaged, and any serving state not matched below requests a start.
        return admission switch
        {
            MachineTrustAdmissionState.Absent => MachineTrustCeremonyAct.RefuseDamaged,
            MachineTrustAdmissionState.DivergentOrUnobservable => MachineTrustCeremonyAct.RefuseDamaged,
            MachineTrustAdmissionState.PresentButUnadmitted => MachineTrustCeremonyAct.Admit,
            MachineTrustAdmissionState.AdmissionRecorded => serving switch
            {
                HostServingLiveness.Serving => MachineTrustCeremonyAct.ServingComplete,
                HostServingLiveness.Starting => MachineTrustCeremonyAct.AwaitServing,
                HostServingLiveness.Refused => MachineTrustCeremonyAct.RefuseServing,
                _ => MachineTrustCeremonyAct.RequestServingStart,
            },
            _ => MachineTrustCeremonyAct.RefuseDamaged,
        };
    }

    /// <summary>
    /// This repeats the observation and establishment checks from NextAct but ignores contradiction
    /// and transitions in flight, so a caller needing those must also consult NextAct.
    /// </summary>
    public static TransitionDisposition MayEstablishBinding(FirstRunObservation observation)
    {
        ArgumentNullException.ThrowIfNull(observation);
        if (!observation.ObservationPerformed)
        {
            return TransitionDisposition.Refused(
                "Nothing has been observed; establishment is never the first act on an unobserved machine.",
                default(RuleId));
        }

        if (!observation.EstablishmentCommitted)
        {
            return TransitionDisposition.Permitted(
                "No committed establishment occurrence exists on this machine; the ceremony may establish one.",
                default(RuleId));
        }

        return TransitionDisposition.Refused(
            "An establishment occurrence is already committed; a second root establishment would mint a new institution where one exists.",
            default(RuleId));
    }

    public static ReadinessReport Readiness(FirstRunObservation observation, TrustBoundaryAssessment? machineTrust)
    {
        // Readiness is derived entirely from the next act; contradiction, a transition in flight
        // and incomplete continuation all fall through to CeremonyOutstanding.
        var act = NextAct(observation);
        return act switch
        {
            // R10-045.5: a missing artifact is not proof of absence of a justification an
            // observer could not see (here: the binding), so conservative readiness holds.
            FirstRunAct.ObserveInstallationState or FirstRunAct.EstablishBinding => new ReadinessReport(ReadinessState.InstalledOnly, act,
                "Installation-owned resources exist and nothing institutional has been established."),
            FirstRunAct.EvaluateOperationalReadiness when machineTrust is null =>
                new ReadinessReport(ReadinessState.ConstitutionallyReadyBoundaryHeld, act,
                    "Established and continued; the machine trust boundary has not been evaluated, so operation is not permitted."),
            FirstRunAct.EvaluateOperationalReadiness when !machineTrust.PermitsServing =>
                new ReadinessReport(ReadinessState.ConstitutionallyReadyBoundaryHeld, act,
                    $"Established and continued; machine trust is {machineTrust.State} ({machineTrust.Reason}). {machineTrust.Detail}"),
            FirstRunAct.EvaluateOperationalReadiness =>
                new ReadinessReport(ReadinessState.Operational, act, "Established, continued and consistent."),
            _ => new ReadinessReport(ReadinessState.CeremonyOutstanding, act,
                "Durable state carries an outstanding constitutional act; readiness is not evaluated until it closes."),
        };
    }
}

/// <param name="ObservationPerformed">A recovery-first observation step has been durably performed.</param>
/// <param name="EstablishmentCommitted">A committed, non-reverted establishment occurrence exists.</param>
/// <param name="ContinuationComplete">The R8 continuation with R2 protection authority is complete.</param>
/// <param name="TransitionInFlight">Non-terminal durable transition framing exists (R12 R50).</param>
/// <param name="DurableStateContradictory">Durable state could not be interpreted coherently.</param>
public sealed record FirstRunObservation(
    bool ObservationPerformed,
    bool EstablishmentCommitted,
    bool ContinuationComplete,
    bool TransitionInFlight,
    bool DurableStateContradictory);

/// <param name="State">The honest level.</param>
/// <param name="NextAct">The constitutional act that would close the gap between machine and institution.</param>
/// <param name="Detail">Why, and whose authority the next act requires.</param>
public sealed record ReadinessReport(ReadinessState State, FirstRunAct NextAct, string Detail);
