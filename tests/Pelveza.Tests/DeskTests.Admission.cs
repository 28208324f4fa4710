/*
 * Hosts the desk admission pipeline on an in-memory test server and checks how a desk moves from
 * first contact through approval to blocking, and that the local edition applies no desk gate.
 * xUnit makes a new class instance for each test, so InitializeAsync gives each test its own
 * database, but only when PELVEZA_TEST_POSTGRES is set. HostAsync registers the desk and licensing
 * services, creates the schema and then adds middleware in order: a loopback address override,
 * desk sessions, the licensing write gate, desk administration endpoints and a guarded /locations
 * endpoint. Decide changes a desk's state through a fresh scope between requests.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.TestHost;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Npgsql;
using Pelveza.Contracts;
using Pelveza.DomainCore;
using Pelveza.Kernel;
using Pelveza.Licensing;
using Pelveza.Persistence.Postgres;
using Pelveza.ServiceHost;
using Pelveza.ServiceHost.Desks;
using Pelveza.ServiceHost.Licensing;
using Xunit;

namespace Pelveza.Tests;

public sealed partial class DeskTests : IAsyncLifetime
{
    // Made only where the server is named, so the class's tests without a database still run.
    TestDatabase? _database;

    /// <summary>
    /// The null-forgiving operator is reached only after HostAsync has asserted that the database
    /// exists.
    /// </summary>
    string ConnectionString => _database!.ConnectionString;

    public async Task InitializeAsync()
    {
        if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("PELVEZA_TEST_POSTGRES")))
            _database = await TestDatabase.CreateAsync("desks");
    }

    public async Task DisposeAsync()
    {
        if (_database is not null) await _database.DisposeAsync();
    }

    // The desk parts as the host's Program.cs registers and joins them, in Development, every request from loopback.
    async Task<WebApplication> HostAsync(bool enterprise)
    {
        Assert.False(_database is null, "PELVEZA_TEST_POSTGRES is not set; the desk tests need a PostgreSQL server.");
        // Because the environment is Development, the write gate below is given fenceLoopback
        // false.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { EnvironmentName = Environments.Development });
        builder.WebHost.UseTestServer();
        builder.Services.AddSingleton<IClock, SystemClock>();
        builder.Services.AddDbContext<PelvezaDbContext>(options => options.UseNpgsql(ConnectionString));
        // Each host gets a fresh temporary license directory, so no license stored by an earlier
        // host is found.
        builder.Services.AddSingleton(sp => new LicenseService(
            new MachineLicenseStore(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))),
            new LicenseVerifier(LibliAuthorityIdentity.PublicKey),
            sp.GetRequiredService<IConfiguration>(),
            enterprise,
            fingerprintProvider: BinaryFingerprint.ComputeSha256Hex));
        builder.Services.AddSingleton<SeatRegistry>();
        // Admission is required only in the enterprise edition, and gateLoopback true keeps
        // loopback requests under the gate.
        builder.Services.AddSingleton(new DeskAdmissionPolicy(requireDeskAdmission: enterprise, gateLoopback: true));
        builder.Services.AddSingleton<DeskSessions>();
        builder.Services.AddScoped<DeskRegistry>();
        var app = builder.Build();
        await using (var scope = app.Services.CreateAsyncScope())
        {
            // The schema is created from the model rather than through migrations.
            await scope.ServiceProvider.GetRequiredService<PelvezaDbContext>().Database.EnsureCreatedAsync();
        }

        // This runs first, so every later middleware sees a loopback caller.
        app.Use((http, next) => { http.Connection.RemoteIpAddress = IPAddress.Loopback; return next(http); });
        DeskAdmission.UseDeskSessions(app);
        LicensingWriteGate.UseLicensingWriteGate(app, fenceLoopback: !app.Environment.IsDevelopment());
        DeskAdmission.MapDeskAdministration(app);
        app.MapGet("/locations", () => Results.Ok()).RequireAct(LocationActs.Read);
        await app.StartAsync();
        return app;
    }

    static async Task Decide(WebApplication app, string deskId, string state)
    {
        await using var scope = app.Services.CreateAsyncScope();
        // DeskRegistry is scoped, so each decision gets its own scope, a new id and no
        // cancellation.
        await scope.ServiceProvider.GetRequiredService<DeskRegistry>().DecideAsync(deskId, state, Guid.NewGuid(), default);
    }

    [Fact]
    public async Task A_new_desk_waits_for_approval_passes_once_approved_and_is_refused_once_blocked()
    {
        await using var app = await HostAsync(enterprise: true);
        var client = app.GetTestClient();
        // A random key means the desk is unknown to the registry on its first request.
        client.DefaultRequestHeaders.Add(DeskAdmission.KeyHeader, Convert.ToBase64String(RandomNumberGenerator.GetBytes(91)));
        client.DefaultRequestHeaders.Add(DeskAdmission.NameHeader, "Front desk");

        // The first request is refused as NotRecognised, yet it registers the desk as Pending and
        // returns the id used for later decisions.
        var first = await client.GetAsync("/locations");
        Assert.Equal(HttpStatusCode.Forbidden, first.StatusCode);
        var refusal = await first.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(DeskStates.NotRecognised, refusal.GetProperty("state").GetString());
        var deskId = refusal.GetProperty("deskId").GetString()!;
        await using (var scope = app.Services.CreateAsyncScope())
        {
            var desk = Assert.Single(await scope.ServiceProvider.GetRequiredService<DeskRegistry>().ListAsync(default));
            Assert.Equal((deskId, "Front desk", DeskStates.Pending), (desk.Id, desk.Name, desk.State));
        }

        // The same key before any decision is answered as awaiting approval.
        Assert.Contains(DeskStates.AwaitingApproval, await (await client.GetAsync("/locations")).Content.ReadAsStringAsync());

        await Decide(app, deskId, DeskStates.Approved);
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/locations")).StatusCode);
        var heartbeat = await client.PostAsync($"/desks/{deskId}/heartbeat", null);
        Assert.Equal(HttpStatusCode.OK, heartbeat.StatusCode);
        // With no seat limit in force, the heartbeat reports NotLimited.
        Assert.Equal(nameof(SeatOutcome.NotLimited), (await heartbeat.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("seat").GetString());

        await Decide(app, deskId, DeskStates.Blocked);
        // Once the desk is blocked, even the heartbeat endpoint refuses it.
        var blocked = await client.PostAsync($"/desks/{deskId}/heartbeat", null);
        Assert.Equal(HttpStatusCode.Forbidden, blocked.StatusCode);
        Assert.Equal(DeskStates.Blocked, (await blocked.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("state").GetString());
    }

    [Fact]
    public async Task With_the_local_desk_edition_no_desk_gate_applies()
    {
        await using var app = await HostAsync(enterprise: false);
        // No desk headers are sent, and the request still passes because the local edition
        // requires no admission.
        Assert.Equal(HttpStatusCode.OK, (await app.GetTestClient().GetAsync("/locations")).StatusCode);
    }
}
