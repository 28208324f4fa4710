namespace Pelveza.Monitoring;

/// <summary>
/// The recognised authentication activity: it brings an authentication outcome into the
/// evidence scope as an <see cref="AuthenticationObservation"/> and records it in the
/// stewardship the monitoring posture declared.
/// </summary>
public sealed class AuthenticationRecognition
{
    private readonly EvidenceStewardship _stewardship;

    public AuthenticationRecognition(EvidenceStewardship stewardship)
    {
        _stewardship = stewardship;
    }

    public PreservationResult Recognise(Pelveza.Authentication.AuthenticationOutcome outcome, DateTimeOffset observedAt) =>
        _stewardship.Record(outcome.Context is { } context
            ? new AuthenticationObservation(observedAt, AuthenticationOutcome.Established, context.Principal, null)
            : new AuthenticationObservation(observedAt, AuthenticationOutcome.Refused, null, ReasonFor(outcome.Refusal)));

    /// <summary>The authentication module's refusal, in the evidence scope's words.</summary>
    private static AuthenticationRefusalReason ReasonFor(Pelveza.Authentication.AuthenticationRefusal refusal) => refusal switch
    {
        Pelveza.Authentication.AuthenticationRefusal.IdentityNotRecognised => AuthenticationRefusalReason.IdentityNotRecognised,
        Pelveza.Authentication.AuthenticationRefusal.CeremonyUnavailable => AuthenticationRefusalReason.CeremonyUnavailable,
        Pelveza.Authentication.AuthenticationRefusal.CredentialRevoked => AuthenticationRefusalReason.CredentialRevoked,
        Pelveza.Authentication.AuthenticationRefusal.CredentialInvalidated => AuthenticationRefusalReason.CredentialInvalidated,
        Pelveza.Authentication.AuthenticationRefusal.CredentialIntegrityFailure => AuthenticationRefusalReason.CredentialIntegrityFailure,
        _ => AuthenticationRefusalReason.RequiredEvidenceNotSatisfied,
    };
}
