using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Pelveza.Authentication;
using Pelveza.Authorization;
using Pelveza.Authorization.Persistence.Postgres;
using Pelveza.Composition;
using Pelveza.Contracts;
using Pelveza.InstitutionalConfiguration;
using Pelveza.InstitutionalConfiguration.Persistence.Postgres;
using Pelveza.Kernel;
using Pelveza.OperationalHistory;
using Pelveza.Orchestration;
using Pelveza.Persistence;
using Pelveza.Persistence.Postgres;
using Pelveza.PrincipalAdministration;
using Pelveza.PrincipalAdministration.Persistence.Postgres;
using Pelveza.PrincipalCore;
using Pelveza.ReconstitutionAccountability;
using Pelveza.ReconstitutionAccountability.Persistence.Postgres;
using Pelveza.ServiceHost;
using Pelveza.ServiceHost.FirstRun;
using Xunit;

namespace Pelveza.Tests;

/// <summary>
/// A test host outside Development with the host's real registrations for sign-in, first run and the
/// credential acts (as Program.3.cs makes them), its exchange and first-run routes mapped, over an
/// empty, migrated database of its own on PELVEZA_TEST_POSTGRES; dropped afterwards. The installation
/// has enrolled what the establishment service enrols: a bootstrap System Principal, and the Recovery
/// System Principal (the custodian) with its verification key.
/// </summary>
public sealed class SignInHost : IAsyncLifetime
{
    private TestDatabase _database = null!;
    private WebApplication _app = null!;

    public HttpClient Client { get; private set; } = null!;
    public IServiceProvider Services => _app.Services;
    // The two System Principals that the schema records.
    public PrincipalId Bootstrap { get; } = new(Guid.Parse("33333333-3333-3333-3333-333333333333"));
    public PrincipalId Custodian { get; } = new(Guid.Parse("44444444-4444-4444-4444-444444444444"));
    public ECDsa CustodianKey { get; } = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public async Task InitializeAsync()
    {
        _database = await TestDatabase.CreateAsync("signin");
        var connectionString = _database.ConnectionString;

        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { EnvironmentName = "Production" });
        builder.WebHost.UseTestServer();
        var services = builder.Services;
        services.AddSingleton<IClock, SystemClock>();
        services.AddDbContext<PelvezaDbContext>(o => PostgresAuthoritativeStore.ConfigureOptions(o, connectionString));
        services.AddDbContextFactory<PelvezaDbContext>(o => PostgresAuthoritativeStore.ConfigureOptions(o, connectionString), ServiceLifetime.Scoped);
        foreach (var module in PersistenceComposition.Modules())
        {
            services.AddSingleton(module);
        }

        services.AddScoped<IPrincipalDirectory, PostgresPrincipalDirectory>();
        services.AddScoped<IStandingAuthoritySource, PostgresStandingAuthoritySource>();
        services.AddScoped<IConstitutiveAuthoritySource, PostgresConstitutiveAuthoritySource>();
        services.AddScoped<IAuthoritySource, StandingAssignmentAuthority>();
        services.AddScoped<IAuthoritySource, ConstitutiveAuthority>();
        services.AddScoped<IAuthorizationService>(sp => new PolicyAuthorizationService(sp.GetServices<IAuthoritySource>()));
        services.AddScoped<IAuthoritativeStore, PostgresAuthoritativeStore>();
        services.AddScoped<IInstitutionalConfigurationStore, PostgresInstitutionalConfigurationStore>();
        services.AddScoped<IReconstitutionBoundaryStore, PostgresReconstitutionBoundaryStore>();
        services.AddScoped<IPrincipalRegistry, PostgresPrincipalRegistry>();
        services.AddScoped<IPrincipalLifecycleSubjects, PostgresPrincipalLifecycleSubjects>();
        services.AddScoped<IPrincipalAdministrationOrchestrator, PrincipalAdministrationOrchestrator>();
        services.AddScoped<IRecoveryOrchestrator, RecoveryOrchestrator>();
        services.AddScoped<FirstRunReadModel>();
        services.AddSingleton<RecoveryCeremonyTrigger>();
        services.AddSingleton<CredentialCeremonyChannel>();
        services.AddSingleton<CredentialIssuanceCeremonyChannel>();
        services.AddScoped<IPassphraseVerifierStore, PostgresPassphraseVerifierStore>();
        services.AddScoped<IAuthenticator>(sp => new PassphraseAuthenticator(
            sp.GetRequiredService<IPrincipalDirectory>(), sp.GetRequiredService<IPassphraseVerifierStore>()));
        services.AddScoped<ISystemKeyStore, PostgresSystemKeyStore>();
        services.AddSingleton<SystemChallengeIssuer>();
        services.AddScoped<SystemKeyAuthenticator>(sp => new SystemKeyAuthenticator(
            sp.GetRequiredService<IPrincipalDirectory>(), sp.GetRequiredService<ISystemKeyStore>(),
            sp.GetRequiredService<SystemChallengeIssuer>()));
        services.AddSingleton<ContextEnvelopeProtector>();
        services.AddScoped<CredentialReset>();
        services.AddScoped<CredentialRevocation>();
        services.AddScoped<ICredentialLifecycleAdministrationOrchestrator, CredentialLifecycleAdministrationOrchestrator>();
        services.AddScoped<IContextTerminationSource, PostgresCredentialContinuationSource>();
        services.AddScoped<ProtectedAccessReevaluation>(sp => new ProtectedAccessReevaluation(
            sp.GetRequiredService<ContextEnvelopeProtector>(), ProductionAccessPolicy.Policy,
            sp.GetRequiredService<IPrincipalDirectory>(), sp.GetRequiredService<IContextTerminationSource>()));

        _app = builder.Build();
        _app.MapAuthenticationExchange();
        _app.MapSystemChallenge();
        _app.MapRelinquish();
        _app.MapFirstRun();
        await _app.StartAsync();
        Client = _app.GetTestClient();

        using var scope = Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<PelvezaDbContext>();
        await db.Database.MigrateAsync();

        var enrolled = await new SystemKeyBootstrap(
                scope.ServiceProvider.GetRequiredService<IPrincipalDirectory>(),
                scope.ServiceProvider.GetRequiredService<ISystemKeyStore>(),
                scope.ServiceProvider.GetRequiredService<IAuthoritativeStore>())
            .EstablishAsync(Bootstrap, Custodian, CustodianKey.ExportSubjectPublicKeyInfo(), DateTimeOffset.UtcNow);
        Assert.Equal(SystemKeyOutcomeKind.Established, enrolled.Kind);
    }

    public async Task DisposeAsync()
    {
        await _app.DisposeAsync();
        CustodianKey.Dispose();
        await _database.DisposeAsync();
    }

    /// <summary>
    /// A Human Principal holding <paramref name="acts"/> by standing assignment and, unless the
    /// passphrase is null, its initial credential, each through the store as the owning acts write them.
    /// </summary>
    public async Task<PrincipalId> HumanAsync(string name, string? passphrase, params OperationName[] acts)
    {
        using var scope = Services.CreateScope();
        var sp = scope.ServiceProvider;
        var human = new Principal(PrincipalId.New(), PrincipalCategory.Human, name, PrincipalRecognition.Active);
        var effects = new List<StateEffect> { new EstablishPrincipalEffect(human) };
        effects.AddRange(acts.Select(a => new AssignStandingAuthorityEffect(human.Id.Value, a.Value, null)));
        var accepted = await sp.GetRequiredService<IAuthoritativeStore>().AcceptAsync(new DurableOutcome(
            effects, [Occurrence.Create("PrincipalEstablished", Bootstrap, DateTimeOffset.UtcNow, human.Id.ToString(), name)]));
        Assert.Equal(AcceptanceStatus.Accepted, accepted.Status);
        if (passphrase is not null)
        {
            var credential = await new InitialCredentialBootstrap(
                    sp.GetRequiredService<IPrincipalDirectory>(), sp.GetRequiredService<IPassphraseVerifierStore>(),
                    sp.GetRequiredService<IAuthoritativeStore>())
                .EstablishAsync(Bootstrap, human.Id, passphrase, DateTimeOffset.UtcNow);
            Assert.Equal(InitialCredentialOutcomeKind.Established, credential.Kind);
        }

        return human.Id;
    }

    /// <summary>Signs in by passphrase; the context cookie's value when one was set.</summary>
    public async Task<(HttpStatusCode Status, string? Cookie)> SignInAsync(PrincipalId principal, string passphrase) =>
        Read(await Client.PostAsJsonAsync(AuthenticationExchange.PassphraseRoute,
            new AuthenticationExchange.PassphraseSignInRequest(principal.Value, passphrase)));

    /// <summary>Answers the system-key challenge for the principal, signing with <paramref name="key"/>.</summary>
    public async Task<(HttpStatusCode Status, string? Cookie)> SystemSignInAsync(PrincipalId principal, ECDsa key)
    {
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
        var prefix = EdgeAuthentication.ContextCookie + "=";
        var cookie = response.Headers.TryGetValues("Set-Cookie", out var values)
            ? values.Where(v => v.StartsWith(prefix, StringComparison.Ordinal))
                .Select(v => v[prefix.Length..].Split(';')[0]).FirstOrDefault()
            : null;
        return (response.StatusCode, cookie);
    }
}

public sealed class SignInTests(SignInHost host) : IClassFixture<SignInHost>
{
    private const string Passphrase = "correct horse battery";

    [Fact]
    public async Task The_right_passphrase_gives_the_context_cookie_and_a_wrong_one_is_refused()
    {
        var person = await host.HumanAsync("Ada Reader", Passphrase);

        var (status, cookie) = await host.SignInAsync(person, Passphrase);
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal(person, host.Evaluate(cookie).Actor?.Principal);

        var (refused, none) = await host.SignInAsync(person, "wrong horse battery");
        Assert.Equal(HttpStatusCode.Unauthorized, refused);
        Assert.Null(none);
        Assert.Equal(ReevaluationRefusal.ContextNotAuthentic, host.Evaluate(cookie + "x").Refusal);
    }

    [Fact]
    public async Task A_relinquished_or_retired_principals_cookie_is_refused_afterwards()
    {
        var administrator = await host.HumanAsync("Grace Admin", Passphrase, PrincipalAdministrationActs.Retire);
        var person = await host.HumanAsync("Bo Reader", Passphrase);
        var (_, relinquished) = await host.SignInAsync(person, Passphrase);

        var request = new HttpRequestMessage(HttpMethod.Post, AuthenticationExchange.RelinquishRoute);
        request.Headers.Add("Cookie", $"{EdgeAuthentication.ContextCookie}={relinquished}");
        Assert.Equal(HttpStatusCode.NoContent, (await host.Client.SendAsync(request)).StatusCode);
        Assert.Equal(ReevaluationRefusal.ContextTerminated, host.Evaluate(relinquished).Refusal);

        var (_, later) = await host.SignInAsync(person, Passphrase);
        Assert.NotNull(host.Evaluate(later).Actor);
        var (_, adminCookie) = await host.SignInAsync(administrator, Passphrase);
        var retired = await host.WithAsync(async sp =>
        {
            var subject = await sp.GetRequiredService<IPrincipalLifecycleSubjects>().FindAsync(person);
            return await sp.GetRequiredService<IPrincipalAdministrationOrchestrator>().RetirePrincipalAsync(
                host.Evaluate(adminCookie).Actor!, new RetirePrincipalRequest(person.Value, subject!.Version.Value));
        });
        Assert.Equal("Accepted", retired.Status);
        Assert.Equal(ReevaluationRefusal.EstablishmentConditionsNoLongerHold, host.Evaluate(later).Refusal);
    }

    [Fact]
    public async Task The_system_key_challenge_signs_in_the_custodian_and_refuses_another_key()
    {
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
        var administrator = await host.HumanAsync("Lin Admin", Passphrase,
            CredentialLifecycleActs.Issue, CredentialLifecycleActs.Reset, CredentialLifecycleActs.Revoke);
        var person = await host.HumanAsync("Cy Reader", passphrase: null);
        var admin = host.Evaluate((await host.SignInAsync(administrator, Passphrase)).Cookie).Actor!;
        var channel = host.Services.GetRequiredService<CredentialIssuanceCeremonyChannel>();

        var issued = await channel.IssueAsync(admin.Principal.Value, person.Value, Passphrase);
        Assert.Equal(CredentialIssuanceCeremonyChannel.ChannelStatus.Issued, issued.Status);
        var (_, personCookie) = await host.SignInAsync(person, Passphrase);
        var self = host.Evaluate(personCookie).Actor!;
        Assert.Equal(CredentialIssuanceCeremonyChannel.ChannelStatus.Refused,
            (await channel.IssueAsync(admin.Principal.Value, person.Value, Passphrase)).Status);
        Assert.Equal(CredentialIssuanceCeremonyChannel.ChannelStatus.Unauthorized,
            (await channel.IssueAsync(person.Value, person.Value, Passphrase)).Status);

        var reset = await host.WithAsync(sp => sp.GetRequiredService<ICredentialLifecycleAdministrationOrchestrator>()
            .ResetHumanCredentialAsync(admin, new ResetHumanCredentialRequest(person.Value, "a brand new passphrase", "SecretLost")));
        Assert.Equal("Accepted", reset.Status);
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.SignInAsync(person, Passphrase)).Status);
        Assert.Equal(HttpStatusCode.OK, (await host.SignInAsync(person, "a brand new passphrase")).Status);

        var lifecycle = host.Services.CreateScope().ServiceProvider.GetRequiredService<ICredentialLifecycleAdministrationOrchestrator>();
        Assert.Equal("Unauthorized", (await lifecycle.RevokeHumanCredentialAsync(self, new RevokeHumanCredentialRequest(person.Value, "left"))).Status);
        var revoked = await lifecycle.RevokeHumanCredentialAsync(admin, new RevokeHumanCredentialRequest(person.Value, "Left the institution."));
        Assert.Equal("Accepted", revoked.Status);
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.SignInAsync(person, "a brand new passphrase")).Status);
        Assert.Null(host.Evaluate(personCookie).Actor);
    }
}
