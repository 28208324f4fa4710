/*
 * Implements challenge-response authentication for system principals. SystemChallengeIssuer hands
 * out random 32-byte challenges, each bound to one candidate and held in a locked table for two
 * minutes. SystemKeyAuthenticator resolves the candidate, reads its stored key, claims the
 * challenge once and verifies an ECDSA SHA-256 signature over it. On success it builds a context
 * carrying only SystemProving evidence and re-checks that context against the system predicate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelveza.PrincipalCore;

namespace Pelveza.Authentication;

// The system posture: a DER SubjectPublicKeyInfo key pair on an elliptic curve, a challenge,
// then a SHA-256 signature over the challenge, verified against the verification key stored
// for the system principal.
public static class SystemPosture
{
    /// <summary>
    /// A challenge issued at 10:00:00 expires at 10:02:00 and is purged at or after that instant.
    /// </summary>
    public static readonly TimeSpan ChallengeLifetime      = TimeSpan.FromMinutes(2);
    /// <summary>
    /// This is shared with the human posture, so changing InitialProductionPosture also changes how
    /// long system contexts stay valid.
    /// </summary>
    public static readonly TimeSpan MaximumContextLifetime = InitialProductionPosture.MaximumContextLifetime;

    // One proving, scoped to system principals, and a system principal authenticates by it and
    // by nothing else — so its composition is this one member.
    public static AuthenticationPredicate Policy { get; } = AuthenticationPredicate
        .Require(EvidenceClass.SystemProving)
        .ScopedTo(PrincipalCategory.System);

    /// <summary>
    /// This is the evidence recorded on every established system context, and the authenticator
    /// re-tests it against Policy before returning success.
    /// </summary>
    public static EvidenceClassSet Composition { get; } = EvidenceClassSet.Establish(
        PrincipalCategory.System,
        [EvidenceClass.SystemProving]);
}

// The composite production posture: the human initial posture and the system proving,
// named side by side.
public static class ProductionAccessPolicy
{
    public static AuthenticationPredicate Policy { get; } = AuthenticationPredicate.Any(
        InitialProductionPosture.Policy,
        SystemPosture.Policy);
}

public sealed record SystemSignaturePresentedEvidence(Guid ChallengeId, ReadOnlyMemory<byte> Signature)
    : PresentedEvidence(EvidenceClass.SystemProving);

public sealed class SystemAuthenticationChallenge
{
    private readonly byte[] _value;

    internal SystemAuthenticationChallenge(Guid id, PrincipalId candidate, byte[] value, DateTimeOffset expiresAt)
    {
        Id = id; Candidate = candidate; _value = value; ExpiresAt = expiresAt;
    }

    public Guid Id { get; }
    public PrincipalId Candidate { get; }
    /// <summary>
    /// The stored array is exposed as read-only memory without copying, so whoever built it must
    /// not reuse the array.
    /// </summary>
    public ReadOnlyMemory<byte> Value => _value;
    public DateTimeOffset ExpiresAt { get; }
}

public sealed class SystemChallengeIssuer
{
    private readonly object _gate = new();
    /// <summary>
    /// Holds the open challenges by id, accessed only under _gate; expired entries are removed on
    /// each Issue or TryClaim rather than by a timer.
    /// </summary>
    private readonly Dictionary<Guid, SystemAuthenticationChallenge> _open = new();

    public SystemAuthenticationChallenge Issue(PrincipalId candidate, DateTimeOffset now)
    {
        var challenge = new SystemAuthenticationChallenge(
            Guid.NewGuid(),
            candidate,
            System.Security.Cryptography.RandomNumberGenerator.GetBytes(32),
            now + SystemPosture.ChallengeLifetime);

        lock (_gate)
        {
            // Purging before inserting keeps issued-but-never-claimed challenges from
            // accumulating.
            Purge(now);
            _open[challenge.Id] = challenge;
        }
        return challenge;
    }

    /// <summary>
    /// A successful claim removes the entry, so the same id returns bytes at most once and a replay
    /// yields null.
    /// </summary>
    public ReadOnlyMemory<byte>? TryClaim(Guid challengeId, PrincipalId candidate, DateTimeOffset now)
    {
        lock (_gate)
        {
            Purge(now);
            if (!_open.TryGetValue(challengeId, out var challenge)) return null;
            // A mismatched candidate gets null but leaves the challenge open, so its own candidate
            // can still claim it.
            if (challenge.Candidate != candidate) return null;
            _open.Remove(challengeId);
            return challenge.Value;
        }
    }

    private void Purge(DateTimeOffset now)
    {
        // Expiry is inclusive: a challenge whose ExpiresAt equals now is removed. The ids are
        // listed first because the dictionary cannot be modified while it is being enumerated.
        foreach (var id in _open.Where(kv => kv.Value.ExpiresAt <= now).Select(kv => kv.Key).ToList())
            _open.Remove(id);
    }
}

// Selects a recognised system principal, refuses honestly, claims the outstanding
// challenge, proves it against the stored verification key, and establishes by evaluating
// the posture's own predicate.
public sealed class SystemKeyAuthenticator : IAuthenticator
{
    private readonly IPrincipalDirectory _directory;
    private readonly ISystemKeyStore _keys;
    private readonly SystemChallengeIssuer _challenges;

    public SystemKeyAuthenticator(IPrincipalDirectory directory, ISystemKeyStore keys, SystemChallengeIssuer challenges)
    { _directory = directory; _keys = keys; _challenges = challenges; }

    public AuthenticationOutcome Authenticate(AuthenticationAttempt attempt)
    {
        System.ArgumentNullException.ThrowIfNull(attempt);

        // A missing selector and a missing candidate both refuse as an unrecognised identity.
        if (attempt.Selector?.Candidate is not { } candidate)
            return AuthenticationOutcome.Refused(AuthenticationRefusal.IdentityNotRecognised);

        // Exactly one signature must be presented; evidence of other types in the attempt is
        // filtered out by OfType.
        var presented = attempt.PresentedEvidence.OfType<SystemSignaturePresentedEvidence>().ToList();
        if (presented.Count != 1)
            return AuthenticationOutcome.Refused(AuthenticationRefusal.EvidenceNotSatisfied);

        var principal = _directory.Resolve(candidate);
        if (principal is null || principal.Recognition != PrincipalRecognition.Active)
            return AuthenticationOutcome.Refused(AuthenticationRefusal.IdentityNotRecognised);
        if (principal.Category != PrincipalCategory.System)
            return AuthenticationOutcome.Refused(AuthenticationRefusal.IdentityNotRecognised);

        var read = _keys.Read(candidate);
        // Any read other than Usable, or a Usable read with no material, refuses with a reason
        // derived from the read kind and the slot lifecycle.
        var material = read.Kind == CredentialReadKind.Usable ? read.Material : null;
        if (material is null)
            return AuthenticationOutcome.Refused(AuthenticationOutcome.RefusalFor(read.Kind, _keys.Slot(candidate).Lifecycle));

        var now = attempt.Conditions.ObservedAt;
        // The challenge is claimed only after the key read succeeds, and before the signature is
        // checked, so a bad signature still consumes it and a new challenge is needed.
        var challenge = _challenges.TryClaim(presented[0].ChallengeId, candidate, now);
        if (challenge is null)
            return AuthenticationOutcome.Refused(AuthenticationRefusal.CeremonyUnavailable);

        using var key = System.Security.Cryptography.ECDsa.Create();
        // Stored bytes that do not import as an EC SubjectPublicKeyInfo count as a credential
        // integrity failure, not as bad evidence.
        try { key.ImportSubjectPublicKeyInfo(material.SubjectPublicKeyInfo.Span, out _); }
        catch (System.Security.Cryptography.CryptographicException)
        { return AuthenticationOutcome.Refused(AuthenticationRefusal.CredentialIntegrityFailure); }

        // VerifyData hashes the raw challenge with SHA-256 and, by default, expects the IEEE P1363
        // fixed-width signature format.
        var verified = key.VerifyData(challenge.Value.Span, presented[0].Signature.Span,
            System.Security.Cryptography.HashAlgorithmName.SHA256);
        if (!verified)
            return AuthenticationOutcome.Refused(AuthenticationRefusal.EvidenceNotSatisfied);

        // With lifetime L and observed time t, the context is valid for access times strictly
        // before t + L.
        var established = new AuthenticatedPrincipalContext(
            candidate,
            SystemPosture.Composition,
            new EstablishmentConditions(now, principal.Recognition),
            new ValidityBoundary(now + SystemPosture.MaximumContextLifetime));

        return SystemPosture.Policy.IsSatisfiedBy(established.Evidence)
            ? AuthenticationOutcome.Established(established)
            : AuthenticationOutcome.Refused(AuthenticationRefusal.EvidenceNotSatisfied);
    }
}
