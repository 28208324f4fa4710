using System.Security.Cryptography;
using Pelveza.Authentication;
using Pelveza.Kernel;
using Pelveza.OperationalHistory;
using Pelveza.Persistence;
using Pelveza.PrincipalCore;

namespace Pelveza.Orchestration;

/// <summary>
/// The accountable Reset of a Principal's Current Credential within one
/// Credential Class.
/// </summary>
/// <remarks>
/// Sibling of <see cref="CredentialRevocation"/> and crossing the same boundary,
/// and the distinction between them is the whole structural point and is not
/// inverted. Revocation withdraws trust. A Reset changes <i>which</i> material
/// authenticates while preserving the Slot, the Credential Class and the
/// Credential Slot Version, and it restores the ability to authenticate; it is
/// precisely not an invalidation, a revocation, a weakening or a suspension.
///
/// <para><b>No conversion.</b> Reset preserves the Credential Class. Moving a
/// Principal between passphrase and device material is retirement followed by
/// enrolment of new material, owned by no lifecycle act declared in Part 4, and
/// it is not reachable from this coordinator for either direction.</para>
///
/// <para><b>Old material is not required.</b> Reset is the accountable path by
/// which a Principal who has lost the ability to authenticate may regain it, so
/// demanding the material it replaces would defeat its purpose. Old material is
/// also not merely optional; it is <i>ineligible</i>. After the commit the slot
/// holds a verifier or key that is not the old one, so the old passphrase fails
/// the computation and the old device fails signature verification — neither is
/// an identity claim.</para>
///
/// <para><b>The material is substituted, not supplemented.</b> The former
/// verifier or key fields are overwritten in the same accepted boundary as the
/// Slot movement. A Reset that left the old material in place would preserve the
/// authority of the material it was meant to replace.</para>
///
/// <para><b>In the same boundary.</b> The new Current Credential's material, the
/// supersession of any reset-suspension, the Positive supersession's movement of
/// the Credential Slot Version, the Credential Slot's settled Lifecycle State,
/// the Declarations and the History Entries form one accepted boundary, or none
/// of them.</para>
/// </remarks>
public sealed class CredentialReset
{
    public const string HumanOccurrenceType = "HumanCredentialReset";
    public const string SystemOccurrenceType = "SystemCredentialReset";

    private readonly IPrincipalDirectory _directory;
    private readonly IPassphraseVerifierStore _verifiers;
    private readonly ISystemKeyStore _keys;
    private readonly IAuthoritativeStore _store;

    public CredentialReset(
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
    /// Reset a human Principal's Unique Recognized Passphrase Credential.
    /// </summary>
    /// <param name="newPassphrase">
    /// The material taking effect. It is unrelated to anything presented as
    /// evidence, which does not exist here, and because Reset preserves the
    /// Credential Class a non-passphrase artefact cannot enter this slot at
    /// all: there is no path by which one becomes the new verifier.
    /// </param>
    public Task<CredentialResetOutcome> ResetHumanAsync(
        PrincipalId accountableActor,
        PrincipalId subject,
        string newPassphrase,
        RecoveryGround ground,
        CredentialResetAuthority authority,
        DateTimeOffset effectiveInstant,
        CancellationToken ct = default)
    {
        // Whitespace-only input is refused before any verifier is derived; the twelve-character
        // floor counts UTF-16 chars, not user-perceived characters.
        if (string.IsNullOrWhiteSpace(newPassphrase) || newPassphrase.Length < CredentialReplacement.MinimumPassphraseLength)
        {
            return Task.FromResult(CredentialResetOutcome.Refused(
                CredentialResetOutcomeKind.InvalidMaterial,
                "A passphrase of at least 12 characters is required."));
        }

        // The Principal's category is read at decision time: a device can come to
        // belong to a system component after a human enrolment. It is also
        // checked inside the boundary against the directory the boundary holds.
        return ResetAsync(
            accountableActor, subject, CredentialClass.Human, ground, authority, effectiveInstant,
            slot =>
            {
                // The verifier, with a fresh salt, is derived inside the callback, so an early
                // refusal in ResetAsync never pays the memory-hard cost; the numbers here fix the
                // cost parameters recorded with the new verifier.
                var verifier = PassphraseVerification.Enrol(newPassphrase, PassphraseVerification.DefaultMemoryKib,
                    PassphraseVerification.DefaultIterations, PassphraseVerification.DefaultParallelism);

                // The effect carries the slot version read at decision time, so a concurrent act
                // that moved the slot makes the store reject this substitution rather than
                // overwrite newer material.
                return new SubstituteHumanCredentialEffect(
                    subject.Value,
                    verifier.Algorithm,
                    verifier.MemoryKib,
                    verifier.Iterations,
                    verifier.Parallelism,
                    verifier.Salt,
                    verifier.Verifier,
                    effectiveInstant,
                    new VersionToken(slot.Version));
            },
            ct);
    }

    /// <summary>
    /// Reset a system component Principal's Device Key Based Authentication
    /// Credential.
    /// </summary>
    /// <param name="subjectPublicKeyInfo">
    /// A SubjectPublicKeyInfo ECDSA public key: the material taking effect. It
    /// is a public key by definition of Public Key Infrastructure, and the
    /// private half is never presented as evidence. An
    /// <i>oracle establishing possession</i> would impute an authorship this
    /// mechanism does not have: a verifier cannot distinguish a response
    /// produced from the private key from one recorded during Enrolment.
    /// Holding the private key differs from authoring a signature, and this
    /// surface never claims the latter from possession of the former.
    /// </param>
    public Task<CredentialResetOutcome> ResetSystemAsync(
        PrincipalId accountableActor,
        PrincipalId subject,
        ReadOnlyMemory<byte> subjectPublicKeyInfo,
        RecoveryGround ground,
        CredentialResetAuthority authority,
        DateTimeOffset effectiveInstant,
        CancellationToken ct = default)
    {
        // The probe key only proves the bytes parse as an ECDSA SubjectPublicKeyInfo; it is
        // disposed at once and nothing from it is stored.
        try
        {
            using var probe = ECDsa.Create();
            probe.ImportSubjectPublicKeyInfo(subjectPublicKeyInfo.Span, out _);
        }
        catch (CryptographicException)
        {
            // Malformed or non-ECDSA key bytes are refused here, before any directory or slot
            // read, so no lifecycle state is consulted for unusable material.
            return Task.FromResult(CredentialResetOutcome.Refused(
                CredentialResetOutcomeKind.InvalidMaterial,
                "The material is not an importable ECDSA public key (SubjectPublicKeyInfo)."));
        }

        // ToArray copies the key bytes so the stored effect does not depend on the caller's buffer
        // after this call returns.
        return ResetAsync(
            accountableActor, subject, CredentialClass.System, ground, authority,
            effectiveInstant,
            slot => new SubstituteSystemCredentialEffect(
                subject.Value, subjectPublicKeyInfo.ToArray(), effectiveInstant, new VersionToken(slot.Version)),
            ct);
    }

    /// <summary>
    /// Shared by both credential classes; checks run cheapest-first and read-only, and nothing is
    /// written until AcceptAsync, so every early return leaves state untouched.
    /// </summary>
    private async Task<CredentialResetOutcome> ResetAsync(
        PrincipalId accountableActor,
        PrincipalId subject,
        CredentialClass credentialClass,
        RecoveryGround ground,
        CredentialResetAuthority authority,
        DateTimeOffset effectiveInstant,
        Func<CredentialSlot, StateEffect> material,
        CancellationToken ct)
    {
        // ---- shape, read-only -------------------------------------------

        var actor = _directory.Resolve(accountableActor);
        // An unknown actor and a known but not Active one are refused alike, so the refusal does
        // not reveal which case applied.
        if (actor is null || actor.Recognition != PrincipalRecognition.Active)
        {
            return CredentialResetOutcome.Refused(
                CredentialResetOutcomeKind.IneligibleActor,
                "The accountable actor is a Principal the institution currently recognises as Active.");
        }

        // Both halves are required and a missing half is not supplied from
        // anywhere. This surface records what the operator declared; it does
        // not verify that the body exists.
        if (!authority.IsDeclared)
        {
            // Reaching here means the actor was Active; authority is checked before the subject is
            // resolved, so an undeclared act learns nothing about the subject.
            return CredentialResetOutcome.Refused(
                CredentialResetOutcomeKind.NoResetAuthority,
                $"Credential Reset Authority for {CredentialLifecycleActs.Reset.Value} must be declared: both the recovering authority and its authorization basis.");
        }

        // Class against category, as far as issuance reaches: a passphrase is a
        // human credential and device material is a system component Principal's.
        var expected = credentialClass is CredentialClass.Human
            ? PrincipalCategory.Human
            : PrincipalCategory.System;

        // A missing subject and one of the wrong category share one refusal, so the detail never
        // says whether the Principal exists.
        var subjectPrincipal = _directory.Resolve(subject);
        if (subjectPrincipal is null || subjectPrincipal.Category != expected)
        {
            return CredentialResetOutcome.Refused(
                CredentialResetOutcomeKind.IneligiblePrincipal,
                $"A {credentialClass} Credential belongs to a recognised {expected} Principal.");
        }

        // The slot is read from the store matching the class, so each class has its own slot and
        // the other class is never read or touched.
        var current = credentialClass is CredentialClass.Human
            ? _verifiers.Slot(subject)
            : _keys.Slot(subject);

        // Only Empty is refused; unlike Revocation, Revoked and Invalidated slots are not stopped
        // here, and whatever limits them is left to the guard inside the boundary.
        if (current.Lifecycle is CredentialSlotLifecycle.Empty)
        {
            return CredentialResetOutcome.Refused(
                CredentialResetOutcomeKind.SlotEmpty,
                "This Credential Slot is empty. Reset restores the ability to authenticate where a Credential exists; placing the first material into an empty slot is Issuance.");
        }

        // Any REST timer already running stops. Reset is the premier recovery
        // ground, so no ground clears it: sharing the shape with suspension does
        // not make Reset an exiting act.
        var cutoff = ContinuationCutoff.Latest(current.ContinuationCutoff, effectiveInstant);

        // The occurrence is declared whether it is established by a human act or
        // by the automated institutional process; neither actor kind is required
        // and the absence of either is not a reason to decline (DCL 3).
        var type = credentialClass is CredentialClass.Human
            ? HumanOccurrenceType
            : SystemOccurrenceType;

        // The occurrence is built before acceptance but only enters History with the state
        // effects; its Id is returned only when the boundary accepts.
        var declaration = Occurrence.Create(
            type,
            accountableActor,
            effectiveInstant,
            subjectRef: subject.Value.ToString(),
            summary:
                $"The {credentialClass} Credential of Principal {subject.Value} was reset under {CredentialLifecycleActs.Reset.Value} " +
                $"by recovering authority '{authority.RecoveringAuthority}', on the declared basis '{authority.AuthorizationBasis}', " +
                $"recovery ground: {ground}. The former material was not required and fails every later " +
                $"authentication; contexts established before {cutoff:O} are refused continued use. " +
                "Principal recognition, authority and institutional status are unchanged. The recovering authority is as declared by the operator and was not verified by this surface.");

        // The Credential Slot Version advances exactly here, in the Positive
        // supersession, and nowhere else. Replacing the material is a Reset and
        // advances the version; renewing within the movement already established
        // supersedes the state while the slot stays Current and the version
        // holds.
        var outcome = await _store.AcceptAsync(
            new DurableOutcome(
                [
                    material(current),
                    new SupersedeCredentialSlotStateEffect(
                        subject.Value,
                        credentialClass is CredentialClass.Human
                            ? CredentialSlotClass.Human
                            : CredentialSlotClass.System,
                        "Active",
                        cutoff,
                        new VersionToken(current.Version)),
                ],
                [declaration]),
            ct).ConfigureAwait(false);

        // Only Accepted exposes the declaration Id; any other status means neither the material
        // nor the slot state moved.
        if (outcome.Status is AcceptanceStatus.Accepted)
        {
            return CredentialResetOutcome.Reset(declaration.Id);
        }

        // A version mismatch is reported as Conflicted so a caller can re-read and retry; any
        // other failure passes through the store's detail, or a generic text when it gives none.
        return outcome.Failure is { Kind: GuardFailureKind.ConcurrencyConflict }
            ? CredentialResetOutcome.Refused(
                CredentialResetOutcomeKind.Conflicted,
                "Another lifecycle act changed this slot first. This act evaluated a version that no longer stands, and nothing was written.")
            : CredentialResetOutcome.Refused(
                CredentialResetOutcomeKind.Failed,
                outcome.Failure?.Detail ?? "The reset was not accepted.");
    }
}
