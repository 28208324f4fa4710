using System.Security.Cryptography;
using Pelveza.Authentication;
using Pelveza.Kernel;
using Pelveza.OperationalHistory;
using Pelveza.Persistence;
using Pelveza.PrincipalCore;

namespace Pelveza.Orchestration;

/// <summary>The terminal classification of a Credential-issuance act.</summary>
public enum CredentialIssuanceOutcomeKind
{
    /// <summary>The act settled. The occurrence, the state, and the evidence are durable and
    /// were accepted atomically.</summary>
    Issued,

    /// <summary>The accountable actor is not a Principal the institution currently recognises as Active.</summary>
    IneligibleActor,

    /// <summary>No authorization basis was supplied. The basis is declared, never verified, and
    /// a declaration cannot be both empty and useful.</summary>
    NoAuthorizationBasis,

    /// <summary>The subject is not recognised as the class the Credential class implies. A
    /// human Credential belongs to a <c>Human</c> Principal; a system Credential to a
    /// <c>System</c> Principal.</summary>
    IneligiblePrincipal,

    /// <summary>The supplied material is unusable: a passphrase that is too short, or a public
    /// key that cannot be imported.</summary>
    InvalidMaterial,

    /// <summary>The slot already holds a Current Credential. Issuance applies to an empty
    /// slot; replacing occupied material is <c>Replacement</c> or <c>Rotation</c>, which
    /// supersede and are not this surface.</summary>
    SlotOccupied,

    /// <summary>The slot holds revoked material. <c>CredentialEstablishmentAuthority</c>
    /// refuses establishment while revoked material is present, and the specification draws
    /// restoring authentication through <c>Replacement</c> or <c>Reset</c> rather than through
    /// a blocked establishment risk. Silently superseding an authoritative revocation here
    /// would end a security event by an overwrite the revocation's own refusal exists to
    /// prevent.</summary>
    SlotRevoked,

    /// <summary>The slot holds invalidated material. Establishment continues to refuse
    /// invalidated present material, and superseding it is the same error as superseding a
    /// revocation.</summary>
    SlotInvalidated,

    /// <summary>Another concurrent issuance established this slot's material first. The
    /// identity guard decides between racing acts.</summary>
    LostToConcurrentIssuance,

    /// <summary>The occurrence or its effects were refused by the store.</summary>
    Failed,
}

/// <summary>The outcome of <see cref="CredentialIssuance.IssueHumanAsync"/> or <see cref="CredentialIssuance.IssueSystemAsync"/>.</summary>
public sealed record CredentialIssuanceOutcome(
    CredentialIssuanceOutcomeKind Kind,
    OccurrenceId? Declaration,
    string? Detail)
{
    internal static CredentialIssuanceOutcome Issued(OccurrenceId declaration) =>
        new(CredentialIssuanceOutcomeKind.Issued, declaration, Detail: null);

    internal static CredentialIssuanceOutcome Refused(CredentialIssuanceOutcomeKind kind, string detail) =>
        new(kind, Declaration: null, detail);
}

/// <summary>
/// Prepares and persists one accountable, durable lifecycle act that issues the initial
/// Credential to a recognised design subject under <c>CredentialIssuanceAuthority</c>.
/// </summary>
/// <remarks>
/// <para><b>Issuance is one recorded act.</b> The state effect that establishes the material
/// and the <c>HumanCredentialIssued</c> / <c>SystemCredentialIssued</c> decision occurrence are
/// accepted together, so no establishment goes unrecorded.</para>
/// <para><b>Plaintext material never enters the occurrence.</b> A passphrase is sealed by
/// <c>PassphraseVerification.Enrol</c> at the institutional parameters and a public key's
/// structure is checked before the act is prepared; the occurrence records <i>that</i> a
/// Credential was issued, not its content.</para>
/// <para><b>No Active-state guard is supplied</b>, and this is deliberate rather than an
/// omission. The •Active check and the establishing state effect are a read-then-write this
/// system cannot make atomic: <c>IAcceptanceGuard.Evaluate</c> receives no store, so the
/// contract offers no way to re-read the directory under the same lock that verifies the
/// identities. A guard that checked at planning time would admit a recognition change
/// concurrent with this act &#x2014; a signature verified during the authentication horizon is
/// ratified by the institution's present state &#x2014; while still sounding like an accepted
/// •Active qualification. Recognition therefore enters by eligibility, exactly as the
/// <c>Result</c> collapse was entered in the accountable-action batch: by construction, not by a
/// check that a concurrent change can outlive.</para>
/// <para><b>The occurrence actor is the accountable actor</b>, as in every other accountable
/// act. The verifier slot never stores the authenticating Principal (the identity guard's
/// matching is enumerative), so the authenticating identity is not separately attested here;
/// the accountable actor is the attested party, and the subject is in the correlation key.</para>
/// <para><b>No authorization basis is exhibited.</b> The supervisory basis is
/// <c>CredentialLifecycleAndAllocationBasis</c>, which in <c>ControlledInstance</c> is admitted
/// only through <c>ExplicitAcceptancePredicateExhibited</c>, and an acceptance predicate is
/// produced, not exhibited. The operation therefore records the basis the
/// operator declares and refuses universal authorization; it does not verify.</para>
/// </remarks>
public sealed class CredentialIssuance
{
    /// <summary>The classified occurrence name of a human Credential issuance.</summary>
    public const string HumanOccurrenceType = "HumanCredentialIssued";

    /// <summary>The classified occurrence name of a system Credential issuance.</summary>
    public const string SystemOccurrenceType = "SystemCredentialIssued";

    private readonly IPrincipalDirectory _directory;
    private readonly IPassphraseVerifierStore _verifiers;
    private readonly ISystemKeyStore _keys;
    private readonly IAuthoritativeStore _store;

    /// <summary>Creates the service.</summary>
    public CredentialIssuance(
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

    /// <summary>Issues the initial human Credential to the recognised human Principal named,
    /// enrolling the passphrase at the institutional parameters.</summary>
    public Task<CredentialIssuanceOutcome> IssueHumanAsync(
        PrincipalId accountableActor,
        PrincipalId subject,
        string passphrase,
        string authorizationBasis,
        DateTimeOffset effectiveInstant,
        CancellationToken ct = default)
    {
        // At least 12 UTF-16 code units, with no upper bound. This runs before the actor and
        // subject checks, so bad material is reported first, even to an ineligible actor.
        if (string.IsNullOrWhiteSpace(passphrase) || passphrase.Length < CredentialReplacement.MinimumPassphraseLength)
        {
            return Task.FromResult(CredentialIssuanceOutcome.Refused(
                CredentialIssuanceOutcomeKind.InvalidMaterial,
                $"A passphrase of at least {CredentialReplacement.MinimumPassphraseLength} characters is required."));
        }

        // The effect is built lazily. Enrolment is only paid for after every eligibility and slot
        // check in IssueAsync has passed.
        return IssueAsync(
            accountableActor, subject, CredentialClass.Human, authorizationBasis, effectiveInstant,
            () =>
            {
                PassphraseVerifier verifier = PassphraseVerification.Enrol(
                    passphrase,
                    memoryKib: PassphraseVerification.DefaultMemoryKib,
                    iterations: PassphraseVerification.DefaultIterations,
                    parallelism: PassphraseVerification.DefaultParallelism);

                return new EstablishInitialCredentialEffect(
                    subject.Value,
                    verifier.Algorithm,
                    verifier.MemoryKib,
                    verifier.Iterations,
                    verifier.Parallelism,
                    verifier.Salt,
                    verifier.Verifier,
                    effectiveInstant);
            },
            ct);
    }

    /// <summary>Issues the initial system Credential to the designated system Principal named,
    /// binding the supplied ECDSA P-256 public key.</summary>
    public Task<CredentialIssuanceOutcome> IssueSystemAsync(
        PrincipalId accountableActor,
        PrincipalId subject,
        ReadOnlyMemory<byte> subjectPublicKeyInfo,
        string authorizationBasis,
        DateTimeOffset effectiveInstant,
        CancellationToken ct = default)
    {
        // The probe only proves that the bytes import as a SubjectPublicKeyInfo for ECDsa. The
        // curve is not compared against P-256 here. The probe is disposed, and the original bytes
        // are stored.
        try
        {
            using ECDsa probe = ECDsa.Create();
            probe.ImportSubjectPublicKeyInfo(subjectPublicKeyInfo.Span, out _);
        }
        catch (CryptographicException)
        {
            return Task.FromResult(CredentialIssuanceOutcome.Refused(
                CredentialIssuanceOutcomeKind.InvalidMaterial,
                "The material is not an importable ECDSA public key (SubjectPublicKeyInfo)."));
        }

        return IssueAsync(
            accountableActor, subject, CredentialClass.System, authorizationBasis, effectiveInstant,
            () => new EstablishSystemKeyEffect(subject.Value, subjectPublicKeyInfo.ToArray(), effectiveInstant),
            ct);
    }

    private async Task<CredentialIssuanceOutcome> IssueAsync(
        PrincipalId accountableActor,
        PrincipalId subject,
        CredentialClass credentialClass,
        string authorizationBasis,
        DateTimeOffset effectiveInstant,
        Func<StateEffect> material,
        CancellationToken ct)
    {
        // The actor is resolved before the subject, so an ineligible actor is refused without any
        // lookup of the subject.
        var actor = _directory.Resolve(accountableActor);
        if (actor is null || actor.Recognition != PrincipalRecognition.Active)
        {
            return CredentialIssuanceOutcome.Refused(
                CredentialIssuanceOutcomeKind.IneligibleActor,
                "The accountable actor is a Principal the institution currently recognises as Active.");
        }

        if (string.IsNullOrWhiteSpace(authorizationBasis))
        {
            return CredentialIssuanceOutcome.Refused(
                CredentialIssuanceOutcomeKind.NoAuthorizationBasis,
                $"A declared authorization basis for {CredentialLifecycleActs.Issue.Value} is required. " +
                "This surface records the basis; it does not verify it, which is why its absence is refused here.");
        }

        var subjectPrincipal = _directory.Resolve(subject);
        var expected = credentialClass == CredentialClass.Human
            ? PrincipalCategory.Human
            : PrincipalCategory.System;

        if (subjectPrincipal is null || subjectPrincipal.Category != expected)
        {
            return CredentialIssuanceOutcome.Refused(
                CredentialIssuanceOutcomeKind.IneligiblePrincipal,
                $"A {credentialClass} Credential belongs to a recognised {expected} Principal.");
        }

        // This is a separate refusal after the category check. Both cases share the
        // IneligiblePrincipal kind and differ only in their detail text.
        if (subjectPrincipal.Recognition != PrincipalRecognition.Active)
        {
            return CredentialIssuanceOutcome.Refused(
                CredentialIssuanceOutcomeKind.IneligiblePrincipal,
                "The Principal is not currently recognised as Active.");
        }

        // Current, Revoked and Invalidated are refused. Any other lifecycle, such as Empty,
        // proceeds to issuance. The slot's version is not carried forward, so concurrent issuances
        // are settled by the store's identity guard instead.
        switch (credentialClass == CredentialClass.Human
            ? _verifiers.Slot(subject)
            : _keys.Slot(subject))
        {
            case { Lifecycle: CredentialSlotLifecycle.Active }:
                return CredentialIssuanceOutcome.Refused(
                    CredentialIssuanceOutcomeKind.SlotOccupied,
                    "This Credential Slot already holds a Current Credential. Changing its material is " +
                    "Replacement or Rotation.");

            case { Lifecycle: CredentialSlotLifecycle.Revoked }:
                return CredentialIssuanceOutcome.Refused(
                    CredentialIssuanceOutcomeKind.SlotRevoked,
                    "This Credential Slot is occupied by revoked material. Issuance applies to an empty " +
                    "slot; restoring authentication is Replacement or Reset.");

            case { Lifecycle: CredentialSlotLifecycle.Invalidated }:
                return CredentialIssuanceOutcome.Refused(
                    CredentialIssuanceOutcomeKind.SlotInvalidated,
                    "This Credential Slot is occupied by invalidated material. Issuance applies to an empty " +
                    "slot; restoring authentication is Replacement or Reset.");
        }

        var occurrenceType = credentialClass == CredentialClass.Human
            ? HumanOccurrenceType
            : SystemOccurrenceType;

        // the occurrence records THAT a Credential was issued and the basis OF the issuance.
        // the two are different claims: the basis is the supervisory authorization for the
        // accountable action, and is not established by issuance.
        var declaration = Occurrence.Create(
            occurrenceType,
            actor: accountableActor,
            occurredAt: effectiveInstant,
            subjectRef: subject.Value.ToString(),
            summary: $"A {credentialClass} Credential was issued to Principal {subject.Value} under " +
                     $"{CredentialLifecycleActs.Issue.Value}, on the declared basis '{authorizationBasis}'. " +
                     "The slot was empty and is now Active with no continuation cutoff. " +
                     "The authorization basis is as declared by the operator and was not verified by this surface.");

        // material() runs here, after the occurrence is created. The effect and the occurrence are
        // then accepted as one outcome.
        var result = await _store.AcceptAsync(
            new DurableOutcome(new[] { material() }, new[] { declaration }), ct);

        if (result.Status == AcceptanceStatus.Accepted)
        {
            return CredentialIssuanceOutcome.Issued(declaration.Id);
        }

        // Only DuplicateIdentity means another issuance won the race. Everything else, including a
        // null Failure, is reported as Failed.
        return result.Failure?.Kind == GuardFailureKind.DuplicateIdentity
            ? CredentialIssuanceOutcome.Refused(
                CredentialIssuanceOutcomeKind.LostToConcurrentIssuance,
                "A Credential for this slot was established first. The identity guard decides between " +
                "concurrent issuances, and this one wrote nothing.")
            : CredentialIssuanceOutcome.Refused(
                CredentialIssuanceOutcomeKind.Failed,
                result.Failure?.Detail ?? "The issuance was not accepted.");
    }
}
