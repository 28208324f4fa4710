using Pelveza.PrincipalCore;

namespace Pelveza.Authentication;

/// <summary>
/// Authentication by locally retained passphrase, the first
/// credential-bearing method: it verifies a passphrase presentation against a
/// locally retained verifier <b>of the same principal</b> and establishes an
/// authenticated context‚ the second method for the Authentication Core and
/// the second instance of the shared method contract.
/// </summary>
/// <remarks>
/// Selection resolves the candidate through the directory — unrecognised or
/// inactive is a refusal distinct from non-satisfaction. Verification reads
/// the same principal's continuity slot: the verifier matches by
/// construction, so a verifier of another principal's material simply is not
/// found, and a quarantined, tombstoned, or absent slot is a distinct
/// non-established outcome. Any mismatch is the same single generic refusal.
/// Establishment emits only established-or-refused: the verified passphrase
/// is the evidence, the recognised directory category the condition.
/// </remarks>
public sealed class PassphraseAuthenticator(IPrincipalDirectory directory,
    IPassphraseVerifierStore verifiers) : IAuthenticator
{
    private readonly IPrincipalDirectory _directory = directory;
    private readonly IPassphraseVerifierStore _verifiers = verifiers;

    /// <inheritdoc />
    public AuthenticationOutcome Authenticate(AuthenticationAttempt attempt)
    {
        ArgumentNullException.ThrowIfNull(attempt);

        // The claim must be present and must name a recognised, active
        // principal.
        if (attempt.Selector is not { Candidate: PrincipalId candidate })
        {
            return AuthenticationOutcome.Refused(AuthenticationRefusal.IdentityNotRecognised);
        }

        // Exactly one passphrase presentation of this class is the offer
        // here; none, several alternatives, or another class all fail to
        // satisfy — the required class is never substitutable.
        var presentations = attempt.PresentedEvidence.OfType<PassphrasePresentedEvidence>().ToList();
        // The evidence shape is checked before any directory lookup, so a malformed offer is
        // refused without resolving the candidate. A count of zero or two or more refuses the same
        // way as a wrong class.
        if (presentations.Count != 1)
        {
            return AuthenticationOutcome.Refused(AuthenticationRefusal.EvidenceNotSatisfied);
        }

        // A null result or a non-Active recognition refuses as IdentityNotRecognised, the same
        // refusal as a missing selector.
        var principal = _directory.Resolve(candidate);
        if (principal is null || principal.Recognition != PrincipalRecognition.Active)
        {
            return AuthenticationOutcome.Refused(AuthenticationRefusal.IdentityNotRecognised);
        }

        // A principal that is present but in any category other than Human still cannot
        // establish.
        if (principal.Category != PrincipalCategory.Human)
        {
            return AuthenticationOutcome.Refused(AuthenticationRefusal.IdentityNotRecognised);
        }

        // The verifier is read by the same candidate id, so only this principal's own material can
        // ever be compared.
        var verifier = _verifiers.Read(candidate);
        if (verifier.Kind != CredentialReadKind.Usable || verifier.Material is not { } stored)
        {
            // A slot that is not usable, or has no material, refuses with a reason derived from
            // the read kind and the slot lifecycle. This stays distinct from a passphrase
            // mismatch.
            return AuthenticationOutcome.Refused(
                AuthenticationOutcome.RefusalFor(verifier.Kind, _verifiers.Slot(candidate).Lifecycle));
        }

        // Every mismatch collapses into the single EvidenceNotSatisfied refusal, whatever part
        // differed.
        if (!PassphraseVerification.Verify(presentations[0].Material, stored))
        {
            return AuthenticationOutcome.Refused(AuthenticationRefusal.EvidenceNotSatisfied);
        }

        // The composition of every requirement the configured posture
        // demands at establishment is the initial production posture, and
        // the context is established only when that posture's predicate
        // holds over the offered evidence in full.
        var observedAt = attempt.Conditions.ObservedAt;
        // The boundary is measured from the attempt's observation time, not from the clock at this
        // line. For example, ObservedAt 10:00 plus a maximum lifetime of 8h gives a boundary of
        // 18:00.
        var context = new AuthenticatedPrincipalContext(
            candidate,
            InitialProductionPosture.Composition,
            new EstablishmentConditions(observedAt, principal.Recognition),
            new ValidityBoundary(observedAt + InitialProductionPosture.MaximumContextLifetime));

        // The context is built first so the posture predicate judges the exact evidence the
        // context would carry.
        return InitialProductionPosture.Policy.IsSatisfiedBy(context.Evidence)
            ? AuthenticationOutcome.Established(context)
            : AuthenticationOutcome.Refused(AuthenticationRefusal.EvidenceNotSatisfied);
    }
}
