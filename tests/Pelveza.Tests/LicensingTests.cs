/*
 * Tests the licensing write gate and the seat registry against grant files in a temporary
 * directory owned by each test instance. HostAsync builds a test-server host with an enterprise
 * LicenseService, overwrites every request's remote address, adds the gate, maps the licensing
 * state route and one write and one read route, each bound to an act. The tests then check status
 * codes and the refusal text in the JSON answers; License builds a service directly for the seat
 * checks.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Pelveza.DomainCore;
using Pelveza.Licensing;
using Pelveza.ServiceHost;
using Pelveza.ServiceHost.Licensing;
using Xunit;

namespace Pelveza.Tests;

public sealed class LicensingTests : IDisposable
{
    readonly string _directory = Directory.CreateTempSubdirectory("licensing").FullName;

    /// <summary>
    /// Every service a test builds reads the grant from this one path; a test that writes no file
    /// there leaves its services without a grant.
    /// </summary>
    string GrantPath => Path.Combine(_directory, MachineLicenseStore.FileName);

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    /// <summary>
    /// The environment reaches the service only through the configuration key, independent of any
    /// host environment.
    /// </summary>
    LicenseService License(string environment, bool enterprise) => new(
        new MachineLicenseStore(GrantPath),
        new LicenseVerifier(LibliAuthorityIdentity.PublicKey),
        new ConfigurationBuilder().AddInMemoryCollection([new(HostDefaults.EnvironmentKey, environment)]).Build(),
        enterprise,
        fingerprintProvider: BinaryFingerprint.ComputeSha256Hex);

    // The gate as the host's Program.cs joins it, around one write and one read of the operations surface.
    async Task<WebApplication> HostAsync(string environment, IPAddress remote)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { EnvironmentName = environment });
        builder.WebHost.UseTestServer();
        builder.Services.AddSingleton(sp => new LicenseService(
            new MachineLicenseStore(GrantPath),
            new LicenseVerifier(LibliAuthorityIdentity.PublicKey),
            sp.GetRequiredService<IConfiguration>(),
            isEnterprise: true,
            fingerprintProvider: BinaryFingerprint.ComputeSha256Hex));
        var app = builder.Build();
        // This runs before the gate, so the gate sees the overwritten address and not the test
        // server's own.
        app.Use((http, next) => { http.Connection.RemoteIpAddress = remote; return next(http); });
        // Outside Development loopback is fenced too, so a loopback write still needs a grant
        // there.
        LicensingWriteGate.UseLicensingWriteGate(app, fenceLoopback: !app.Environment.IsDevelopment());
        LicensingWriteGate.MapLicensing(app);
        app.MapPost("/operations/create-location", () => Results.Ok()).RequireAct(LocationActs.Create);
        app.MapGet("/locations", () => Results.Ok()).RequireAct(LocationActs.Read);
        await app.StartAsync();
        return app;
    }

    static async Task<JsonElement> Json(HttpResponseMessage response) =>
        await response.Content.ReadFromJsonAsync<JsonElement>();

    [Fact]
    public async Task Outside_Development_a_write_without_a_grant_is_refused_and_a_read_is_not()
    {
        await using var app = await HostAsync(Environments.Production, IPAddress.Loopback);
        var client = app.GetTestClient();

        var write = await client.PostAsync("/operations/create-location", null);
        Assert.Equal(HttpStatusCode.Forbidden, write.StatusCode);
        var answer = await Json(write);
        // With no grant file the write is answered 403 with LICENSE_NOT_GRANTED and the
        // NoGrantFile refusal, while the GET route still answers 200.
        Assert.Equal("LICENSE_NOT_GRANTED", answer.GetProperty("status").GetString());
        Assert.Equal(LicenseService.NoGrantFile, answer.GetProperty("refusal").GetString());
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/locations")).StatusCode);
    }

    [Fact]
    public async Task A_grant_not_signed_by_the_authority_is_refused_and_the_state_route_says_why()
    {
        // The grant claims Enterprise and this binary's fingerprint, and is paired with a
        // signature not made by the authority's key.
        var grant = JsonSerializer.SerializeToUtf8Bytes(new LicenseGrant("Enterprise", 50, BinaryFingerprint.ComputeSha256Hex()));
        await File.WriteAllTextAsync(GrantPath, JsonSerializer.Serialize(new
        {
            grant = Convert.ToBase64String(grant),
            signature = Convert.ToBase64String(new byte[64]),
        }));
        await using var app = await HostAsync(Environments.Production, IPAddress.Loopback);
        var client = app.GetTestClient();

        var state = await Json(await client.GetAsync(LicensingWriteGate.Route));
        // The state route still reports the edition the grant claims while showing it as not
        // granted and naming the refusal.
        Assert.Equal("Enterprise", state.GetProperty("edition").GetString());
        Assert.False(state.GetProperty("granted").GetBoolean());
        Assert.Equal(LicenseVerifier.NotSignedByAuthority, state.GetProperty("refusal").GetString());
        Assert.Equal(HttpStatusCode.Forbidden, (await client.PostAsync("/operations/create-location", null)).StatusCode);
    }

    [Fact]
    public async Task In_Development_only_loopback_is_unfenced()
    {
        await using (var local = await HostAsync(Environments.Development, IPAddress.Loopback))
        {
            Assert.Equal(HttpStatusCode.OK, (await local.GetTestClient().PostAsync("/operations/create-location", null)).StatusCode);
        }

        // Only the remote address differs from the host above, yet the same write is refused with
        // the DevelopmentToleranceEnabled refusal.
        await using var remote = await HostAsync(Environments.Development, IPAddress.Parse("192.0.2.7"));
        var write = await remote.GetTestClient().PostAsync("/operations/create-location", null);
        Assert.Equal(HttpStatusCode.Forbidden, write.StatusCode);
        Assert.Equal(LicenseService.DevelopmentToleranceEnabled, (await Json(write)).GetProperty("refusal").GetString());
    }

    [Fact]
    public void Seats_are_not_limited_for_the_local_desk_edition_and_none_are_there_without_a_grant()
    {
        // The non-enterprise service is not limited; the enterprise one without a grant has no
        // seats in Production, yet is not limited in Development.
        Assert.Equal(SeatOutcome.NotLimited, new SeatRegistry(License(Environments.Production, enterprise: false)).Claim("desk", []));
        Assert.Equal(SeatOutcome.AllSeatsInUse, new SeatRegistry(License(Environments.Production, enterprise: true)).Claim("desk", []));
        Assert.Equal(SeatOutcome.NotLimited, new SeatRegistry(License(Environments.Development, enterprise: true)).Claim("desk", []));
    }
}
