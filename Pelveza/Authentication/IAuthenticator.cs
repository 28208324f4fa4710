/*
 * Declares the authentication entry point, its refusal reasons (None is zero), and a hook that
 * builds a development-tolerance context from an attempt.
 */
using Pelveza.PrincipalCore;

namespace Pelveza.Authentication;

public enum AuthenticationRefusal
{
    None = 0,
    IdentityNotRecognised,
    EvidenceNotSatisfied,
    CeremonyUnavailable,
    CredentialRevoked,
    CredentialInvalidated,
    CredentialIntegrityFailure,
}

public interface IAuthenticator
{
    AuthenticationOutcome Authenticate(AuthenticationAttempt attempt);
}

public interface IDevelopmentTolerance
{
    DevelopmentToleranceContext Establish(AuthenticationAttempt attempt);
}
