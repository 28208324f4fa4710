using Microsoft.Extensions.DependencyInjection;
using Pelveza.Authentication;
using Pelveza.Authorization;
using Pelveza.Kernel;
using Pelveza.Orchestration;
using Pelveza.Persistence.Postgres;
using Pelveza.PrincipalCore;

namespace Pelveza.ServiceHost.FirstRun;

/// <summary>
/// Issues a human Principal's FIRST credential (<see cref="CredentialIssuance"/>) for an
/// authenticated actor. The act is authorized through the registered authorization service, the
/// constitutive authority among its sources, and never bypassed. A singleton, so each issuance
/// opens its own scope over the authoritative store; the issuance itself runs as
/// <c>pelveza_credential_issuance</c> under the credential authority (<see cref="CredentialAuthority"/>).
/// </summary>
public sealed class CredentialIssuanceCeremonyChannel(IServiceScopeFactory scopes, IClock clock)
{
    public enum ChannelStatus
    {
        Issued,
        Unauthorized,
        Refused,
        Failed,
    }

    /// <summary>The channel's answer; Detail is empty on Issued and says why otherwise.</summary>
    public sealed record Outcome(ChannelStatus Status, string Detail);

    public async Task<Outcome> IssueAsync(Guid actor, Guid subject, string passphrase, CancellationToken ct = default)
    {
        await using var scope = scopes.CreateAsyncScope();
        var services = scope.ServiceProvider;
        var directory = services.GetRequiredService<IPrincipalDirectory>();
        var principal = directory.Resolve(new PrincipalId(actor));
        if (principal is null)
        {
            return new Outcome(ChannelStatus.Failed, "The authenticated principal could not be resolved.");
        }

        var decision = services.GetRequiredService<IAuthorizationService>()
            .Authorize(principal, CredentialLifecycleActs.Issue);
        if (!decision.Allowed)
        {
            return new Outcome(ChannelStatus.Unauthorized, decision.Reason ?? "Not authorized to issue a credential.");
        }

        // The basis is composed here from the act just authorized, never taken from the request.
        var outcome = await CredentialAuthority.RunAsync(
            services, "pelveza_credential_issuance", "credential_issuance",
            (db, store) => new CredentialIssuance(
                    new PostgresPrincipalDirectory(db), new PostgresPassphraseVerifierStore(db), new PostgresSystemKeyStore(db), store)
                .IssueHumanAsync(
                    principal.Id, new PrincipalId(subject), passphrase ?? string.Empty,
                    $"Standing assignment for {CredentialLifecycleActs.Issue.Value}, " +
                    "evaluated against current authoritative policy state at the moment of this act.",
                    clock.UtcNow, ct),
            detail => new CredentialIssuanceOutcome(CredentialIssuanceOutcomeKind.Failed, null, detail));

        return outcome.Kind switch
        {
            CredentialIssuanceOutcomeKind.Issued => new Outcome(ChannelStatus.Issued, string.Empty),
            CredentialIssuanceOutcomeKind.Failed => new Outcome(ChannelStatus.Failed, outcome.Detail ?? "The issuance was not accepted."),
            _ => new Outcome(ChannelStatus.Refused, outcome.Detail ?? outcome.Kind.ToString()),
        };
    }
}
