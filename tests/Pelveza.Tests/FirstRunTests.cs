using System.Net;
using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using Pelveza.Authorization;
using Pelveza.Contracts;
using Pelveza.Orchestration;
using Pelveza.PrincipalCore;
using Pelveza.ServiceHost.FirstRun;
using Xunit;

namespace Pelveza.Tests;

public sealed class FirstRunTests(SignInHost host) : IClassFixture<SignInHost>
{
    [Fact]
    public async Task First_run_establishes_the_administrator_and_the_credential_once()
    {
        var client = host.Client;
        Assert.Equal(new FirstRunStatus(false, false, false, false),
            await client.GetFromJsonAsync<FirstRunStatus>(FirstRunEndpoints.StateRoute));
        Assert.Equal("Invalid", (await PostAsync<EstablishCredentialResponse>(FirstRunEndpoints.CredentialRoute,
            new EstablishCredentialRequest("a long enough passphrase"))).Status);
        Assert.Equal("Invalid", (await PostAsync<EstablishAdministratorResponse>(FirstRunEndpoints.AdministratorRoute,
            new EstablishAdministratorRequest("  "))).Status);

        var established = await PostAsync<EstablishAdministratorResponse>(FirstRunEndpoints.AdministratorRoute,
            new EstablishAdministratorRequest("Ada Founder"));
        Assert.Equal("Established", established.Status);
        var repeat = await PostAsync<EstablishAdministratorResponse>(FirstRunEndpoints.AdministratorRoute,
            new EstablishAdministratorRequest("Someone Else"));
        Assert.Equal(("AlreadyEstablished", established.AdministratorPrincipalId), (repeat.Status, repeat.AdministratorPrincipalId));

        Assert.Equal("Invalid", (await PostAsync<EstablishCredentialResponse>(FirstRunEndpoints.CredentialRoute,
            new EstablishCredentialRequest("too short"))).Status);
        Assert.Equal("Established", (await PostAsync<EstablishCredentialResponse>(FirstRunEndpoints.CredentialRoute,
            new EstablishCredentialRequest("a long enough passphrase"))).Status);
        Assert.Equal("AlreadyEstablished", (await PostAsync<EstablishCredentialResponse>(FirstRunEndpoints.CredentialRoute,
            new EstablishCredentialRequest("another long passphrase"))).Status);

        var administrator = new PrincipalId(established.AdministratorPrincipalId!.Value);
        Assert.Equal(new FirstRunStatus(true, true, false, false, administrator.Value, "Ada Founder"),
            await client.GetFromJsonAsync<FirstRunStatus>(FirstRunEndpoints.StateRoute));
        var (status, cookie) = await host.SignInAsync(administrator, "a long enough passphrase");
        Assert.Equal(HttpStatusCode.OK, status);
        // The seat comes with authority-to-assign, from which the administrator takes up the rest.
        Assert.True(await host.WithAsync(sp => Task.FromResult(sp.GetRequiredService<IAuthorizationService>()
            .Authorize(sp.GetRequiredService<IPrincipalDirectory>().Resolve(administrator)!, AuthorizationPolicyActs.Assign).Allowed)));
        Assert.NotNull(host.Evaluate(cookie).Actor);
    }

    [Fact]
    public async Task The_custodian_recovers_institutional_administration_while_unbound_and_no_one_else_may()
    {
        var custodian = host.Evaluate((await host.SystemSignInAsync(host.Custodian, host.CustodianKey)).Cookie).Actor!;
        var person = await host.HumanAsync("Di Reader", "correct horse battery");
        var human = host.Evaluate((await host.SignInAsync(person, "correct horse battery")).Cookie).Actor!;
        var recovered = Guid.NewGuid();

        var refused = await host.WithAsync(sp => sp.GetRequiredService<IRecoveryOrchestrator>()
            .RecoverInstitutionalAdministrationAsync(human, new RecoverInstitutionalAdministrationRequest(recovered, "Recovered Admin")));
        Assert.Equal("Unauthorized", refused.Status);

        var accepted = await host.WithAsync(sp => sp.GetRequiredService<IRecoveryOrchestrator>()
            .RecoverInstitutionalAdministrationAsync(custodian, new RecoverInstitutionalAdministrationRequest(recovered, "Recovered Admin")));
        Assert.Equal(("Accepted", (Guid?)recovered), (accepted.Status, accepted.RecoveredPrincipalId));
        Assert.True(await host.WithAsync(sp => Task.FromResult(sp.GetRequiredService<IAuthorizationService>()
            .Authorize(sp.GetRequiredService<IPrincipalDirectory>().Resolve(new PrincipalId(recovered))!, AuthorizationPolicyActs.Assign).Allowed)));
    }

    private async Task<T> PostAsync<T>(string route, object body) =>
        (await (await host.Client.PostAsJsonAsync(route, body)).Content.ReadFromJsonAsync<T>())!;
}
