using Pelveza.Establishment.Contract;
using Pelveza.InstallationContinuation;
using Pelveza.InstallationModel;










namespace Pelveza.Establishment;

/// <summary>
/// One step of the first-run path, by the state of the world.
///
/// The coordinator observes durable state, decides which single act it authorizes, and
/// performs that act only through an installed capability. Readiness and the fingerprint
/// of the world are observations that establish nothing.
/// </summary>
public sealed class EstablishmentCoordinator
{
    private IEstablishmentObservationSource _observations;

    private EstablishmentCapabilities _capabilities;

    public EstablishmentCoordinator(
        IEstablishmentObservationSource observations,
        EstablishmentCapabilities capabilities)
    {
        _observations = observations;
        _capabilities = capabilities;
    }

    /// <summary>
    /// What can be done now, and why; performs nothing.
    /// </summary>
    public async Task<AuthorizedAct> AuthorizedAsync(CancellationToken ct = default)
    {
        var observation = await _observations.ObserveAsync(ct);
        return Authorize(observation);
    }

    /// <summary>
    /// Performs one step, and only if authorization names exactly it now.
    ///
    /// A request for anything else is <b>refused</b> rather than performed: the
    /// operator's next command is re-judged against fresh observation and may no
    /// longer be authorized at all.
    /// </summary>
    public async Task<EstablishmentOutcome> PerformAsync(
        EstablishmentAct requested,
        CancellationToken ct = default)
    {
        // Observation is always available and never establishes.
        var observation = await _observations.ObserveAsync(ct);
        var authorized = Authorize(observation);

        // These two acts change nothing, so they report Performed whatever the request, even when
        // durable state authorizes something else, and never reach a capability.
        if (requested is EstablishmentAct.ObserveDurableState or EstablishmentAct.AwaitHostServing)
        {
            return new EstablishmentOutcome(
                EstablishmentOutcomeKind.Performed, authorized.Why, authorized);
        }

        // Stale or mismatched requests stop here, before any capability is looked up.
        if (requested != authorized.Act)
        {
            return new EstablishmentOutcome(
                EstablishmentOutcomeKind.Refused,
                $"'{requested}' is not the act durable state authorizes; '{authorized.Act}' is. {authorized.Why}",
                authorized);
        }

        // These are authorized but have no act behind them; they stay Refused with the reason so
        // the operator sees why nothing ran.
        if (requested is EstablishmentAct.None or EstablishmentAct.ReportRecoveryDisposition)
        {
            return new EstablishmentOutcome(EstablishmentOutcomeKind.Refused, authorized.Why, authorized);
        }

        var capability = CapabilityFor(requested);
        if (capability is null)
        {
            return new EstablishmentOutcome(
                EstablishmentOutcomeKind.Unavailable,
                $"'{requested}' is authorized and no capability for it is installed at this boundary.",
                authorized);
        }

        // A failing capability task propagates out of this method; only a returned result is
        // translated into an outcome.
        var result = await capability(ct);

        // The world is observed again after the act, so the outcome carries what durable
        // state authorizes next rather than what it authorized before.
        var observationAfter = await _observations.ObserveAsync(ct);
        // Both failure and success carry this fresh judgment, so the caller always sees the next
        // act rather than the one just tried.
        var authorizedAfter = Authorize(observationAfter);

        // Attempted is tested before Succeeded, because NotInstalled also has Succeeded false and
        // must not read as a refusal.
        if (!result.Attempted)
        {
            return new EstablishmentOutcome(EstablishmentOutcomeKind.Unavailable, result.Detail, authorizedAfter);
        }
        if (!result.Succeeded)
        {
            return new EstablishmentOutcome(EstablishmentOutcomeKind.Refused, result.Detail, authorizedAfter);
        }

        // Succeeded. Durable state alone now says whether that act still needs to be resumed
        // or whether the world has moved on.
        if (authorizedAfter.Act == requested)
        {
            // A successful act that durable state still names, for example a partly prepared
            // store, is Resumable so the same act can be requested again.
            return new EstablishmentOutcome(
                EstablishmentOutcomeKind.Resumable,
                $"{result.Detail} Durable state still authorizes '{requested}'.",
                authorizedAfter);
        }
        return new EstablishmentOutcome(EstablishmentOutcomeKind.Performed, result.Detail, authorizedAfter);
    }

    /// <summary>
    /// Decides what constitutional durable state authorizes now, without performing anything.
    /// </summary>
    private static AuthorizedAct Authorize(EstablishmentObservation observation)
    {
        // Observation precedes every conclusion for the current boundary instance.
        if (observation.Store is InstitutionalStoreReadiness.NotObserved)
        {
            // This check comes first, so an unobserved store outranks every other finding in the
            // observation.
            return new AuthorizedAct(
                EstablishmentAct.ObserveDurableState,
                "Nothing has been observed yet; observation precedes every conclusion.",
                observation);
        }

        // Observer trouble is its own disposition.
        if (observation.Store is InstitutionalStoreReadiness.Unobservable)
        {
            // Unobservable is a separate branch from Absent so observer trouble never leads to
            // preparing a store that may already exist.
            return new AuthorizedAct(
                EstablishmentAct.ReportRecoveryDisposition,
                "Institutional state could not be observed, which is not the same as absent and is never "
                + "read as one. " + observation.Detail,
                observation);
        }

        if (observation.Store is InstitutionalStoreReadiness.Absent)
        {
            return new AuthorizedAct(
                EstablishmentAct.PrepareInstitutionalStore,
                "The installation-owned store institutional state lives in does not exist yet. Preparing it "
                + "establishes nothing.",
                observation);
        }

        // Ordered by dependency: the recovery verification key is enrolled before machine trust
        // and before anything the ceremony names.
        if (observation.RecoveryEnrolment?.State is null or RecoveryEnrolmentState.NotObserved)
        {
            // A null enrolment record is treated the same as not observed, so the act stays
            // observation until it appears.
            return new AuthorizedAct(
                EstablishmentAct.ObserveDurableState,
                "The recovery-enrolment state has not been observed yet.",
                observation);
        }
        if (observation.RecoveryEnrolment?.State is RecoveryEnrolmentState.Unobservable)
        {
            return new AuthorizedAct(
                EstablishmentAct.ReportRecoveryDisposition,
                "The recovery-enrolment state could not be observed, which is not read as absent. "
                + observation.RecoveryEnrolment!.Detail,
                observation);
        }
        if (observation.RecoveryEnrolment?.State is RecoveryEnrolmentState.Absent)
        {
            return new AuthorizedAct(
                EstablishmentAct.EnrolRecoveryKey,
                "The recovery verification key is not enrolled; enrolling it records the Recovery System "
                + "Principal's public signing key so recovery can later authenticate. It establishes nothing.",
                observation);
        }

        // Machine trust material and its admission precede the binding ceremony: the host
        // serves only from installation-owned admitted material.
        var machineTrustAdmission = observation.MachineTrustAdmission;
        // A null admission record means not yet observed, never absent, so nothing is admitted on
        // a missing reading.
        if (machineTrustAdmission is null)
        {
            return new AuthorizedAct(
                EstablishmentAct.ObserveDurableState,
                "The machine-trust admission state has not been observed yet.",
                observation);
        }
        // The machine-trust part of the ceremony is judged together with the host's liveness,
        // so liveness is never quietly taken as Serving.
        var machineTrustAct = FirstRunCeremony.MachineTrustNextAct(
            machineTrustAdmission.State,
            ServingLivenessOf(observation.Serving));
        // Every case except ServingComplete returns, so the ceremony switch below runs only once
        // machine trust is settled and the host is judged serving.
        switch (machineTrustAct)
        {
            case MachineTrustCeremonyAct.Admit:
                // Admission grants key use to the serving identity, so that identity must exist first.
                if (observation.ServingIdentity is not ServingIdentityPresence.Present)
                {
                    // Reported rather than admitted while the identity is absent or unobserved,
                    // since the act cannot succeed yet.
                    return new AuthorizedAct(
                        EstablishmentAct.ReportRecoveryDisposition,
                        "Trust material is present and unadmitted, and the serving identity is "
                        + $"{observation.ServingIdentity}. Admission grants key use to that principal and "
                        + "cannot succeed before it exists.",
                        observation);
                }
                return new AuthorizedAct(
                    EstablishmentAct.AdmitMachineTrust,
                    machineTrustAdmission.Detail + " Material is present and nothing has admitted it; "
                    + "admission is a separate deliberate act.",
                    observation);
            case MachineTrustCeremonyAct.RequestServingStart:
                return new AuthorizedAct(
                    EstablishmentAct.RequestServingStart,
                    "Admission is recorded and the Pelveza host is not serving; the host may be started "
                    + "so it can prove serving itself.",
                    observation);
            case MachineTrustCeremonyAct.AwaitServing:
                return new AuthorizedAct(
                    EstablishmentAct.AwaitHostServing,
                    "Admission is recorded and the Pelveza host is starting; re-observe shortly rather "
                    + "than starting it again.",
                    observation);
            case MachineTrustCeremonyAct.RefuseServing:
                return new AuthorizedAct(
                    EstablishmentAct.ReportRecoveryDisposition,
                    "Admission is recorded but the Pelveza host refused to serve: "
                    + (observation.Serving?.Reason ?? "no reason was given") + ".",
                    observation);
            // Any other ceremony act, including future values, lands here; material generation is
            // never authorized by this method.
            default:
                return new AuthorizedAct(
                    EstablishmentAct.ReportRecoveryDisposition,
                    $"Machine trust admission is {machineTrustAdmission.State}. {machineTrustAdmission.Detail} This is "
                    + "a damaged or incomplete state; generation is the installer's act and is "
                    + "never performed here.",
                    observation);
            // The only way out of the switch that reaches the ceremony.
            case MachineTrustCeremonyAct.ServingComplete:
                break;
        }

        switch (FirstRunCeremony.NextAct(observation.Constitutional))
        {
            case FirstRunAct.ObserveInstallationState:
                return new AuthorizedAct(
                    EstablishmentAct.ObserveDurableState,
                    "The ceremony requires an observation before any act.",
                    observation);
            case FirstRunAct.RequiresRecovery:
                return new AuthorizedAct(
                    EstablishmentAct.ReportRecoveryDisposition,
                    "Durable state contradicts itself. Recovery is a governed act and is not performed "
                    + "as a first-run step.",
                    observation);
            case FirstRunAct.CompleteTransitionInFlight:
                return new AuthorizedAct(
                    EstablishmentAct.CompleteTransitionInFlight,
                    "A coordinated transition is in flight and completes before anything else proceeds.",
                    observation);
            case FirstRunAct.EstablishBinding:
                // Even an authorized attempt is re-judged, and anything but Permitted becomes a
                // report carrying its explanation.
                var disposition = FirstRunCeremony.MayEstablishBinding(observation.Constitutional);
                if (disposition.Kind is not TransitionDispositionKind.Permitted)
                {
                    return new AuthorizedAct(
                        EstablishmentAct.ReportRecoveryDisposition,
                        disposition.Explanation,
                        observation);
                }

                // Establishing the installation binding is not this boundary's act, so this
                // boundary establishes nothing further here.
                return new AuthorizedAct(
                    EstablishmentAct.None,
                    "The host is serving and the pre-serving establishment boundary is complete. "
                    + "Establishing the installation binding is a post-serving act performed by the "
                    + "guided first-run over the authenticated edge, not this boundary; nothing further "
                    + "belongs to this boundary.",
                    observation);

            // ContinueR8Adoption maps to continuing adoption, not to a recovery act.
            case FirstRunAct.ContinueR8Adoption:
                return new AuthorizedAct(
                    EstablishmentAct.ContinueAdoption,
                    "An establishment is committed and its Object 8 continuation is outstanding.",
                    observation);
            // Any unlisted ceremony act counts as complete, so it authorizes nothing further.
            default:
                return new AuthorizedAct(
                    EstablishmentAct.None,
                    "The host is serving and the post-serving constitutional sequence is complete.",
                    observation);
        }
    }

    /// <summary>
    /// Null serving or an unknown finding becomes NotServing, so missing liveness is never read as
    /// Serving.
    /// </summary>
    private static HostServingLiveness ServingLivenessOf(ServingObservation? serving) => serving?.Finding switch
    {
        ServingObservationFinding.Serving => HostServingLiveness.Serving,
        ServingObservationFinding.Starting => HostServingLiveness.Starting,
        ServingObservationFinding.Refused => HostServingLiveness.Refused,
        _ => HostServingLiveness.NotServing,
    };

    /// <summary>
    /// Maps authorized acts to capabilities.
    /// </summary>
    private Func<CancellationToken, Task<CapabilityResult>>? CapabilityFor(EstablishmentAct act) =>
        act switch
        {
            EstablishmentAct.PrepareInstitutionalStore
                => _capabilities.InstitutionalStore is { } s
                    ? s.PrepareAsync
                    : null,

            EstablishmentAct.EnrolRecoveryKey
                => _capabilities.RecoveryEnrolment is { } k ? k.EnrolAsync : null,

            EstablishmentAct.EstablishBinding
                => _capabilities.BindingEstablishment is { } b
                    ? b.EstablishAsync
                    : null,
            EstablishmentAct.ContinueAdoption => _capabilities.Continuation is { } c ? c.ContinueAsync : null,
            EstablishmentAct.CompleteTransitionInFlight
                => _capabilities.TransitionCompletion is { } t
                    ? t.CompleteAsync
                    : null,
            EstablishmentAct.GenerateMachineTrustMaterial
                => _capabilities.MachineTrustMaterial is { } m
                    ? m.GenerateAsync
                    : null,
            EstablishmentAct.AdmitMachineTrust
                => _capabilities.MachineTrustAdmission is { } a
                    ? a.AdmitAsync
                    : null,
            EstablishmentAct.RequestServingStart
                => _capabilities.ServingStart is { } v
                    ? v.RequestStartAsync
                    : null,
            _ => null,
        };
}
