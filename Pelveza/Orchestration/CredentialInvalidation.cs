using Pelveza.Authentication;
using Pelveza.Kernel;
using Pelveza.OperationalHistory;
using Pelveza.Persistence;
using Pelveza.PrincipalCore;

namespace Pelveza.Orchestration;

/// <summary>The set of commands that determine a Credential no longer satisfies the conditions it was admitted under.</summary>
public enum InvalidatingCondition
{
    /// <summary>The underlying authenticating Principal is no longer distinct, or no longer current.</summary>
    UnderlyingPrincipalNoLongerDistinct,

    /// <summary>The holder's Authorization is not current for institutional access, or continuing
    /// under the Credential would exceed the privilege it was admitted under.</summary>
    AuthorizationNotCurrent,

    /// <summary>The Credential was provisioned under a temporary warrant whose purpose has ended.</summary>
    ProvisioningWarrantEnded,
}

/// <summary>The terminal classification of a Credential-invalidation act.</summary>
public enum CredentialInvalidationOutcomeKind
{
    /// <summary>The act settled. The occurrence and the state are durable and were
    /// accepted atomically.</summary>
    Invalidated,

    /// <summary>The accountable actor is not a Principal the institution currently recognises as Active.</summary>
    IneligibleActor,

    /// <summary>No authorization basis was supplied. The basis is declared, never verified, and a
    /// declaration cannot be both empty and useful.</summary>
    NoAuthorizationBasis,

    /// <summary>The subject is not recognised as the class the Credential class implies.</summary>
    IneligiblePrincipal,

    /// <summary>The slot is empty. Invalidation determines that admitted Credential material no
    /// longer satisfies an accepted condition; none was admitted here.</summary>
    SlotEmpty,

    /// <summary>The slot is already invalidated. This surface does not duplicate an established
    /// transition &#x2014; replaying the occurrence would record the same decision twice and the
    /// second check could observe a world the first check did not &#x2014; so a repeat is a
    /// classified refusal that preserves the existing authoritative state.</summary>
    AlreadyInvalidated,

    /// <summary>The slot is revoked. <c>CredentialEstablishmentAuthority</c> treats
    /// <c>InvalidatedPresent</c> and <c>RevokedPresent</c> as the same refusal for both
    /// establishment and continuation, so current state already carries the authoritative
    /// representation the invalidation would have produced. A duplicate transition and a
    /// duplicate occurrence would record one decision twice; the invalidating fact may be
    /// recorded where the policy provides for it.</summary>
    SlotRevoked,

    /// <summary>Another lifecycle act changed the slot first.</summary>
    Conflicted,

    /// <summary>The occurrence or its effects were refused by the store.</summary>
    Failed,
}

/// <summary>The outcome of <see cref="CredentialInvalidation.InvalidateAsync"/>.</summary>
public sealed record CredentialInvalidationOutcome(
    CredentialInvalidationOutcomeKind Kind,
    OccurrenceId? Declaration,
    string? Detail)
{
    internal static CredentialInvalidationOutcome Invalidated(OccurrenceId declaration) =>
        new(CredentialInvalidationOutcomeKind.Invalidated, declaration, Detail: null);

    internal static CredentialInvalidationOutcome Refused(
        CredentialInvalidationOutcomeKind kind, string detail) =>
        new(kind, Declaration: null, detail);
}

/// <summary>
/// Prepares and persists one accountable, durable lifecycle act that determines an
/// established Credential no longer satisfies the conditions it was admitted under.
/// </summary>
/// <remarks>
/// <para><b>Current state carries the authoritative representation.</b> This act changes only
/// the slot's lifecycle, so it writes no credential evidence record. The occurrence is the
/// historical fact; the slot is the operative one.</para>
/// <para><b>No authorization basis is exhibited.</b> This act records the basis the operator
/// declares; it does not verify it, and it refuses a missing one.</para>
/// <para><b>No authentication attempt is admitted.</b> A human invalidation carries no
/// verifier material and therefore no third occurrence witness's at-decision read. An
/// authentication-attempt occurrence would record a source witness it could not actually
/// attest, so none is issued.</para>
/// </remarks>
public sealed class CredentialInvalidation
{
    /// <summary>The classified occurrence name of a human Credential invalidation.</summary>
    public const string HumanOccurrenceType = "HumanCredentialInvalidated";

    /// <summary>The classified occurrence name of a system Credential invalidation.</summary>
    public const string SystemOccurrenceType = "SystemCredentialInvalidated";

    private readonly IPrincipalDirectory _directory;
    private readonly IPassphraseVerifierStore _verifiers;
    private readonly ISystemKeyStore _keys;
    private readonly IAuthoritativeStore _store;

    /// <summary>Creates the service.</summary>
    public CredentialInvalidation(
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

    /// <summary>Invalidates the established Credential held by <paramref name="subject"/> and classifies the result.</summary>
    /// <remarks><paramref name="authorizationBasis"/> is declared, not verified. The condition
    /// is recorded categorically; no claim of policy discharge is made.</remarks>
    public async Task<CredentialInvalidationOutcome> InvalidateAsync(
        PrincipalId accountableActor,
        PrincipalId subject,
        CredentialClass credentialClass,
        InvalidatingCondition condition,
        string authorizationBasis,
        DateTimeOffset effectiveInstant,
        CancellationToken ct = default)
    {
        // The actor is checked before anything else, so a refusal for an unrecognised actor never
        // reveals whether the basis, subject or slot would have passed.
        var actor = _directory.Resolve(accountableActor);
        if (actor is null || actor.Recognition != PrincipalRecognition.Active)
        {
            return CredentialInvalidationOutcome.Refused(
                CredentialInvalidationOutcomeKind.IneligibleActor,
                "The accountable actor is a Principal the institution currently recognises as Active.");
        }

        // Whitespace counts as empty. The basis is copied into the payload unchecked, so this is
        // the only rule it must meet.
        if (string.IsNullOrWhiteSpace(authorizationBasis))
        {
            return CredentialInvalidationOutcome.Refused(
                CredentialInvalidationOutcomeKind.NoAuthorizationBasis,
                $"A declared authorization basis for {CredentialLifecycleActs.Invalidate.Value} is required. " +
                "This surface records the basis; it does not verify it, which is why its absence is refused here.");
        }

        var subjectPrincipal = _directory.Resolve(subject);
        // Every non-Human class is treated as System. A new CredentialClass value would be checked
        // against System until this mapping changes.
        var expected = credentialClass == CredentialClass.Human
            ? PrincipalCategory.Human
            : PrincipalCategory.System;

        // Unlike issuance, the subject's recognition is not checked here, so a Credential held by
        // a Principal that is no longer Active can still be invalidated.
        if (subjectPrincipal is null || subjectPrincipal.Category != expected)
        {
            return CredentialInvalidationOutcome.Refused(
                CredentialInvalidationOutcomeKind.IneligiblePrincipal,
                $"A {credentialClass} Credential belongs to a recognised {expected} Principal.");
        }

        // The slot is read once, and its Version is what the effect later guards on. Any write
        // after this read makes acceptance fail as a conflict.
        var slot = credentialClass == CredentialClass.Human
            ? _verifiers.Slot(subject)
            : _keys.Slot(subject);

        // Only Empty, Invalidated and Revoked are refused. Every other lifecycle, including
        // Current and any value added later, falls through and is invalidated.
        switch (slot.Lifecycle)
        {
            case CredentialSlotLifecycle.Empty:
                return CredentialInvalidationOutcome.Refused(
                    CredentialInvalidationOutcomeKind.SlotEmpty,
                    "This Credential Slot is empty. Invalidation determines that an admitted Credential no longer " +
                    "satisfies an accepted condition, and none was admitted.");

            case CredentialSlotLifecycle.Invalidated:
                return CredentialInvalidationOutcome.Refused(
                    CredentialInvalidationOutcomeKind.AlreadyInvalidated,
                    "This Credential Slot is already invalidated. A repeated request is not a second " +
                    "invalidation, and the existing authoritative state is preserved.");

            case CredentialSlotLifecycle.Revoked:
                return CredentialInvalidationOutcome.Refused(
                    CredentialInvalidationOutcomeKind.SlotRevoked,
                    "This Credential Slot is revoked and already refuses both establishment and continuation. " +
                    "Current state carries one authoritative refusal representation, so no duplicate " +
                    "transition is required; the invalidating fact may be recorded where the policy provides for it.");
        }

        // The cutoff is taken from the slot's existing cutoff and the effective instant, so an
        // earlier recorded cutoff is not simply replaced by the new instant.
        var cutoff = ContinuationCutoff.Latest(slot.ContinuationCutoff, effectiveInstant);

        var occurrenceType = credentialClass == CredentialClass.Human
            ? HumanOccurrenceType
            : SystemOccurrenceType;

        // The subject id is the correlation key, so every lifecycle occurrence for one Principal
        // shares it. The declared basis is embedded verbatim and is not escaped.
        var declaration = Occurrence.Create(
            occurrenceType,
            actor: accountableActor,
            occurredAt: effectiveInstant,
            subjectRef: subject.Value.ToString(),
            summary: $"The {credentialClass} Credential of Principal {subject.Value} was invalidated under " +
                     $"{CredentialLifecycleActs.Invalidate.Value}, on the declared basis '{authorizationBasis}', " +
                     $"condition: {condition}. Establishment and continuation are both refused from {cutoff:O}. " +
                     "The authorization basis is as declared by the operator and was not verified by this surface.");

        // The lifecycle is written as a literal string rather than the enum, so it must match
        // whatever name the store uses when it reads the slot back.
        var effect = new SupersedeCredentialSlotStateEffect(
            subject.Value,
            credentialClass == CredentialClass.Human
                ? CredentialSlotClass.Human
                : CredentialSlotClass.System,
            SlotState: "Invalidated",
            ContinuationCutoff: cutoff,
            ExpectedVersion: new VersionToken(slot.Version));

        // The state change and the occurrence are accepted together in one DurableOutcome, so
        // neither one is stored without the other.
        var result = await _store.AcceptAsync(
            new DurableOutcome(new[] { effect }, new[] { declaration }), ct);

        if (result.Status == AcceptanceStatus.Accepted)
        {
            return CredentialInvalidationOutcome.Invalidated(declaration.Id);
        }

        // Only a version conflict is classified as Conflicted. A null Failure, or any other guard
        // failure, becomes Failed with the store's detail or a fallback text.
        return result.Failure?.Kind == GuardFailureKind.ConcurrencyConflict
            ? CredentialInvalidationOutcome.Refused(
                CredentialInvalidationOutcomeKind.Conflicted,
                "Another lifecycle act changed this slot first. This act evaluated a version that no longer " +
                "stands, and nothing was written.")
            : CredentialInvalidationOutcome.Refused(
                CredentialInvalidationOutcomeKind.Failed,
                result.Failure?.Detail ?? "The invalidation was not accepted.");
    }
}
