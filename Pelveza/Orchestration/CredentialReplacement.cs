using Pelveza.Authentication;
using Pelveza.Kernel;
using Pelveza.OperationalHistory;
using Pelveza.Persistence;
using Pelveza.PrincipalCore;

namespace Pelveza.Orchestration;

/// <summary>
/// Replaces a Current Credential: decides whether a named actor may do so for a
/// named subject, commits one durable outcome carrying every State Effect and the
/// Occurrence, and reports one exact outcome.
///
/// Replacement substitutes a Current Credential and keeps its Credential Slot Active.
/// The authorization basis is supplied and recorded, and this surface does NOT
/// verify it.
/// </summary>
public sealed class CredentialReplacement
{
    /// <summary>
    /// The Occurrence this facility records for a human Credential substitution.
    /// </summary>
    public const string HumanOccurrenceType = "HumanCredentialReplaced";

    /// <summary>
    /// The Occurrence this facility records for a system Credential substitution.
    /// </summary>
    public const string SystemOccurrenceType = "SystemCredentialReplaced";

    /// <summary>
    /// The shortest new passphrase this facility accepts.
    /// </summary>
    public const int MinimumPassphraseLength = 12;

    private readonly IPrincipalDirectory _directory;
    private readonly IPassphraseVerifierStore _verifiers;
    private readonly ISystemKeyStore _keys;
    private readonly IAuthoritativeStore _store;

    public CredentialReplacement(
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

    /// <summary>Replaces a Human's passphrase. The material is held by reference in the StateEffect.</summary>
    public Task<CredentialReplacementOutcome> ReplaceHumanAsync(
        PrincipalId accountableActor,
        PrincipalId subject,
        string newPassphrase,
        ReplacementGround ground,
        string authorizationBasis,
        DateTimeOffset effectiveInstant,
        CancellationToken ct = default)
    {
        // Length counts UTF-16 code units, so a passphrase of 12 characters outside the BMP can
        // still fall under the minimum. Material is checked before the actor or subject is
        // resolved.
        if (string.IsNullOrWhiteSpace(newPassphrase) || newPassphrase.Length < MinimumPassphraseLength)
        {
            return Task.FromResult(CredentialReplacementOutcome.Refused(
                CredentialReplacementOutcomeKind.InvalidMaterial,
                $"A passphrase of at least {MinimumPassphraseLength} characters is required."));
        }
        return ReplaceAsync(
            accountableActor,
            subject,
            CredentialClass.Human,
            ground,
            authorizationBasis,
            effectiveInstant,
            material: slot =>
            {
                // Enrolment runs only when ReplaceAsync invokes the delegate, which is after every
                // eligibility check has passed, so no work is spent deriving a verifier for a
                // refused act. The arguments are fixed at 65536 KiB memory, 3 iterations and
                // parallelism 4.
                PassphraseVerifier v = PassphraseVerification.Enrol(newPassphrase, PassphraseVerification.DefaultMemoryKib,
                    PassphraseVerification.DefaultIterations, PassphraseVerification.DefaultParallelism);
                return new SubstituteHumanCredentialEffect(
                    subject.Value, v.Algorithm, v.MemoryKib, v.Iterations, v.Parallelism,
                    v.Salt, v.Verifier, effectiveInstant, new VersionToken(slot.Version));
            },
            ct);
    }

    /// <summary>Replaces a System verification key.</summary>
    public Task<CredentialReplacementOutcome> ReplaceSystemAsync(
        PrincipalId accountableActor,
        PrincipalId subject,
        ReadOnlyMemory<byte> subjectPublicKeyInfo,
        ReplacementGround ground,
        string authorizationBasis,
        DateTimeOffset effectiveInstant,
        CancellationToken ct = default)
    {
        try
        {
            // The key is imported only as a parse check and then disposed. The stored material is
            // the caller's original bytes, not a re-encoded form.
            using var ec = System.Security.Cryptography.ECDsa.Create();
            ec.ImportSubjectPublicKeyInfo(subjectPublicKeyInfo.Span, out _);
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return Task.FromResult(CredentialReplacementOutcome.Refused(
                CredentialReplacementOutcomeKind.InvalidMaterial,
                "The material is not an importable ECDSA public key (SubjectPublicKeyInfo)."));
        }
        return ReplaceAsync(
            accountableActor,
            subject,
            CredentialClass.System,
            ground,
            authorizationBasis,
            effectiveInstant,
            material: slot => new SubstituteSystemCredentialEffect(
                subject.Value, subjectPublicKeyInfo.ToArray(), effectiveInstant,
                new VersionToken(slot.Version)),
            ct);
    }

    private async Task<CredentialReplacementOutcome> ReplaceAsync(
        PrincipalId accountableActor,
        PrincipalId subject,
        CredentialClass credentialClass,
        ReplacementGround ground,
        string authorizationBasis,
        DateTimeOffset effectiveInstant,
        Func<CredentialSlot, StateEffect> material,
        CancellationToken ct)
    {
        // Refuses an accountable actor the institution no longer recognises as Active:
        // a lifecycle act taken by such an actor has no standing to declare.
        Principal? actor = _directory.Resolve(accountableActor);
        // A principal that resolves but is no longer Active is refused exactly like one that
        // cannot be found at all.
        if (actor is null || actor.Recognition != PrincipalRecognition.Active)
        {
            return CredentialReplacementOutcome.Refused(CredentialReplacementOutcomeKind.IneligibleActor,
                "The accountable actor is a Principal the institution currently recognises as Active.");
        }

        // A substitution with no recorded authorization basis is the usual abuse
        // shape, so a blank basis is refused rather than recorded as an empty field.
        if (string.IsNullOrWhiteSpace(authorizationBasis))
        {
            return CredentialReplacementOutcome.Refused(
                CredentialReplacementOutcomeKind.NoAuthorizationBasis,
                $"A declared authorization basis for {CredentialLifecycleActs.Replace.Value} is required. " +
                "This surface records the basis; it does not verify it, which is why its absence is refused here.");
        }

        Principal? subjectPrincipal = _directory.Resolve(subject);
        PrincipalCategory required = credentialClass == CredentialClass.Human
            ? PrincipalCategory.Human : PrincipalCategory.System;
        // The subject must exist and its category must match the credential class. For example, a
        // System class aimed at a Human principal is refused here before any slot is read.
        if (subjectPrincipal is null || subjectPrincipal.Category != required)
        {
            return CredentialReplacementOutcome.Refused(CredentialReplacementOutcomeKind.IneligiblePrincipal,
                $"A {credentialClass} Credential belongs to a recognised {required} Principal.");
        }

        CredentialSlot slot = credentialClass == CredentialClass.Human
            ? _verifiers.Slot(subject) : _keys.Slot(subject);

        // Substitutes a Current Credential and never places one, so an empty slot has
        // nothing to substitute and is refused rather than taken as an instruction to
        // issue.
        if (slot.Lifecycle == CredentialSlotLifecycle.Empty)
        {
            return CredentialReplacementOutcome.Refused(CredentialReplacementOutcomeKind.SlotEmpty,
                "This Credential Slot is empty. Replacement substitutes a Current Credential; " +
                "placing the first material into an empty slot is Issuance.");
        }

        // The cutoff is taken from the slot's existing cutoff and the effective instant, so
        // earlier contexts stay refused. When the cutoff is null, the meaning text prints it as
        // blank.
        DateTimeOffset? cutoff = ContinuationCutoff.Latest(slot.ContinuationCutoff, effectiveInstant);
        string occurrenceType = credentialClass == CredentialClass.Human
            ? HumanOccurrenceType : SystemOccurrenceType;

        Occurrence occurrence = Occurrence.Create(
            type: occurrenceType,
            actor: accountableActor,
            occurredAt: effectiveInstant,
            subjectRef: subject.Value.ToString(),
            summary: $"The {credentialClass} Credential of Principal {subject.Value} was replaced " +
                     $"under {CredentialLifecycleActs.Replace.Value}, on the declared basis " +
                     $"'{authorizationBasis}', ground: {ground}. The former material fails " +
                     $"every later authentication, and contexts established before {cutoff:O} " +
                     $"are refused continued use. The authorization basis is as " +
                     $"declared by the operator and was not verified by this surface.");

        // The substitution, the slot supersession and the Occurrence are all written in one
        // durable outcome. Either all of them are accepted or nothing is written.
        var outcome = new DurableOutcome(
            new[]
            {
                material(slot),
                new SupersedeCredentialSlotStateEffect(
                    subject.Value,
                    credentialClass == CredentialClass.Human
                        ? CredentialSlotClass.Human : CredentialSlotClass.System,
                    CredentialSlotLifecycle.Active.ToString(),
                    cutoff,
                    new VersionToken(slot.Version))
            },
            new[] { occurrence });

        AcceptanceResult result = await _store.AcceptAsync(outcome, ct);

        // A stale version is reported as Conflicted so the caller can re-evaluate the slot and try
        // again. Every other rejection is reported as Failed, with the store's detail where it
        // gives one.
        return result.Status == AcceptanceStatus.Accepted
            ? CredentialReplacementOutcome.Replaced(occurrence.Id)
            : result.Failure?.Kind == GuardFailureKind.ConcurrencyConflict
                ? CredentialReplacementOutcome.Refused(CredentialReplacementOutcomeKind.Conflicted,
                    "Another lifecycle act changed this slot first. This act evaluated a version " +
                    "that no longer stands, and nothing was written.")
                : CredentialReplacementOutcome.Refused(CredentialReplacementOutcomeKind.Failed,
                    result.Failure?.Detail ?? "The replacement was not accepted.");
    }
}

/// <summary>What the named warrant allows. There is no unconditional power to replace.</summary>
public sealed record CredentialReplacementOutcome(
    CredentialReplacementOutcomeKind Kind,
    OccurrenceId? Declaration,
    string? Detail)
{
    internal static CredentialReplacementOutcome Replaced(OccurrenceId declaration) =>
        new(CredentialReplacementOutcomeKind.Replaced, declaration, null);

    internal static CredentialReplacementOutcome Refused(CredentialReplacementOutcomeKind kind, string detail) =>
        new(kind, null, detail);
}
