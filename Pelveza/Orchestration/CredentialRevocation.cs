using Pelveza.Authentication;
using Pelveza.Kernel;
using Pelveza.OperationalHistory;
using Pelveza.Persistence;
using Pelveza.PrincipalCore;

namespace Pelveza.Orchestration;

/// <summary>
/// The accountable Revocation of a Principal's Current Credential within one
/// Credential Class.
/// </summary>
/// <remarks>
/// First actor-authored exercise of the Authentication contract's lifecycle
/// guard, and the caller that realises LSH-CORE-001's
/// <c>CredentialRevocationBoundary</c>. Three things about it are structurally
/// required rather than incidental.
///
/// <para><b>Invalidation continues to be refused.</b> Every lifecycle act except
/// Issuance refuses an Invalidated Credential Slot at the guard, which extends
/// the continuation discipline of LSH-CORE-001 rather than disputing it.
/// Invalidation is the failure of an accepted condition — a loss of exclusive
/// secrecy, a prior invalidity — and Revocation is a withdrawal of trust made by
/// an accountable actor. They are recorded distinctly and neither act reaches
/// across to do the other's work: response II of §3.8 carries no suspension, no
/// reset and no renewal, only the invalidity the institutional process applies.
/// </para>
///
/// <para><b>For the Credential Class of the accountable act itself.</b>
/// Revoking a Principal's only valid passphrase is not reversible through any
/// mechanism currently specified, and the system does not imply reversibility it
/// has not established: no restoration meaning is added, the other Credential
/// Class is untouched, and the History Entry is the sole authoritative record of
/// the revocation.</para>
///
/// <para><b>The occurrence and the supersession share one accepted boundary.</b>
/// That the declaration was produced is not evidence that Revocation was
/// authorised, so if the boundary refuses, the supersession must not have moved
/// and the declaration must not exist. Either the slot is Revoked and the
/// declaration is in History, or neither is; the split state is the hazard, not
/// an outcome.</para>
/// </remarks>
public sealed class CredentialRevocation
{
    public const string HumanOccurrenceType = "HumanCredentialRevoked";
    public const string SystemOccurrenceType = "SystemCredentialRevoked";

    private readonly IPrincipalDirectory _directory;
    private readonly IPassphraseVerifierStore _verifiers;
    private readonly ISystemKeyStore _keys;
    private readonly IAuthoritativeStore _store;

    public CredentialRevocation(
        IPrincipalDirectory directory,
        IPassphraseVerifierStore verifiers,
        ISystemKeyStore keys,
        IAuthoritativeStore store)
    {
        _directory = directory;
        _verifiers = verifiers;
        _keys = keys;
        _store = store;
    }

    /// <param name="authorizationBasis">
    /// The declared basis of the act under LSH-CORE-001 §3.11 and DCL 10.5. This
    /// surface does not establish that such a body exists; it records the basis
    /// the operator declared. Empty is declined rather than guessed (falsehood
    /// is suppressed).
    /// </param>
    public async Task<CredentialRevocationOutcome> RevokeAsync(
        PrincipalId accountableActor,
        PrincipalId subject,
        CredentialClass credentialClass,
        string authorizationBasis,
        string ground,
        DateTimeOffset effectiveInstant,
        CancellationToken ct = default)
    {
        // An unknown actor and a known but not Active one get the same refusal, so the reply does
        // not disclose which applied.
        var actor = _directory.Resolve(accountableActor);
        if (actor is null || actor.Recognition != PrincipalRecognition.Active)
        {
            return CredentialRevocationOutcome.Refused(
                CredentialRevocationOutcomeKind.IneligibleActor,
                "The accountable actor is a Principal the institution currently recognises as Active.");
        }

        // Basis and ground are validated before the slot state is read: an act
        // that could not be authorised is declined without reporting what the
        // slot happens to contain, so nothing is disclosed through a refusal
        // that the claimant could not have named.
        if (string.IsNullOrWhiteSpace(authorizationBasis))
        {
            // Whitespace-only text counts as absent; the basis is recorded verbatim in the
            // statement, so an empty one would leave the History Entry without a stated basis.
            return CredentialRevocationOutcome.Refused(
                CredentialRevocationOutcomeKind.NoAuthorizationBasis,
                $"A declared authorization basis for {CredentialLifecycleActs.Revoke.Value} is required. This surface records the basis; it does not verify it, which is why its absence is refused here.");
        }

        // The ground reuses the NoAuthorizationBasis kind, so callers tell a missing basis from a
        // missing ground only by Detail.
        if (string.IsNullOrWhiteSpace(ground))
        {
            return CredentialRevocationOutcome.Refused(
                CredentialRevocationOutcomeKind.NoAuthorizationBasis,
                "A revocation ground is required. Convenience is not a ground, and an unstated one is not either.");
        }

        // Class against category, as far as issuance can reach: a passphrase is a
        // human credential and a verification response is a system component
        // Principal's. The Principal's category itself is read at decision time
        // and checked again inside the boundary against the directory the
        // boundary holds; a device can come to belong to a system component
        // after a human enrolment and the later state rules.
        var expectedCategory = credentialClass is CredentialClass.Human
            ? PrincipalCategory.Human
            : PrincipalCategory.System;

        // A missing subject and a wrong-category subject share one refusal, so the detail does not
        // reveal whether the Principal exists.
        var subjectPrincipal = _directory.Resolve(subject);
        if (subjectPrincipal is null || subjectPrincipal.Category != expectedCategory)
        {
            return CredentialRevocationOutcome.Refused(
                CredentialRevocationOutcomeKind.IneligiblePrincipal,
                $"A {credentialClass} Credential belongs to a recognised {expectedCategory} Principal.");
        }

        // Only the slot of the requested class is read and superseded; the other class's slot
        // keeps its state.
        var current = credentialClass is CredentialClass.Human
            ? _verifiers.Slot(subject)
            : _keys.Slot(subject);

        // Refusal reasons are lifecycle facts the claimant already holds, so they
        // occur before the guard and name what is true without naming anything
        // else about the subject.
        if (current.Lifecycle is CredentialSlotLifecycle.Empty)
        {
            // Empty, Revoked and Invalidated are checked in that order, and each gets a distinct
            // kind so a caller can tell them apart.
            return CredentialRevocationOutcome.Refused(
                CredentialRevocationOutcomeKind.SlotEmpty,
                "This Credential Slot is empty. Revocation withdraws the trust of a Current Credential, and there is none to withdraw.");
        }

        // A duplicate request is refused rather than re-recorded, so a repeated call never adds a
        // second History Entry or moves the cutoff.
        if (current.Lifecycle is CredentialSlotLifecycle.Revoked)
        {
            return CredentialRevocationOutcome.Refused(
                CredentialRevocationOutcomeKind.AlreadyRevoked,
                "This Credential Slot is already revoked. A repeated request is not a second revocation, and the existing authoritative state is preserved.");
        }

        // An Invalidated slot is never relabelled Revoked, so the two causes stay distinct in
        // History.
        if (current.Lifecycle is CredentialSlotLifecycle.Invalidated)
        {
            return CredentialRevocationOutcome.Refused(
                CredentialRevocationOutcomeKind.SlotInvalidated,
                "This Credential Slot is invalidated. Invalidation is the failure of an accepted condition and Revocation is a withdrawal of trust; neither is recorded as the other.");
        }

        // Any REST timer already running stops: no ground — including
        // Credential Revocation — is exempt from terminating a timer
        // (REST-SR-13), and extending the cutoff here would contradict the
        // status this act establishes.
        var cutoff = ContinuationCutoff.Latest(current.ContinuationCutoff, effectiveInstant);

        // The occurrence is declared whether its trigger is a human act or an
        // automated institutional process: neither actor kind is required and
        // the absence of either kind is not a reason to decline (DCL 3).
        var type = credentialClass is CredentialClass.Human
            ? HumanOccurrenceType
            : SystemOccurrenceType;

        // The statement embeds the basis, ground and cutoff as given, so the History Entry alone
        // shows what was declared and from when use is refused.
        var declaration = Occurrence.Create(
            type,
            accountableActor,
            effectiveInstant,
            subjectRef: subject.Value.ToString(),
            summary:
                $"The {credentialClass} Credential of Principal {subject.Value} was revoked under {CredentialLifecycleActs.Revoke.Value}, " +
                $"on the declared basis '{authorizationBasis}', ground: {ground}. " +
                $"Establishment and continuation are both refused from {cutoff:O}. " +
                "The authorization basis is as declared by the operator and was not verified by this surface.");

        // Occurrence before state, one accepted boundary. The guard is evaluated
        // against the authoritative state inside the boundary the store holds;
        // nothing above predicted acceptance.
        var outcome = await _store.AcceptAsync(
            new DurableOutcome(
                [
                    new SupersedeCredentialSlotStateEffect(
                        subject.Value,
                        credentialClass is CredentialClass.Human
                            ? CredentialSlotClass.Human
                            : CredentialSlotClass.System,
                        "Revoked",
                        cutoff,
                        new VersionToken(current.Version)),
                ],
                [declaration]),
            ct).ConfigureAwait(false);

        // Only Accepted exposes the declaration Id; any other status means the slot did not move
        // and the declaration was not recorded.
        if (outcome.Status is AcceptanceStatus.Accepted)
        {
            return CredentialRevocationOutcome.Revoked(declaration.Id);
        }

        // A version mismatch means another act moved the slot after it was read; it is reported as
        // Conflicted and nothing was written, so re-reading before retrying is safe.
        return outcome.Failure is { Kind: GuardFailureKind.ConcurrencyConflict }
            ? CredentialRevocationOutcome.Refused(
                CredentialRevocationOutcomeKind.Conflicted,
                "Another lifecycle act changed this slot first. This act evaluated a version that no longer stands, and nothing was written.")
            : CredentialRevocationOutcome.Refused(
                CredentialRevocationOutcomeKind.Failed,
                outcome.Failure?.Detail ?? "The revocation was not accepted.");
    }
}
