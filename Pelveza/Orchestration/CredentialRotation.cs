/*
 * Rotates the Credential of an existing Principal, either a Human passphrase or a System public
 * key. Each public method first checks the new material without touching any store, then passes a
 * factory to the shared RotateAsync. RotateAsync checks the accountable actor, the declared basis,
 * the target's category and the slot's Active lifecycle, in that order, and refuses at the first
 * failure. Only after all of these pass does it call the factory with the Active slot, so the
 * substitution carries that slot's version. It then submits the substitution with a declaration
 * Occurrence to the store as one DurableOutcome and maps the store's answer to Rotated, Conflicted
 * or Failed.
 */
using Pelveza.Authentication;
using Pelveza.Kernel;
using Pelveza.OperationalHistory;
using Pelveza.Persistence;
using Pelveza.PrincipalCore;
using System.Security.Cryptography;

namespace Pelveza.Orchestration;

/// <summary>
/// Rotates the Credential of an existing Principal. Rotation is reachable only over an Active
/// credential slot; the new material and the declaration of the act are accepted together.
/// </summary>
public sealed class CredentialRotation
{
    /// <summary>The rotation act of either Credential class.</summary>
    public const string HumanOccurrenceType = "HumanCredentialRotated";
    /// <inheritdoc cref="HumanOccurrenceType" />
    public const string SystemOccurrenceType = "SystemCredentialRotated";
    /// <summary>
    /// The declaration's Participation statement. Its authorization is the operator's declared
    /// basis, which this surface records and does not verify.
    /// </summary>
    public const string ParticipationNone =
        "Participation: None (operator-authorized administrative rotation)";

    /// <summary>
    /// Resolves both the accountable actor and the subject, so both lookups use the same directory.
    /// </summary>
    private readonly IPrincipalDirectory _directory;
    /// <summary>
    /// Supplies Human slots; System slots come from the key store below, chosen by CredentialClass
    /// in RotateAsync.
    /// </summary>
    private readonly IPassphraseVerifierStore _verifiers;
    private readonly ISystemKeyStore _keys;
    private readonly IAuthoritativeStore _store;

    public CredentialRotation(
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

    /// <summary>
    /// Rotates a Human Credential. The new passphrase never enters the authoritative store: only a
    /// verifier produced from it does.
    /// </summary>
    public Task<CredentialRotationOutcome> RotateHumanAsync(
        PrincipalId accountableActor,
        PrincipalId subject,
        string newPassphrase,
        RotationGround ground,
        string authorizationBasis,
        DateTimeOffset effectiveInstant,
        CancellationToken ct = default)
    {
        // This runs before any directory or slot lookup, so bad material is refused even for an
        // unknown subject. A whitespace-only passphrase is refused at any length.
        if (string.IsNullOrWhiteSpace(newPassphrase) ||
            newPassphrase.Length < CredentialReplacement.MinimumPassphraseLength)
        {
            return Task.FromResult(CredentialRotationOutcome.Refused(
                CredentialRotationOutcomeKind.InvalidMaterial,
                "A passphrase of at least 12 " +
                "characters is required."));
        }

        // The lambda is not run here; RotateAsync calls it only after every eligibility check
        // passes.
        return RotateAsync(
            accountableActor, subject, CredentialClass.Human,
            ground, authorizationBasis, effectiveInstant,
            active =>
            {
                // Enrolment is deferred into the factory, so a refused attempt never spends the
                // cost of deriving a verifier. Only the verifier's parameters, salt and output go
                // into the effect.
                var verifier = PassphraseVerification.Enrol(newPassphrase, PassphraseVerification.DefaultMemoryKib,
                    PassphraseVerification.DefaultIterations, PassphraseVerification.DefaultParallelism);
                // The VersionToken records the slot version this act evaluated. If another act
                // changes the slot before acceptance, the store reports a ConcurrencyConflict,
                // which becomes Conflicted.
                return new SubstituteHumanCredentialEffect(
                    subject.Value, verifier.Algorithm, verifier.MemoryKib, verifier.Iterations,
                    verifier.Parallelism, verifier.Salt, verifier.Verifier,
                    effectiveInstant, new VersionToken(active.Version));
            },
            ct);
    }

    /// <summary>
    /// Rotates a System Credential. The subject public key must import as an ECDSA key
    /// (SubjectPublicKeyInfo).
    /// </summary>
    public Task<CredentialRotationOutcome> RotateSystemAsync(
        PrincipalId accountableActor,
        PrincipalId subject,
        ReadOnlyMemory<byte> subjectPublicKeyInfo,
        RotationGround ground,
        string authorizationBasis,
        DateTimeOffset effectiveInstant,
        CancellationToken ct = default)
    {
        // The key is imported only to prove it parses as SubjectPublicKeyInfo for ECDSA; the
        // imported object is disposed and never used.
        try
        {
            using var candidate = ECDsa.Create();
            candidate.ImportSubjectPublicKeyInfo(subjectPublicKeyInfo.Span, out _);
        }
        catch (CryptographicException)
        {
            // Only a CryptographicException becomes InvalidMaterial; any other exception from the
            // import is not caught here.
            return Task.FromResult(CredentialRotationOutcome.Refused(
                CredentialRotationOutcomeKind.InvalidMaterial,
                "The material is not an importable ECDSA public key (SubjectPublicKeyInfo)."));
        }

        // ToArray copies the caller's bytes into the effect, so later changes to the caller's
        // buffer do not alter what is written.
        return RotateAsync(
            accountableActor, subject, CredentialClass.System,
            ground, authorizationBasis, effectiveInstant,
            active => new SubstituteSystemCredentialEffect(
                subject.Value, subjectPublicKeyInfo.ToArray(),
                effectiveInstant, new VersionToken(active.Version)),
            ct);
    }

    /// <summary>
    /// Composes the rotation act: the new material replacing the old, and the declaration,
    /// accepted as one outcome.
    /// </summary>
    private static DurableOutcome Compose(
        ICredentialMaterialSubstitution material,
        Occurrence declaration) =>
        new(new[] { (StateEffect)material }, new[] { declaration });

    private async Task<CredentialRotationOutcome> RotateAsync(
        PrincipalId accountableActor,
        PrincipalId subject,
        CredentialClass credentialClass,
        RotationGround ground,
        string authorizationBasis,
        DateTimeOffset effectiveInstant,
        Func<ActiveCredentialSlot, ICredentialMaterialSubstitution> material,
        CancellationToken ct)
    {
        // The accountable actor must be a Principal the institution recognises as Active.
        var accountable = _directory.Resolve(accountableActor);
        // An unknown actor and a known actor that is not Active get the same refusal.
        if (accountable is null || accountable.Recognition != PrincipalRecognition.Active)
        {
            return CredentialRotationOutcome.Refused(
                CredentialRotationOutcomeKind.IneligibleActor,
                "The accountable actor is a Principal the institution currently recognises as Active.");
        }

        // Checked after the actor but before any look at the subject, so a missing basis is
        // reported even when the subject is ineligible.
        if (string.IsNullOrWhiteSpace(authorizationBasis))
        {
            return CredentialRotationOutcome.Refused(
                CredentialRotationOutcomeKind.NoAuthorizationBasis,
                $"A declared authorization basis for {CredentialLifecycleActs.Rotate.Value} is required. " +
                "This surface records the basis; it does not verify it, which is why its absence is " +
                "refused here.");
        }

        var target = _directory.Resolve(subject);
        var expectedCategory = credentialClass == CredentialClass.Human
            ? PrincipalCategory.Human
            : PrincipalCategory.System;
        // For the subject, only existence and category are checked; its recognition state is not.
        if (target is null || target.Category != expectedCategory)
        {
            return CredentialRotationOutcome.Refused(
                CredentialRotationOutcomeKind.IneligiblePrincipal,
                $"A {credentialClass} Credential belongs to a recognised {expectedCategory} Principal.");
        }

        // The slot is read from the store that matches the class, which is the same class the
        // category check just confirmed.
        var slot = credentialClass == CredentialClass.Human
            ? _verifiers.Slot(subject)
            : _keys.Slot(subject);

        // From yields null for a slot that is not Active, so a null result lands here. The slot's
        // lifecycle is named in the detail to point the operator to Replacement or Reset.
        if (ActiveCredentialSlot.From(slot) is not { } active)
        {
            return CredentialRotationOutcome.Refused(
                CredentialRotationOutcomeKind.SlotNotActive,
                "Rotation is a controlled transition of a trusted credential relationship. This slot is " +
                $"{slot.Lifecycle}; restoring authentication from it is Replacement or Reset, according to " +
                "the truthful institutional premise.");
        }

        var occurrenceType = credentialClass == CredentialClass.Human
            ? HumanOccurrenceType
            : SystemOccurrenceType;

        // The declaration is built before submission so its Id can be returned on success. Its
        // summary embeds the operator's basis verbatim and repeats that the basis was not
        // verified.
        var declaration = Occurrence.Create(
            occurrenceType,
            accountableActor,
            effectiveInstant,
            subject.Value.ToString(),
            $"The {credentialClass} Credential of Principal {subject.Value} was rotated under " +
            $"{CredentialLifecycleActs.Rotate.Value}, on the declared basis '{authorizationBasis}', " +
            $"ground: {ground}. {ParticipationNone}. The former material fails every later " +
            "authentication; contexts established before this act continue until an ordinary condition " +
            "ends them, and no continuation cutoff was established. The authorization basis is as " +
            "declared by the operator and was not verified by this surface.");

        // The material substitution and the declaration go in one DurableOutcome, so either both
        // are accepted or neither is.
        var accepted = await _store.AcceptAsync(
            Compose(material(active), declaration), ct);

        // Any status other than Accepted falls through to the refusal mapping below, and the
        // declaration's Id is not returned.
        if (accepted.Status == AcceptanceStatus.Accepted)
        {
            return CredentialRotationOutcome.Rotated(declaration.Id);
        }

        // Only a guard failure of kind ConcurrencyConflict maps to Conflicted; any other refusal, or
        // a missing failure, is reported as Failed with the store's detail or a generic sentence.
        return accepted.Failure?.Kind == GuardFailureKind.ConcurrencyConflict
            ? CredentialRotationOutcome.Refused(
                CredentialRotationOutcomeKind.Conflicted,
                "Another lifecycle act changed this slot first. This act evaluated a version that no " +
                "longer stands, and nothing was written.")
            : CredentialRotationOutcome.Refused(
                CredentialRotationOutcomeKind.Failed,
                accepted.Failure?.Detail ?? "The rotation was not accepted.");
    }
}
