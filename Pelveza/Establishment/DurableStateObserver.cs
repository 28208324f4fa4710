using Pelveza.InstallationContinuation;
using Pelveza.InstallationModel;
namespace Pelveza.Establishment;
/// <summary>
/// Observes durable state and reduces it into one <see cref="EstablishmentObservation"/>.
/// The hard requirement is that absence is never agreed out of an instrument that failed:
/// an unobservable institutional store is <see cref="InstitutionalStoreReadiness.Unobservable"/> and reports
/// no adoption, and a governance chain that cannot be verified is never treated as none committed.
/// </summary>
public sealed class DurableStateObserver : IEstablishmentObservationSource
{
    private readonly IInstitutionalStoreView _institutionalStore;
    private readonly IBindingEstablishmentView _bindingEstablishment;
    private readonly IProvenanceView _provenance;
    private readonly ITransitionInFlightView _transitions;
    private readonly IMachineTrustView _machineTrust;
    private readonly IServingIdentityView _servingIdentity;
    private readonly IMachineTrustAdmissionView _machineTrustAdmission;
    private readonly IServingObservationView _servingObservation;
    private readonly IRecoveryEnrolmentView _recoveryEnrolment;

    public DurableStateObserver(
        IInstitutionalStoreView institutionalStore,
        IBindingEstablishmentView bindingEstablishment,
        IProvenanceView provenance,
        ITransitionInFlightView transitions,
        IMachineTrustView machineTrust,
        IServingIdentityView servingIdentity,
        IMachineTrustAdmissionView machineTrustAdmission,
        IServingObservationView servingObservation,
        IRecoveryEnrolmentView recoveryEnrolment)
    {
        _institutionalStore = institutionalStore;
        _bindingEstablishment = bindingEstablishment;
        _provenance = provenance;
        _transitions = transitions;
        _machineTrust = machineTrust;
        _servingIdentity = servingIdentity;
        _machineTrustAdmission = machineTrustAdmission;
        _servingObservation = servingObservation;
        _recoveryEnrolment = recoveryEnrolment;
    }

    /// <inheritdoc />
    public async Task<EstablishmentObservation> ObserveAsync(CancellationToken ct = default)
    {
        // Admission is observed before the durable state read, and the three later findings are
        // overlaid on it with a with-expression, so Observe itself never fills them.
        var admission = _machineTrustAdmission.Observe();

        // Cancellation reaches only the serving observation; the other views are synchronous and
        // cannot be cancelled here.
        var serving = await _servingObservation.ObserveAsync(ct);
        var recovery = _recoveryEnrolment.Observe();

        return Observe() with
        {
            MachineTrustAdmission = admission,
            Serving = serving,
            RecoveryEnrolment = recovery
        };
    }

    /// <summary>Observes the full durable state and reduces it into one <see cref="EstablishmentObservation"/>.</summary>
    /// <remarks>
    /// The hard requirement is that absence is never agreed out of an instrument that failed:
    /// an unobservable institutional store is <see cref="InstitutionalStoreReadiness.Unobservable"/> and reports
    /// no adoption, and a governance chain that cannot be verified is never treated as none committed.
    /// The machine-trust boundary is assessed first and independently, so it is reported even when the
    /// institutional store is unobservable.
    /// </remarks>
    private EstablishmentObservation Observe()
    {
        // Trust and identity are read before the store gate so that every return below, including
        // the unobservable ones, still carries them.
        var trust = _machineTrust.Assess();
        var identity = _servingIdentity.Observe();

        var store = _institutionalStore.Observe();
        // Readiness is passed through unchanged and adoption is reported as Nothing, so a store
        // that could not be read never looks like a store with no adoption.
        if (store.Readiness != InstitutionalStoreReadiness.Present)
            return new EstablishmentObservation(store.Readiness, Nothing, trust, identity, store.Detail);

        // Transitions are checked before binding establishment, so an in-flight transition wins
        // even when bindings are committed; an unreadable transition state fails the whole
        // observation instead of counting as none.
        var transition = _transitions.Observe();
        if (transition == TransitionInFlightFinding.Unobservable)
            return Unobservable("A coordinated transition could not be determined, which is not the same as none being in flight.", trust, identity);
        if (transition == TransitionInFlightFinding.InFlight)
            return new EstablishmentObservation(
                InstitutionalStoreReadiness.Present,
                new FirstRunObservation(true, false, false, TransitionInFlight: true, DurableStateContradictory: false), trust, identity,
                "A coordinated transition is in flight.");

        var bindingEstablishmentObservation = _bindingEstablishment.Observe();
        if (bindingEstablishmentObservation.Finding == BindingEstablishmentFinding.Unobservable)
            return Unobservable("Institutional state could not be read: " + bindingEstablishmentObservation.Detail, trust, identity);
        // Only an explicit NoneCommitted from a readable binding store yields the store-present,
        // nothing-adopted first-run shape.
        if (bindingEstablishmentObservation.Finding == BindingEstablishmentFinding.NoneCommitted)
            return new EstablishmentObservation(
                InstitutionalStoreReadiness.Present,
                new FirstRunObservation(true, false, false, false, false), trust, identity,
                bindingEstablishmentObservation.Detail);

        var verified = _provenance.Observe();
        // Proof is passed as it stands; whether a null proof is accepted is left to the derivation
        // to decide.
        var derivation = AdoptionSetDerivation.Derive(verified, bindingEstablishmentObservation.Proof);
        switch (derivation.Finding)
        {
            case AdoptionSetFinding.Derived:
                return new EstablishmentObservation(InstitutionalStoreReadiness.Present,
                    new FirstRunObservation(
                        true, EstablishmentCommitted: true,
                        ContinuationComplete: derivation.Set!.IsComplete, TransitionInFlight: false,
                        DurableStateContradictory: false),
                    trust, identity, bindingEstablishmentObservation.Detail + " " + derivation.Detail);
            // Entries adopted into another binding: adoption is reported established but
            // incomplete and divergent, and only the derivation detail is kept, not the binding
            // detail.
            case AdoptionSetFinding.AdoptedIntoAnotherBinding:
                // a verified attestation the binding establishment does not cover is not health
                return new EstablishmentObservation(
                    InstitutionalStoreReadiness.Present,
                    new FirstRunObservation(true, EstablishmentCommitted: true,
                        ContinuationComplete: false, TransitionInFlight: false, DurableStateContradictory: true),
                    trust, identity, derivation.Detail);
            // Any other derivation finding, including one added later, falls to Unobservable
            // rather than to an adoption state, so an unknown result is never read as health.
            default:
                return Unobservable(derivation.Detail, trust, identity);
        }
    }

    /// <summary>
    /// A fresh all-false first-run value is built on each access, used wherever adoption is
    /// reported as not known.
    /// </summary>
    private static FirstRunObservation Nothing => new(false, false, false, false, false);

    /// <summary>
    /// Every unreadable outcome goes through here, so it always reports Unobservable with no
    /// adoption.
    /// </summary>
    private static EstablishmentObservation Unobservable(string detail, TrustBoundaryAssessment trust, ServingIdentityPresence identity)
        => new(InstitutionalStoreReadiness.Unobservable, Nothing, trust, identity, detail);
}
