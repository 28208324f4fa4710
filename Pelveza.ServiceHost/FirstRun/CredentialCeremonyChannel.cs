using Microsoft.Extensions.DependencyInjection;
using Pelveza.Authentication;
using Pelveza.Kernel;
using Pelveza.Orchestration;
using Pelveza.Persistence.Postgres;
using Pelveza.PrincipalCore;

namespace Pelveza.ServiceHost.FirstRun;

/// <summary>
/// The credential ceremony's PASSPHRASE transport: it carries the first administrator's
/// passphrase, in process, to the deployment-bootstrap establishment of the initial credential
/// (<see cref="InitialCredentialBootstrap"/>), acting as the bootstrap System Principal. Only the
/// process that owns this instance can start a ceremony; the passphrase is never stored or logged
/// here. A singleton, so each ceremony opens its own scope over the authoritative store; the
/// establishment itself runs as <c>pelveza_credential_enrolment</c> under the credential authority
/// (<see cref="CredentialAuthority"/>).
/// </summary>
public sealed class CredentialCeremonyChannel(IServiceScopeFactory scopes, IClock clock)
{
    public async Task<InitialCredentialOutcome> EstablishAsync(
        Guid administrator, string passphrase, CancellationToken ct = default)
    {
        await using var scope = scopes.CreateAsyncScope();
        var services = scope.ServiceProvider;
        var actor = await services.GetRequiredService<FirstRunReadModel>().BootstrapActorAsync(ct);
        if (actor is not { } bootstrapActor)
        {
            return new InitialCredentialOutcome(
                InitialCredentialOutcomeKind.IneligibleBootstrapActor,
                Detail: "No bootstrap System Principal is recognised; the installation has not enrolled one.");
        }

        return await CredentialAuthority.RunAsync(
            services, "pelveza_credential_enrolment", "credential_establishment",
            (db, store) => new InitialCredentialBootstrap(
                    new PostgresPrincipalDirectory(db), new PostgresPassphraseVerifierStore(db), store)
                .EstablishAsync(bootstrapActor, new PrincipalId(administrator), passphrase ?? string.Empty, clock.UtcNow, ct),
            detail => new InitialCredentialOutcome(InitialCredentialOutcomeKind.Failed, Detail: detail));
    }
}
