using Pelveza.Authentication;
using Pelveza.Authorization;
using Pelveza.OperationalHistory;
using Pelveza.PrincipalCore;
using Pelveza.Persistence;

namespace Pelveza.Orchestration;

/// <summary>
/// Establishes a System Principal's verification key as a deployment bootstrap action — the
/// single, narrow exception to operation-mediated stewardship of credential custody.
/// </summary>
public sealed class SystemKeyBootstrap
{
    /// <summary>The History type the establishment records under.</summary>
    public const string OccurrenceType = "InitialSystemKeyEstablished";

    private readonly IPrincipalDirectory _directory;
    private readonly ISystemKeyStore _keys;
    private readonly IAuthoritativeStore _store;

    public SystemKeyBootstrap(IPrincipalDirectory directory, ISystemKeyStore keys, IAuthoritativeStore store)
    {
        _directory = directory;
        _keys = keys;
        _store = store;
    }

    /// <summary>
    /// Establishes <paramref name="subject"/>'s verification key, generated on the private host and
    /// imported as <paramref name="subjectPublicKeyInfo"/> (an ECDSA SubjectPublicKeyInfo). The
    /// proving key stays on that host and is never handed in.
    /// </summary>
    public async Task<SystemKeyOutcome> EstablishAsync(
        PrincipalId bootstrapActor, PrincipalId subject, ReadOnlyMemory<byte> subjectPublicKeyInfo,
        DateTimeOffset now, CancellationToken ct = default)
    {
        // Who acts: a System Principal the institution already recognises. A Personal Principal
        // may not; every other input stays behind these checks.
        var actor = _directory.Resolve(bootstrapActor);
        // Both an unknown and a non-System actor get the same refusal kind, so the reply does not
        // show which one applied.
        if (actor is null || actor.Category != PrincipalCategory.System)
        {
            return SystemKeyOutcome.Refused(
                SystemKeyOutcomeKind.IneligibleBootstrapActor,
                "Deployment bootstrap acts as a System Principal the institution already recognises.");
        }
        // Checked after the category, so a known System actor that is not Active is refused with
        // its own message.
        if (actor.Recognition != PrincipalRecognition.Active)
            return SystemKeyOutcome.Refused(
                SystemKeyOutcomeKind.IneligibleBootstrapActor, "The bootstrap System Principal is not currently recognised as Active.");

        // Whose key: a System Principal, currently recognised.
        var principal = _directory.Resolve(subject);
        // The subject is checked only after the actor passes, so an ineligible actor learns
        // nothing about the subject.
        if (principal is null || principal.Category != PrincipalCategory.System)
        {
            return SystemKeyOutcome.Refused(
                SystemKeyOutcomeKind.IneligiblePrincipal, "A verification key is established for a recognised System Principal.");
        }
        // Only an Active System Principal may receive a key.
        if (principal.Recognition != PrincipalRecognition.Active)
            return SystemKeyOutcome.Refused(SystemKeyOutcomeKind.IneligiblePrincipal, "The Principal is not currently recognised as Active.");

        // The material must be an importable key (SubjectPublicKeyInfo), so the distinction never
        // returns to the credential layer, where that imprecision would have to be handled.
        try
        {
            // The probe key serves only to validate the import and is disposed at once; the stored
            // bytes are the caller's original input, not a re-export.
            using var probe = System.Security.Cryptography.ECDsa.Create();
            probe.ImportSubjectPublicKeyInfo(subjectPublicKeyInfo.Span, out _);
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return SystemKeyOutcome.Refused(
                SystemKeyOutcomeKind.InvalidVerificationMaterial,
                "The material is not an importable ECDSA public key (SubjectPublicKeyInfo).");
        }

        // A non-Empty slot is refused explicitly, never overwritten — and each state says which: a
        // revoked or invalidated slot holds *what was issued*, and "established" contradicts it.
        var slot = _keys.Slot(subject);
        // Any lifecycle not listed here, the empty slot included, falls through to persistence,
        // whose guard makes the final decision.
        switch (slot.Lifecycle)
        {
            case CredentialSlotLifecycle.Active:
                return SystemKeyOutcome.Refused(
                    SystemKeyOutcomeKind.AlreadyEnrolled,
                    "This Principal already holds a verification key. Replacing it is credential lifecycle and no operation for it exists.");
            case CredentialSlotLifecycle.Revoked:
                return SystemKeyOutcome.Refused(
                    SystemKeyOutcomeKind.SlotRevoked,
                    "This Principal's System Credential Slot is occupied by revoked material. Issuance applies to an empty slot; restoring authentication is Replacement or Reset.");
            case CredentialSlotLifecycle.Invalidated:
                return SystemKeyOutcome.Refused(
                    SystemKeyOutcomeKind.SlotInvalidated,
                    "This Principal's System Credential Slot is occupied by invalidated material. Issuance applies to an empty slot; restoring authentication is Replacement or Reset.");
        }

        // History event + custody effect, one atomic act. The guard rejects a non-Empty slot at
        // persistence, race included. The summary names the authorisation model.
        var occurrence = Occurrence.Create(
            OccurrenceType, bootstrapActor, now, subject.Value.ToString(),
            $"An initial verification key was established for System Principal {subject.Value} " +
            $"by deployment bootstrap, under {InitialCredentialBootstrap.DeploymentBootstrapAuthorisation}. " +
            "Public verification material only; the proving key remains in institutional custody.");
        // The effect and its occurrence are accepted together or not at all, so no key exists
        // without its recording occurrence.
        var accepted = await _store.AcceptAsync(new DurableOutcome(
            [new EstablishSystemKeyEffect(subject.Value, subjectPublicKeyInfo.ToArray(), now)],
            [occurrence]), ct);

        // A DuplicateIdentity guard failure is a lost race after the pre-check and maps to
        // AlreadyEnrolled; any other failure passes on its detail or a generic message.
        return accepted.Status == AcceptanceStatus.Accepted
            ? SystemKeyOutcome.Established(occurrence.Id)
            : accepted.Failure is { Kind: GuardFailureKind.DuplicateIdentity }
                ? SystemKeyOutcome.Refused(
                    SystemKeyOutcomeKind.AlreadyEnrolled,
                    "This Principal already holds a verification key; the establishment was refused by the uniqueness guard.")
                : SystemKeyOutcome.Refused(
                    SystemKeyOutcomeKind.Failed, accepted.Failure?.Detail ?? "The establishment was not accepted.");
    }
}
