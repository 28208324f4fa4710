/*
 * Drives the host started in Production through passphrase and system-key sign-in, credential
 * issue, reset and revocation, retirement and recovery. ProductionHost is one class fixture shared
 * by every test in SignInTests: it configures the host, enrols the custodian's public key before
 * any test runs, and stands up the first administrator once, on first request, by calling the
 * first-run route handlers directly because the write gate refuses them over HTTP. Tests then make
 * humans through the orchestrators, each in its own service scope, sign in over HTTP, take the
 * context cookie from Set-Cookie and judge it with Evaluate. Principals and contexts made by one
 * test stay in the database for the later ones.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Pelveza.Authentication;
using Pelveza.Composition;
using Pelveza.Contracts;
using Pelveza.Deployment;
using Pelveza.Establishment;
using Pelveza.InstallationModel;
using Pelveza.Kernel;
using Pelveza.Orchestration;
using Pelveza.Persistence.Postgres;
using Pelveza.PrincipalAdministration;
using Pelveza.PrincipalCore;
using Pelveza.ProvenanceStore;
using Pelveza.ServiceHost;
using Pelveza.ServiceHost.FirstRun;
using Xunit;

namespace Pelveza.Tests;

/// <summary>
/// The host as its Program.cs starts it outside Development (Production), over a database provisioned with
/// Pelveza.PostgresBootstrap's roles and migrated by Pelveza.DatabaseMigrator, connected as pelveza_app, with this run's serving certificate admitted as
/// <see cref="HostUnderTest"/> admits it. The test inserts no principal: the schema records the bootstrap and
/// the Recovery System Principal, and everyone else comes from the first run and its administrator. The
/// licensing write gate refuses every write here; what lies behind it is reached through the host's own
/// registrations: the routes as mapped (<see cref="BehindTheGateAsync{T}"/>), channels and orchestrators.
/// </summary>
public sealed class ProductionHost : IAsyncLifetime
{
    /// <summary>
    /// The first administrator's passphrase and the one HumanAsync issues; SignInTests reuses it
    /// through its own constant.
    /// </summary>
    public const string Passphrase = "correct horse battery";

    /// <summary>
    /// One database for the fixture's lifetime, connected to as pelveza_app and disposed in
    /// DisposeAsync.
    /// </summary>
    readonly ProvisionedDatabase _database = ProvisionedDatabase.Migrated("signin");
    /// <summary>
    /// Field initializers run before the constructor body, so this folder exists when the factory's
    /// settings point the evidence directory, backup schedule and deployment descriptor into it; it
    /// is deleted recursively on dispose.
    /// </summary>
    readonly string _folder = Directory.CreateTempSubdirectory("pelveza-signin-").FullName;
    /// <summary>
    /// Its Subject becomes MachineTrust:Certificate:Subject, and the host is told to look in the My
    /// store of CurrentUser.
    /// </summary>
    readonly AdmittedCertificate _certificate = new("signin");
    /// <summary>
    /// Null until AdministratorAsync first completes; every later call gets this same actor.
    /// </summary>
    EstablishedActor? _administrator;

    public ProductionHost()
    {
        // The Production environment makes the host start as it does outside Development. The
        // monitoring limits are 64 MiB (67108864 = 64 × 1024 × 1024 bytes) and 100000 active
        // records.
        Factory = new WebApplicationFactory<Program>().WithWebHostBuilder(web => web
            .UseEnvironment("Production")
            .UseSetting("ConnectionStrings:Authoritative", _database.ConnectionString("pelveza_app"))
            .UseSetting("Monitoring:EvidenceDirectory", EvidenceDirectory)
            .UseSetting("Monitoring:MaxActiveBytes", "67108864")
            .UseSetting("Monitoring:MaxActiveRecords", "100000")
            .UseSetting("Backup:Directory", Path.Combine(_folder, "schedule"))
            .UseSetting("MachineTrust:Certificate:Subject", _certificate.Subject)
            .UseSetting("MachineTrust:Certificate:Store", "My")
            .UseSetting("MachineTrust:Certificate:Location", "CurrentUser"));
        // With HandleCookies off the client never replays a cookie by itself: Read pulls the
        // context cookie from Set-Cookie and each test that needs it adds the Cookie header by
        // hand.
        Client = Factory.CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri("https://localhost"), HandleCookies = false });
    }

    public WebApplicationFactory<Program> Factory { get; }
    public HttpClient Client { get; }
    public IServiceProvider Services => Factory.Services;
    internal ProvisionedDatabase Database => _database;
    public string EvidenceDirectory => Path.Combine(_folder, "evidence");
    // The two System Principals that the schema records.
    public PrincipalId Bootstrap { get; } = new(Guid.Parse("33333333-3333-3333-3333-333333333333"));
    public PrincipalId Custodian { get; } = new(Guid.Parse("44444444-4444-4444-4444-444444444444"));
    /// <summary>
    /// A fresh P-256 key per fixture; its public half is enrolled in InitializeAsync, and
    /// SystemSignInAsync signs challenges with it or with any other key a test passes.
    /// </summary>
    public ECDsa CustodianKey { get; } = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>
    /// xUnit awaits this before the fixture's first test, so the custodian's key is recorded before
    /// any system sign-in is tried.
    /// </summary>
    public Task InitializeAsync() => EnrolCustodianKeyAsync();

    /// <summary>
    /// The custodian's verification key, recorded as the establishment's EnrolRecoveryKey records it (Establishment's
    /// RecoveryKeyConvergence, after the Windows-only key generation) over this deployment's descriptor.
    /// </summary>
    async Task EnrolCustodianKeyAsync()
    {
        // The descriptor names the database's host, port and name, plus the cluster's system
        // identifier read from pg_control_system() over the application role's connection.
        var descriptor = Path.Combine(_folder, "deployment.json");
        DeploymentDescriptor.WriteAtomic(new DeploymentDescriptor(_database.Host, _database.Port, _database.Name,
            _database.Scalar<string>("pelveza_app", "select system_identifier::text from pg_control_system()")), descriptor);
        // The key is recorded in SubjectPublicKeyInfo form; a failure fails the fixture with the
        // result's Detail as the message.
        var recorded = await new RecoveryKeyConvergence(descriptor).RecordAsync(CustodianKey.ExportSubjectPublicKeyInfo());
        Assert.True(recorded.Succeeded, recorded.Detail);
    }

    /// <summary>
    /// The client and factory go first, so the host is disposed before its database, certificate
    /// and folder are removed.
    /// </summary>
    public Task DisposeAsync()
    {
        Client.Dispose();
        Factory.Dispose();
        CustodianKey.Dispose();
        _database.Dispose();
        _certificate.Dispose();
        Directory.Delete(_folder, recursive: true);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Runs a POST route's own handler, as the host's Program.cs mapped it, in a scope of the host's services; over
    /// HTTP the licensing write gate refuses it before the handler runs.
    /// </summary>
    public async Task<T> BehindTheGateAsync<T>(string route, object body)
    {
        // Single throws unless exactly one endpoint has this raw route pattern and accepts POST.
        var endpoint = Services.GetRequiredService<EndpointDataSource>().Endpoints.OfType<RouteEndpoint>()
            .Single(e => e.RoutePattern.RawText == route && e.Metadata.GetMetadata<IHttpMethodMetadata>()!.HttpMethods.Contains("POST"));
        await using var scope = Services.CreateAsyncScope();
        // RequestServices comes from a fresh async scope, so the handler resolves scoped services
        // as it would within one request, and they are disposed with the scope.
        var http = new DefaultHttpContext { RequestServices = scope.ServiceProvider };
        // Minimal API body binding checks this feature before reading the body; a context built by
        // hand has no Content-Length, and HasBody reports that a body may be present.
        http.Features.Set<IHttpRequestBodyDetectionFeature>(new HasBody());
        http.Request.Method = "POST";
        http.Request.ContentType = "application/json";
        // Web options give camelCase names, matching how the host binds JSON.
        http.Request.Body = new MemoryStream(JsonSerializer.SerializeToUtf8Bytes(body, JsonSerializerOptions.Web));
        http.Response.Body = new MemoryStream();
        // Calling the endpoint's delegate skips the middleware pipeline, so neither the licensing
        // write gate nor edge authentication runs.
        await endpoint.RequestDelegate!(http);
        // The handler leaves the stream at its end; rewinding lets the reply be read back.
        http.Response.Body.Position = 0;
        return (await JsonSerializer.DeserializeAsync<T>(http.Response.Body, JsonSerializerOptions.Web))!;
    }

    /// <summary>
    /// The first administrator, stood up by the first run (as FirstRunTests walks it) with
    /// <see cref="Passphrase"/>, signed in and holding every administrator act.
    /// </summary>
    public async Task<EstablishedActor> AdministratorAsync()
    {
        // The first call establishes the administrator, issues its credential, signs it in over
        // HTTP and turns the cookie into an actor through Evaluate. Only then does it self-assign
        // every administrator act; the order matters, because each step uses what the one before
        // it made.
        if (_administrator is null)
        {
            var established = await BehindTheGateAsync<EstablishAdministratorResponse>(
                FirstRunEndpoints.AdministratorRoute, new EstablishAdministratorRequest("Ada Founder"));
            await BehindTheGateAsync<EstablishCredentialResponse>(FirstRunEndpoints.CredentialRoute, new EstablishCredentialRequest(Passphrase));
            _administrator = Evaluate((await SignInAsync(new PrincipalId(established.AdministratorPrincipalId!.Value), Passphrase)).Cookie).Actor!;
            Assert.Equal("Accepted", (await WithAsync(sp => sp.GetRequiredService<IAuthorizationPolicyAdministrationOrchestrator>()
                .SelfAssignAllAdministratorAuthorityAsync(_administrator))).Status);
        }

        return _administrator;
    }

    /// <summary>
    /// A Human Principal established by the administrator, holding <paramref name="acts"/> and, unless the
    /// passphrase is null, the credential the administrator issues it.
    /// </summary>
    public async Task<PrincipalId> HumanAsync(string name, string? passphrase, params OperationName[] acts)
    {
        // Ensures the administrator exists first, since every act below is made in its name.
        var administrator = await AdministratorAsync();
        var id = Guid.NewGuid();
        // The establishment and each standing authority share one scope; the lambda returns the id
        // only because WithAsync needs a result.
        await WithAsync(async sp =>
        {
            Assert.Equal("Accepted", (await sp.GetRequiredService<IPrincipalAdministrationOrchestrator>().EstablishPrincipalAsync(
                administrator, new EstablishPrincipalRequest(id, name, "Human", "Active"))).Status);
            foreach (var act in acts)
            {
                // One assignment per act, each one expected to be Accepted; with no acts the
                // principal holds none.
                Assert.Equal("Accepted", (await sp.GetRequiredService<IAuthorizationPolicyAdministrationOrchestrator>().AssignStandingAuthorityAsync(
                    administrator, new AssignStandingAuthorityRequest(id, act.Value, null))).Status);
            }
            return id;
        });
        // A null passphrase leaves the principal with no credential, so a test can issue one
        // itself.
        if (passphrase is not null)
        {
            Assert.Equal(CredentialIssuanceCeremonyChannel.ChannelStatus.Issued, (await Services.GetRequiredService<CredentialIssuanceCeremonyChannel>()
                .IssueAsync(administrator.Principal.Value, id, passphrase)).Status);
        }

        return new PrincipalId(id);
    }

    /// <summary>Signs in by passphrase; the context cookie's value when one was set.</summary>
    public async Task<(HttpStatusCode Status, string? Cookie)> SignInAsync(PrincipalId principal, string passphrase) =>
        Read(await Client.PostAsJsonAsync(AuthenticationExchange.PassphraseRoute,
            new AuthenticationExchange.PassphraseSignInRequest(principal.Value, passphrase)));

    /// <summary>Answers the system-key challenge for the principal, signing with <paramref name="key"/>.</summary>
    public async Task<(HttpStatusCode Status, string? Cookie)> SystemSignInAsync(PrincipalId principal, ECDsa key)
    {
        // Two round trips: the first returns a challenge id and base64 challenge, and the second
        // sends back a SHA-256 ECDSA signature over the decoded bytes.
        var issued = await Client.PostAsJsonAsync(AuthenticationExchange.SystemChallengeRoute,
            new AuthenticationExchange.SystemChallengeRequest(principal.Value));
        var challenge = (await issued.Content.ReadFromJsonAsync<AuthenticationExchange.SystemChallengeResponse>())!;
        var signature = key.SignData(Convert.FromBase64String(challenge.Challenge), HashAlgorithmName.SHA256);
        return Read(await Client.PostAsJsonAsync(AuthenticationExchange.SystemProofRoute,
            new AuthenticationExchange.SystemProofRequest(principal.Value, challenge.ChallengeId, Convert.ToBase64String(signature))));
    }

    /// <summary>The context's re-evaluation now, as every protected request makes it.</summary>
    public ReevaluationOutcome Evaluate(string? cookie)
    {
        // A new scope per call, so each evaluation resolves its own ProtectedAccessReevaluation at
        // the current UTC time.
        using var scope = Services.CreateScope();
        return scope.ServiceProvider.GetRequiredService<ProtectedAccessReevaluation>().Evaluate(cookie, DateTimeOffset.UtcNow);
    }

    public async Task<T> WithAsync<T>(Func<IServiceProvider, Task<T>> act)
    {
        using var scope = Services.CreateScope();
        return await act(scope.ServiceProvider);
    }

    private static (HttpStatusCode, string?) Read(HttpResponseMessage response)
    {
        // Only a header that starts with the context cookie's name counts; from "name=abc; Path=/"
        // the value is "abc". With no Set-Cookie header or no match, the cookie is null.
        var prefix = EdgeAuthentication.ContextCookie + "=";
        var cookie = response.Headers.TryGetValues("Set-Cookie", out var values)
            ? values.Where(v => v.StartsWith(prefix, StringComparison.Ordinal))
                .Select(v => v[prefix.Length..].Split(';')[0]).FirstOrDefault()
            : null;
        return (response.StatusCode, cookie);
    }

    sealed class HasBody : IHttpRequestBodyDetectionFeature
    {
        public bool CanHaveBody => true;
    }
}

/// <summary>
/// Sharing the ProvisionedDatabase collection makes xUnit run these tests one after another with
/// the other tests in that collection.
/// </summary>
[Collection(ProvisionedDatabase.Collection)]
public sealed class SignInTests(ProductionHost host) : IClassFixture<ProductionHost>
{
    private const string Passphrase = ProductionHost.Passphrase;

    [Fact]
    public async Task The_right_passphrase_gives_the_context_cookie_and_a_wrong_one_is_refused()
    {
        // The first HumanAsync in a run also stands up the administrator.
        var person = await host.HumanAsync("Ada Reader", Passphrase);

        var (status, cookie) = await host.SignInAsync(person, Passphrase);
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal(person, host.Evaluate(cookie).Actor?.Principal);

        var (refused, none) = await host.SignInAsync(person, "wrong horse battery");
        Assert.Equal(HttpStatusCode.Unauthorized, refused);
        Assert.Null(none);
        // Changing the cookie by one trailing character makes it not authentic, while the
        // unaltered cookie was accepted above.
        Assert.Equal(ReevaluationRefusal.ContextNotAuthentic, host.Evaluate(cookie + "x").Refusal);

        // The backup schedule is set only by a signed-in actor.
        var schedule = new { cadence = "Off" };
        // The same body is refused without a cookie and accepted once the context cookie is
        // attached.
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.Client.PostAsJsonAsync("/backup/schedule", schedule)).StatusCode);
        var signedIn = new HttpRequestMessage(HttpMethod.Post, "/backup/schedule") { Content = JsonContent.Create(schedule) };
        signedIn.Headers.Add("Cookie", $"{EdgeAuthentication.ContextCookie}={cookie}");
        Assert.Equal(HttpStatusCode.OK, (await host.Client.SendAsync(signedIn)).StatusCode);
    }

    [Fact]
    public async Task A_relinquished_or_retired_principals_cookie_is_refused_afterwards()
    {
        var administrator = await host.AdministratorAsync();
        var person = await host.HumanAsync("Bo Reader", Passphrase);
        // Relinquishing ends only this context; the sign-in afterwards still yields an actor.
        var (_, relinquished) = await host.SignInAsync(person, Passphrase);

        var request = new HttpRequestMessage(HttpMethod.Post, AuthenticationExchange.RelinquishRoute);
        request.Headers.Add("Cookie", $"{EdgeAuthentication.ContextCookie}={relinquished}");
        Assert.Equal(HttpStatusCode.NoContent, (await host.Client.SendAsync(request)).StatusCode);
        Assert.Equal(ReevaluationRefusal.ContextTerminated, host.Evaluate(relinquished).Refusal);

        var (_, later) = await host.SignInAsync(person, Passphrase);
        Assert.NotNull(host.Evaluate(later).Actor);
        var retired = await host.WithAsync(async sp =>
        {
            // Retirement needs the subject's current version, read just before it.
            var subject = await sp.GetRequiredService<IPrincipalLifecycleSubjects>().FindAsync(person);
            return await sp.GetRequiredService<IPrincipalAdministrationOrchestrator>().RetirePrincipalAsync(
                administrator, new RetirePrincipalRequest(person.Value, subject!.Version.Value));
        });
        Assert.Equal("Accepted", retired.Status);
        // The cookie that was valid before retirement is refused once the principal is retired.
        Assert.Equal(ReevaluationRefusal.EstablishmentConditionsNoLongerHold, host.Evaluate(later).Refusal);
    }

    [Fact]
    public async Task The_system_key_challenge_signs_in_the_custodian_and_refuses_another_key()
    {
        // The enrolled key signs in the custodian; a freshly made key is refused and gets no
        // cookie.
        var (status, cookie) = await host.SystemSignInAsync(host.Custodian, host.CustodianKey);
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal(host.Custodian, host.Evaluate(cookie).Actor?.Principal);

        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var (refused, none) = await host.SystemSignInAsync(host.Custodian, other);
        Assert.Equal(HttpStatusCode.Unauthorized, refused);
        Assert.Null(none);
    }

    [Fact]
    public async Task A_human_credential_is_issued_reset_and_revoked_by_an_authorized_administrator_only()
    {
        var admin = await host.AdministratorAsync();
        var person = await host.HumanAsync("Cy Reader", passphrase: null);
        var channel = host.Services.GetRequiredService<CredentialIssuanceCeremonyChannel>();

        // HumanAsync was given no passphrase, so this first issue succeeds; a second issue for the
        // same principal is Refused, and a principal issuing to itself is Unauthorized.
        var issued = await channel.IssueAsync(admin.Principal.Value, person.Value, Passphrase);
        Assert.Equal(CredentialIssuanceCeremonyChannel.ChannelStatus.Issued, issued.Status);
        var (_, personCookie) = await host.SignInAsync(person, Passphrase);
        // The person's own actor, used below to show that self-revocation is Unauthorized.
        var self = host.Evaluate(personCookie).Actor!;
        Assert.Equal(CredentialIssuanceCeremonyChannel.ChannelStatus.Refused,
            (await channel.IssueAsync(admin.Principal.Value, person.Value, Passphrase)).Status);
        Assert.Equal(CredentialIssuanceCeremonyChannel.ChannelStatus.Unauthorized,
            (await channel.IssueAsync(person.Value, person.Value, Passphrase)).Status);

        // After the reset the old passphrase is refused and the new one signs in.
        var reset = await host.WithAsync(sp => sp.GetRequiredService<ICredentialLifecycleAdministrationOrchestrator>()
            .ResetHumanCredentialAsync(admin, new ResetHumanCredentialRequest(person.Value, "a brand new passphrase", "SecretLost")));
        Assert.Equal("Accepted", reset.Status);
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.SignInAsync(person, Passphrase)).Status);
        Assert.Equal(HttpStatusCode.OK, (await host.SignInAsync(person, "a brand new passphrase")).Status);

        var lifecycle = host.Services.CreateScope().ServiceProvider.GetRequiredService<ICredentialLifecycleAdministrationOrchestrator>();
        Assert.Equal("Unauthorized", (await lifecycle.RevokeHumanCredentialAsync(self, new RevokeHumanCredentialRequest(person.Value, "left"))).Status);
        // After revocation the latest passphrase no longer signs in, and the context cookie from
        // before it no longer yields an actor.
        var revoked = await lifecycle.RevokeHumanCredentialAsync(admin, new RevokeHumanCredentialRequest(person.Value, "Left the institution."));
        Assert.Equal("Accepted", revoked.Status);
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.SignInAsync(person, "a brand new passphrase")).Status);
        Assert.Null(host.Evaluate(personCookie).Actor);
    }

    [Fact]
    public async Task The_custodian_recovers_institutional_administration_while_unbound_and_no_one_else_may()
    {
        // The custodian's actor comes from the system-key sign-in; the administrator is refused
        // the same recovery request.
        var custodian = host.Evaluate((await host.SystemSignInAsync(host.Custodian, host.CustodianKey)).Cookie).Actor!;
        var administrator = await host.AdministratorAsync();
        var recovered = Guid.NewGuid();

        var refused = await host.WithAsync(sp => sp.GetRequiredService<IRecoveryOrchestrator>()
            .RecoverInstitutionalAdministrationAsync(administrator, new RecoverInstitutionalAdministrationRequest(recovered, "Recovered Admin")));
        Assert.Equal("Unauthorized", refused.Status);

        var accepted = await host.WithAsync(sp => sp.GetRequiredService<IRecoveryOrchestrator>()
            .RecoverInstitutionalAdministrationAsync(custodian, new RecoverInstitutionalAdministrationRequest(recovered, "Recovered Admin")));
        // The recovered principal is created with the requested id, and the directory's entry for
        // it is then allowed the Assign act.
        Assert.Equal(("Accepted", (Guid?)recovered), (accepted.Status, accepted.RecoveredPrincipalId));
        Assert.True(await host.WithAsync(sp => Task.FromResult(sp.GetRequiredService<Pelveza.Authorization.IAuthorizationService>()
            .Authorize(sp.GetRequiredService<IPrincipalDirectory>().Resolve(new PrincipalId(recovered))!, Pelveza.Authorization.AuthorizationPolicyActs.Assign).Allowed)));
    }
}
