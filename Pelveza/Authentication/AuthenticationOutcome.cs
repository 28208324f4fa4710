using Pelveza.PrincipalCore;

namespace Pelveza.Authentication
{
    // Either a context was established or the attempt was refused (ATS-18). Carrying both as a single
    // type keeps every caller reading the same outcome.
    public readonly record struct AuthenticationOutcome(
        AuthenticatedPrincipalContext? Context,
        AuthenticationRefusal Refusal)
    {
        public static AuthenticationOutcome Established(AuthenticatedPrincipalContext context) =>
            new(context, AuthenticationRefusal.None);

        /// <summary>
        /// A refused outcome never carries a context, so a null Context and a refusal other than
        /// None go together.
        /// </summary>
        public static AuthenticationOutcome Refused(AuthenticationRefusal refusal) => new(null, refusal);

        // `NotCurrent` is the one outcome whose reason is NOT a distinct kind: a revoked record and a
        // record that was never activated need different refusals, told apart by the slot lifecycle.
        public static AuthenticationRefusal RefusalFor(CredentialReadKind kind, CredentialSlotLifecycle lifecycle) => kind switch
        {
            CredentialReadKind.NotCurrent      => lifecycle == CredentialSlotLifecycle.Revoked
                ? AuthenticationRefusal.CredentialRevoked
                : AuthenticationRefusal.CredentialInvalidated,
            CredentialReadKind.IntegrityFailure => AuthenticationRefusal.CredentialIntegrityFailure,
            _ => AuthenticationRefusal.EvidenceNotSatisfied,
        };
    }
}
