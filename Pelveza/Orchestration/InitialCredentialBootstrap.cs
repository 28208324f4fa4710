using Pelveza.Authentication;
using Pelveza.Kernel;
using Pelveza.OperationalHistory;
using Pelveza.Persistence;
using Pelveza.PrincipalCore;

namespace Pelveza.Orchestration;

/// <summary>
/// The deployment-bootstrap establishment of an INITIAL Human Credential Slot verifier (ADR-0035) —
/// the bootstrap path that ADR-0035's Decision called for and the passphrase-locator work deferred:
/// administration authenticated by passphrase is what ISSUES the first passphrase, so the very first
/// one cannot itself be <i>issued</i> under that protection. It is the SAME deployment authorisation
/// institutional configuration uses (<c>Deployment Bootstrap Authorisation</c>, §1.8): NO Human
/// Principal authorised it — none could yet have.
///
/// <para><b>The law (the meaning it descends from).</b> No Human credential is pre-provisioned.
/// Human-Initiated Administration establishes an INITIAL Human Credential Slot value only under an
/// EXPLICITLY DESIGNATED typed bootstrap/setup operation REQUIRED to record Deployment Bootstrap
/// Authorisation and on the deployment's FIRST Administration Authentication Cycle that initialises
/// it (§1.8 / §10.2). <i>The bootstrap invariant</i> (§9.15): sustained institutional life begins
/// AFTER the first officer enters it — anyone who reproduces it has not reproduced a
/// bootstrap-authorised system. So the METHOD-REQUIRED admissibility/assurance semantics (ADR-0035
/// Decision #3) do NOT apply here, and the bootstrap path is EXPLICIT: it appears nowhere in the
/// administration route/operation catalogue, it is NOT an administration method, and it is NOT a
/// Circulation exception.</para>
///
/// <para><b>Eligibility.</b> The bootstrap Actor is a recognised <b>System</b> Principal (it cannot
/// be a Human Principal — the deployment has none holding credentials). The SUBJECT is a recognised
/// <b>Human Principal</b>, and the slot must be EMPTY (§9.15's empty Identity Slot adoption posture;
/// ADR-0035: issuance "applies to an empty slot"). A non-empty slot — ACTIVE, REVOKED or
/// INVALIDATED — is REFUSED explicitly (<see cref="InitialCredentialOutcomeKind"/>): an established
/// slot must not be silently overwritten, and restoring authentication to a revoked or invalidated
/// slot is §9.15's Replacement or Reset, not this.</para>
///
/// <para>Each outcome is meaningfully distinguishable — no-such-principal and wrong/ineligible
/// category versus already-ACTIVE versus revoked versus invalidated versus no-such-slot versus
/// invalid proving material — and the eligibility explanation is given BEFORE the material's
/// technical acceptance problems, so an operator can tell "that principal already has a credential"
/// from "that passphrase is too short". It is a typed bootstrap operation; no deployment env-var or
/// test hook is in this path.</para>
/// </summary>
public sealed class InitialCredentialBootstrap
{
    /// <summary>The effect-derived occurrence type the commit acceptance records.</summary>
    public const string OccurrenceType = "InitialHumanCredentialEstablished";

    /// <summary>
    /// The recorded authorisation basis (§1.8; ADR-0035) — deployment bootstrap, NOT an officer
    /// action: the Occurrence's designated Actor is the BOOTSTRAP System Principal performing it on
    /// the administration deployment's behalf, and this basis makes explicit that no Human Principal
    /// authorised it and WHY. A deployment MAY record other bootstrap authorisations; §1.8's
    /// invariant is only that bootstrap-ness is RECORDED, not implicit.
    /// </summary>
    public const string DeploymentBootstrapAuthorisation = "Deployment Bootstrap Authorisation";

    /// <summary>The minimum acceptable passphrase length — a deployment-bootstrap policy bound.</summary>
    public const int MinimumPassphraseLength = 12;

    private readonly IPrincipalDirectory _directory;
    private readonly IPassphraseVerifierStore _verifiers;
    private readonly IAuthoritativeStore _store;

    /// <summary>Assembles the orchestrator over the same authoritative seams as every administration vertical.</summary>
    public InitialCredentialBootstrap(IPrincipalDirectory directory, IPassphraseVerifierStore verifiers, IAuthoritativeStore store)
    {
        _directory = directory;
        _verifiers = verifiers;
        _store = store;
    }

    /// <summary>
    /// Establishes the initial verifier for <paramref name="subject"/>, acting as the
    /// <paramref name="bootstrapActor"/> (a recognised System Principal) on the deployment's behalf
    /// under <see cref="DeploymentBootstrapAuthorisation"/>.
    /// </summary>
    public async Task<InitialCredentialOutcome> EstablishAsync(
        PrincipalId bootstrapActor, PrincipalId subject, string passphrase, DateTimeOffset now, CancellationToken ct = default)
    {
        // The bootstrap Actor is a recognised System Principal — a reference could not stand in for
        // it (adoption is not discretionary, §9.15), and the deployment has NO Human Principal to
        // have authorised this directly. It cannot be a Human Principal: none hold credentials yet.
        var actor = _directory.Resolve(bootstrapActor);
        // Null and non-System actors share one refusal kind, so a caller cannot tell an unknown id
        // from a Human one. Recognition is checked only after category, so an inactive Human actor
        // is still reported as ineligible by category.
        if (actor is null || actor.Category != PrincipalCategory.System)
            return InitialCredentialOutcome.Refused(InitialCredentialOutcomeKind.IneligibleBootstrapActor,
                "Deployment bootstrap acts as a System Principal the institution already recognises.");
        if (actor.Recognition != PrincipalRecognition.Active)
            return InitialCredentialOutcome.Refused(InitialCredentialOutcomeKind.IneligibleBootstrapActor,
                "The bootstrap System Principal is not currently recognised as Active.");

        // The subject is a recognised Human Principal — a credential verifier is established for
        // Humans by this bootstrap path (service/System Principals are a later, separable concern).
        var human = _directory.Resolve(subject);
        // Checked after the actor, so a bad actor is always reported first even when the subject
        // is also wrong.
        if (human is null || human.Category != PrincipalCategory.Human)
            return InitialCredentialOutcome.Refused(InitialCredentialOutcomeKind.IneligiblePrincipal,
                "An initial passphrase verifier is established for a recognised Human Principal.");
        if (human.Recognition != PrincipalRecognition.Active)
            return InitialCredentialOutcome.Refused(InitialCredentialOutcomeKind.IneligiblePrincipal,
                "The Principal is not currently recognised as Active.");

        // Material is checked before the slot on purpose only among technical problems; a
        // whitespace-only passphrase is refused here whatever its length. Length counts UTF-16
        // chars, so a 12-char limit can be met by fewer visible characters.
        if (string.IsNullOrWhiteSpace(passphrase) || passphrase.Length < MinimumPassphraseLength)
            return InitialCredentialOutcome.Refused(InitialCredentialOutcomeKind.InvalidProvingMaterial,
                $"A passphrase of at least {MinimumPassphraseLength} characters is required.");

        // The slot must be EMPTY — the bootstrap ESTABLISHES, it does not silently overwrite (§9.15):
        // ACTIVE, REVOKED and INVALIDATED are each refused explicitly. Restoring authentication to a
        // revoked or invalidated slot is Replacement or Reset — a deliberate later act, not this.
        var slot = _verifiers.Slot(subject);
        // Any lifecycle not listed here, including the empty one, falls through to enrolment, so a
        // new lifecycle value added later would be enrolled over unless it gets its own case.
        switch (slot.Lifecycle)
        {
            case CredentialSlotLifecycle.Active:
                return InitialCredentialOutcome.Refused(InitialCredentialOutcomeKind.AlreadyEnrolled,
                    "This Principal already holds a passphrase verifier. Replacing it is credential lifecycle and no operation for it exists.");
            case CredentialSlotLifecycle.Revoked:
                return InitialCredentialOutcome.Refused(InitialCredentialOutcomeKind.SlotRevoked,
                    "This Principal's Human Credential Slot is occupied by revoked material. Issuance applies to an empty slot; restoring authentication is Replacement or Reset.");
            case CredentialSlotLifecycle.Invalidated:
                return InitialCredentialOutcome.Refused(InitialCredentialOutcomeKind.SlotInvalidated,
                    "This Principal's Human Credential Slot is occupied by invalidated material. Issuance applies to an empty slot; restoring authentication is Replacement or Reset.");
        }

        // The cost parameters are fixed here and copied into the effect from the verifier, so the
        // stored record carries what was actually used rather than these constants.
        var verifier = PassphraseVerification.Enrol(passphrase, PassphraseVerification.DefaultMemoryKib,
            PassphraseVerification.DefaultIterations, PassphraseVerification.DefaultParallelism);
        // The occurrence is built before the commit so its Id can be returned on acceptance; the
        // subject id is its target so history can be queried per Principal.
        var occurrence = Occurrence.Create(
            OccurrenceType, bootstrapActor, now, subject.Value.ToString(),
            $"An initial passphrase verifier was established for Human Principal {subject.Value} " +
            $"by deployment bootstrap, under {DeploymentBootstrapAuthorisation}. No Human " +
            $"authorising actor existed: authenticated administration is not yet possible.");

        // Human-Initiated Administration is a DisruptiveOperation (ADR-0030 Decision #2), so acceptance
        // seals it behind THIS Occurrence — the establishment is itself the discrete History item its
        // effect derives from (§9.11). At most one effect for one mutation (ADR-0019).
        var commit = await _store.AcceptAsync(new DurableOutcome(
            new[]
            {
                new EstablishInitialCredentialEffect(
                    subject.Value, verifier.Algorithm, verifier.MemoryKib, verifier.Iterations,
                    verifier.Parallelism, verifier.Salt, verifier.Verifier, now),
            },
            new[] { occurrence }), ct);

        // Only Accepted counts as established; every other status is a refusal, so callers never
        // see a half-applied establishment.
        if (commit.Status == AcceptanceStatus.Accepted)
            return InitialCredentialOutcome.Established(occurrence.Id);

        // The slot check above is only a read; a concurrent bootstrap can fill the slot in
        // between, and the store's uniqueness guard then refuses, reported as AlreadyEnrolled so
        // both paths give the same answer.
        if (commit.Failure?.Kind == GuardFailureKind.DuplicateIdentity)
            return InitialCredentialOutcome.Refused(InitialCredentialOutcomeKind.AlreadyEnrolled,
                "This Principal already holds a passphrase verifier; the establishment was refused by the uniqueness guard.");
        // Failure may be null on a non-accepted commit, hence the fallback text.
        return InitialCredentialOutcome.Refused(InitialCredentialOutcomeKind.Failed,
            commit.Failure?.Detail ?? "The establishment was not accepted.");
    }
}
