/*
 * Walks the first run of a production-configured host from an empty state: the status route, the
 * administrator and credential routes refused outside the write gate, then establishment behind
 * the gate through the fixture's helper. Each first-run act succeeds once, and a repeat reports
 * AlreadyEstablished rather than replacing the earlier result. The test then signs in, checks the
 * administrator's assign authority, issues a second principal's credential and checks that the
 * credential authority roles were given up.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Pelveza.Authorization;
using Pelveza.Contracts;
using Pelveza.PrincipalCore;
using Pelveza.ServiceHost.FirstRun;
using Xunit;

namespace Pelveza.Tests;

[Collection(ProvisionedDatabase.Collection)]
public sealed class FirstRunTests(ProductionHost host) : IClassFixture<ProductionHost>
{
    [Fact]
    public async Task First_run_establishes_the_administrator_and_the_credential_once_behind_the_write_gate()
    {
        var client = host.Client;
        // Before anything is established, all four status flags are false.
        Assert.Equal(new FirstRunStatus(false, false, false, false),
            await client.GetFromJsonAsync<FirstRunStatus>(FirstRunEndpoints.StateRoute));
        var gated = await client.PostAsJsonAsync(FirstRunEndpoints.AdministratorRoute, new EstablishAdministratorRequest("Ada Founder"));
        // A direct post outside the write gate is refused with 403 and the status
        // LICENSE_NOT_GRANTED in the body.
        Assert.Equal(HttpStatusCode.Forbidden, gated.StatusCode);
        Assert.Equal("LICENSE_NOT_GRANTED", (await gated.Content.ReadFromJsonAsync<JsonObject>())!["status"]!.ToString());

        var established = await host.BehindTheGateAsync<EstablishAdministratorResponse>(FirstRunEndpoints.AdministratorRoute,
            new EstablishAdministratorRequest("Ada Founder"));
        Assert.Equal("Established", established.Status);
        var repeat = await host.BehindTheGateAsync<EstablishAdministratorResponse>(FirstRunEndpoints.AdministratorRoute,
            new EstablishAdministratorRequest("Someone Else"));
        // The repeat returns the first administrator's id, not a new one for the second name.
        Assert.Equal(("AlreadyEstablished", established.AdministratorPrincipalId), (repeat.Status, repeat.AdministratorPrincipalId));

        // "ten chars!" is 10 characters and is answered Invalid, so it is too short for a
        // credential.
        Assert.Equal("Invalid", (await host.BehindTheGateAsync<EstablishCredentialResponse>(FirstRunEndpoints.CredentialRoute,
            new EstablishCredentialRequest("ten chars!"))).Status);
        Assert.Equal("Established", (await host.BehindTheGateAsync<EstablishCredentialResponse>(FirstRunEndpoints.CredentialRoute,
            new EstablishCredentialRequest(ProductionHost.Passphrase))).Status);
        Assert.Equal("AlreadyEstablished", (await host.BehindTheGateAsync<EstablishCredentialResponse>(FirstRunEndpoints.CredentialRoute,
            new EstablishCredentialRequest("another long passphrase"))).Status);

        var administrator = new PrincipalId(established.AdministratorPrincipalId!.Value);
        // Once both acts are done, the status carries the administrator's id and display name, and
        // the first two flags are true.
        Assert.Equal(new FirstRunStatus(true, true, false, false, administrator.Value, "Ada Founder"),
            await client.GetFromJsonAsync<FirstRunStatus>(FirstRunEndpoints.StateRoute));
        var (status, cookie) = await host.SignInAsync(administrator, ProductionHost.Passphrase);
        Assert.Equal(HttpStatusCode.OK, status);
        // The cookie from sign-in is evaluated back to the administrator as the acting principal.
        Assert.Equal(administrator, host.Evaluate(cookie).Actor?.Principal);
        // The seat comes with authority-to-assign, from which the administrator takes up the rest.
        Assert.True(await host.WithAsync(sp => Task.FromResult(sp.GetRequiredService<IAuthorizationService>()
            .Authorize(sp.GetRequiredService<IPrincipalDirectory>().Resolve(administrator)!, AuthorizationPolicyActs.Assign).Allowed)));

        // The administrator issues a second principal's first credential (issue-human-credential), who then signs in.
        var second = await host.HumanAsync("Bo Reader", "a second long passphrase");
        Assert.Equal(HttpStatusCode.OK, (await host.SignInAsync(second, "a second long passphrase")).Status);
        // The credential authority was relinquished after each act.
        Assert.False(host.Database.Scalar<bool>("pelveza_app", "select pg_has_role('pelveza_credential_enrolment', "
            + "'pelveza_credential_authority', 'MEMBER') or pg_has_role('pelveza_credential_issuance', 'pelveza_credential_authority', 'MEMBER')"));
    }
}
