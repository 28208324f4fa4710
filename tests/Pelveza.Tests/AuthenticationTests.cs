using Pelveza.Authentication;
using Pelveza.PrincipalCore;
using Xunit;

namespace Pelveza.Tests;

public class AuthenticationTests
{
    [Fact]
    public void A_passphrase_signs_in_its_own_principal_and_a_wrong_one_is_refused()
    {
        var ada = Fakes.Person();
        // Low Argon2id costs keep the test quick; verification reads the costs from the verifier.
        var verifier = PassphraseVerification.Enrol("correct horse battery", memoryKib: 1024, iterations: 1, parallelism: 1);
        // Only ada holds a verifier. Any other principal reads Absent with an empty slot.
        var authenticator = new PassphraseAuthenticator(new Fakes.Directory(ada), new Verifiers(ada.Id, verifier));

        var signedIn = authenticator.Authenticate(Attempt(ada.Id, "correct horse battery"));
        Assert.Equal(ada.Id, signedIn.Context?.Principal);

        // A one-character difference is refused as EvidenceNotSatisfied, with no context
        // established.
        var refused = authenticator.Authenticate(Attempt(ada.Id, "correct horse battery!"));
        Assert.Null(refused.Context);
        Assert.Equal(AuthenticationRefusal.EvidenceNotSatisfied, refused.Refusal);
    }

    /// <summary>
    /// Every attempt is made as not from loopback, at the current time.
    /// </summary>
    private static AuthenticationAttempt Attempt(PrincipalId candidate, string passphrase) => new(
        new AttemptConditions(IsLoopback: false, DateTimeOffset.UtcNow), new IdentitySelector(candidate),
        [new PassphrasePresentedEvidence(passphrase)]);

    private sealed class Verifiers(PrincipalId holder, PassphraseVerifier verifier) : IPassphraseVerifierStore
    {
        public PassphraseVerifierRead Read(PrincipalId principal)
            => principal == holder ? PassphraseVerifierRead.Usable(verifier) : PassphraseVerifierRead.Absent;

        public CredentialSlot Slot(PrincipalId principal)
            => principal == holder ? new CredentialSlot(CredentialSlotLifecycle.Active, null) : CredentialSlot.Empty;
    }
}
