using System.Runtime.ExceptionServices;
using Pelveza.Acquisitions;
using Pelveza.Acquisitions.Persistence.Postgres;
using Pelveza.Authentication;
using Pelveza.Authorization;
using Pelveza.Authorization.Persistence.Postgres;
using Pelveza.Circulation;
using Pelveza.Circulation.Persistence.Postgres;
using Pelveza.Contracts;
using Pelveza.Deployment;
using Pelveza.DomainCore;
using Pelveza.InstitutionalConfiguration;
using Pelveza.InstitutionalConfiguration.Persistence.Postgres;
using Pelveza.Kernel;
using Pelveza.Orchestration;
using Pelveza.Persistence;
using Pelveza.Persistence.Postgres;
using Pelveza.PrincipalAdministration;
using Pelveza.PrincipalAdministration.Persistence.Postgres;
using Pelveza.PrincipalCore;
using Pelveza.ReconstitutionAccountability;
using Pelveza.ReconstitutionAccountability.Persistence.Postgres;
using Pelveza.Composition;
using Pelveza.Licensing;
using Pelveza.ServiceHost;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.EntityFrameworkCore;
using Pelveza.ServiceHost.Desks;
using Microsoft.Extensions.Configuration.Json;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Options;

// A console host may drive a single Public workflow from the operational
// command surface as a diagnostic/test utility. The Development fixture and
// the unauthenticated sign-in mint are confined to IsDevelopment() regardless
// of Environment string, and the /operations/* surface below is unreachable
// without an authenticated local actor.
var builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
    Args = args,
    ContentRootPath = AppContext.BaseDirectory,
});

// appsettings.Local.json holds the per-machine authority and monitoring values
// filled in by the installer, so the shared appsettings.json never carries this
// installation's identity. The file sits next to the executable, which is not
// the ASP.NET default location, so it is added explicitly. It is added before
// the environment variables so an explicit PELVEZA_-prefixed variable still
// takes precedence, which is what an operator override needs. Optional, because
// a machine provisioned before the installer wrote it must still start.
var localConfiguration = new JsonConfigurationSource
{
    Path = "appsettings.Local.json",
    Optional = true,
    ReloadOnChange = false,
};
// Resolved before insertion so the source carries a file provider where its path allows one.
// Otherwise the builder's own provider applies, and it is rooted at the content root set above,
// which is the executable's directory.
localConfiguration.ResolveFileProvider();

// This is the live source list, not a copy. Inserting into it changes the precedence of every
// later lookup, so the insertion must happen before anything reads configuration, and the
// connection string is read immediately after this.
var sources = builder.Configuration.Sources;
// Insert directly after the last JSON source, so the local file outranks the
// shared defaults and stays ahead of environment variables, which are
// registered last. With no JSON source at all it is appended.
var lastJsonSourceIndex = sources
    .Select((source, index) => (source, index))
    .Where(x => x.source is JsonConfigurationSource)
    .Select(x => (int?)x.index)
    .LastOrDefault();
// Insertion point worked through: with sources [memory, appsettings.json at 1,
// appsettings.Development.json at 2, environment variables at 3], the last JSON index is 2, so the
// local file goes in at 3 and the environment variables move to 4. Later sources override earlier
// ones, so the local file outranks both shared JSON files and is still outranked by environment
// variables. With no JSON source, LastOrDefault yields null and the file is appended at the end.
sources.Insert(lastJsonSourceIndex is { } position ? position + 1 : sources.Count, localConfiguration);

// A configured Authoritative connection string wins; otherwise the governed
// deployment descriptor supplies one.
var connectionString = builder.Configuration.GetConnectionString("Authoritative");
// An empty string or a whitespace-only value is treated the same as an absent one and falls
// through to the descriptor.
if (string.IsNullOrWhiteSpace(connectionString))
{
    // The machine has no database and no resolvable descriptor. That is not
    // allowed to become an endless retry of a connection that cannot succeed,
    // and it is not allowed to fall through to a quiet request failure either.
    // It ends the service as NOT READY, with the next action an administrator
    // actually has.
    var resolution = DeploymentResolver.ResolveVerified("pelveza_app", path: null);
    if (resolution.Deployment is null)
    {
        // The resolver's own refusal text is preferred, because it names the administrator's next
        // action. The fixed message below is used only when no refusal text is given.
        throw new InvalidOperationException(
            resolution.Refusal
            ?? "The governed deployment descriptor could not be resolved, and no Authoritative connection string is configured. This host has no database to serve.");
    }

    // The descriptor-derived string is for the "pelveza_app" role, the same role the resolver was
    // asked to verify. The least-privilege check below then runs against this string as well.
    connectionString = ClusterIdentity.ConnectionStringFor(resolution.Deployment.Descriptor, "pelveza_app");
}

// An elevated credential is a standing exposure: a fault in this process would
// hold the same privilege. Least privilege is not guidance, it is a precondition
// to start.
ConnectionRoleGuard.RequireLeastPrivilege(connectionString);

builder.Services.AddSingleton<IClock, SystemClock>();
// AddDbContext registers the context as Scoped, so each request gets its own context over the one
// resolved connection string.
builder.Services.AddDbContext<PelvezaDbContext>(options => PostgresAuthoritativeStore.ConfigureOptions(options, connectionString));

// The replication layer opens its own connections rather than borrowing the
// authoritative one, so the two are never entangled.
builder.Services.AddDbContextFactory<PelvezaDbContext>(options => PostgresAuthoritativeStore.ConfigureOptions(options, connectionString), ServiceLifetime.Scoped);

builder.Services.AddScoped<IPrincipalDirectory, PostgresPrincipalDirectory>();
builder.Services.AddScoped<IStandingAuthoritySource, PostgresStandingAuthoritySource>();
builder.Services.AddScoped<IConstitutiveAuthoritySource, PostgresConstitutiveAuthoritySource>();
// Each authority contributes as its own source evaluated independently; the
// seam is never widened into a support API. The constitutive authority is the
// single evaluator of constitutional acts: it holds only a PRE-binding
// custodian's constitutional act, and under an established binding it converges.
builder.Services.AddScoped<IAuthoritySource, StandingAssignmentAuthority>();
builder.Services.AddScoped<IAuthoritySource, ConstitutiveAuthority>();
// GetServices returns the IAuthoritySource registrations in the order they were added above.
// Reordering those two lines changes the order in which PolicyAuthorizationService receives its
// sources.
builder.Services.AddScoped<IAuthorizationService>(sp =>
    new PolicyAuthorizationService(sp.GetServices<IAuthoritySource>()));
builder.Services.AddScoped<IAuthoritativeStore, PostgresAuthoritativeStore>();
builder.Services.AddScoped<IApplicationOrchestrator, ApplicationOrchestrator>();

// Registered per module — never one shared instance — so the host's migration
// ordering mirrors the staircase exactly. The order below is invariant on the
// current head and may not be reordered or de-duplicated.
foreach (var module in PersistenceComposition.Modules())
{
    // The generic parameter is inferred from the static element type of Modules(), so every module
    // is registered under one service type. Resolving an enumerable of that type returns them in
    // this registration order, which is the migration order.
    builder.Services.AddSingleton(module);
}

// The Acquisitions declared-state records and their one authoritative store,
// which co-writes each material act with its qualified occurrence in one
// transaction. Scoped with the rest of the authoritative store; the
// Acquisitions project adds no dependency beyond Kernel to the host process.
builder.Services.AddScoped<IAcquisitionOrderStore, PostgresAcquisitionOrderStore>();
builder.Services.AddScoped<IAcquisitionOrchestrator, AcquisitionOrchestrator>();

// Circulation — members, loans, reservations, holds and charges — constitutes
// no governed institutional data until established. Its stores are
// registered with everything else the authoritative store holds, and nothing
// reads them until an operation does.
builder.Services.AddScoped<IMemberStore, PostgresMemberStore>();
builder.Services.AddScoped<ILoanStore, PostgresLoanStore>();
builder.Services.AddScoped<IReservationStore, PostgresReservationStore>();
builder.Services.AddScoped<IHoldStore, PostgresHoldStore>();
builder.Services.AddScoped<IChargeStore, PostgresChargeStore>();
builder.Services.AddScoped<ICirculationOrchestrator, CirculationOrchestrator>();

// Reconstitution and Institutional Accountability's single declared Boundary,
// recorded as ordinary declared state on one shared authoritative Postgres
// store and evaluated by the ordinary authorization engine — no special
// bypass, no out-band bootstrap path. It records attestation and declaration
// only: no snapshot, export, restore, or recovery started here, and no
// boundary/restore authority granted.
builder.Services.AddScoped<IReconstitutionBoundaryStore, PostgresReconstitutionBoundaryStore>();
builder.Services.AddScoped<IReconstitutionAccountabilityOrchestrator, ReconstitutionAccountabilityOrchestrator>();

// The institutional core's configuration and location state, recorded as
// ordinary declared state on the shared authoritative Postgres store and
// evaluated by the ordinary authorization engine. A distinct Material
// Institutional Act kind from institutional binding.
builder.Services.AddScoped<IInstitutionalConfigurationStore, PostgresInstitutionalConfigurationStore>();
builder.Services.AddScoped<IInstitutionalConfigurationOrchestrator, InstitutionalConfigurationOrchestrator>();

// Server-side verification and transactional import of informatics:inst/1
// documents. Carries no bulk-insert or row-dump capability of its own — every
// declared-state change goes through the existing orchestrator (and so
// through the existing store, authorization and authority contract), with
// migration-specific evidence kinds and a single overridable migration
// principal. Never exposes an unauthenticated path, a server file read,
// delete, undo, sync, or overwrite.
builder.Services.AddScoped<IMigrationOrchestrator, MigrationOrchestrator>();

// First-launch preconditions. Deterministic, read-only join of declared
// state, never an enforcement decision of its own.
builder.Services.AddScoped<Pelveza.ServiceHost.FirstRun.FirstRunReadModel>();
// The shared notification the first-run ceremony uses to wake the host's own
// assignment heartbeat, so recovery activation does not wait for its next
// scheduled pass. Inert when no pass is running (for example in tests).
builder.Services.AddSingleton<Pelveza.ServiceHost.FirstRun.RecoveryCeremonyTrigger>();
// The credential ceremony's PASSPHRASE transport. Only the process that owns
// this instance's manager can ever start a ceremony.
builder.Services.AddSingleton<Pelveza.ServiceHost.FirstRun.CredentialCeremonyChannel>();

// The credential custodian's pre-binding first issuance, and the
// constitutional seam through which a receipt completes binding. The
// constitutional act authority is registered above, never bypassed.
builder.Services.AddSingleton<Pelveza.ServiceHost.FirstRun.CredentialIssuanceCeremonyChannel>();
builder.Services.AddSingleton<Pelveza.ServiceHost.FirstRun.BindingCeremonyChannel>();

// Principal administration: one discoverable record per played Principal
// plus its bootstrapping lifecycle. Never grants or amends authority itself,
// never self-verifies, and reaches no authentication layer — assigning a
// Principal's first credential is a later targeted act.
builder.Services.AddScoped<IPrincipalRegistry, PostgresPrincipalRegistry>();
builder.Services.AddScoped<IPrincipalLifecycleSubjects, PostgresPrincipalLifecycleSubjects>();
builder.Services.AddScoped<IPrincipalAdministrationOrchestrator, PrincipalAdministrationOrchestrator>();

// Standing authority assignment/revocation and the initial system-defined
// administrator. Added additively, distinct from the constitutive
// PrincipalMinted/RoleGrant act kinds and their unchanged
// ConstitutiveAuthority path. The protected-act catalog is this slice's
// distribution record only; per-deployment administrator selection is
// governed data, never hardcoded to any one deployment's principal.
builder.Services.AddScoped<IStandingAssignmentRegistry, PostgresStandingAssignmentRegistry>();
builder.Services.AddSingleton<IProtectedActCatalog, ProtectedActCatalog>();
builder.Services.AddScoped<IAuthorizationPolicyAdministrationOrchestrator, AuthorizationPolicyAdministrationOrchestrator>();

// Surviving-authority recovery: a pre-binding pilot whose sole administrator
// has lost authority reads the ordered grounds in the Governing Document's
// own precedence order, acknowledges one whole, and deliberately recovers
// the named administrator's standing authority. Recorded as ordinary
// Principal-attributed occurrences inside the same transaction as the
// authority change it records, authorized as an ordinary Public Act, and
// inert once the installation is bound by an established binding.
builder.Services.AddScoped<IRecoveryOrchestrator, RecoveryOrchestrator>();

// Append-only evidence export: a governed, authenticated, administrator-only
// projection of already-recorded occurrences into a single environment-neutral
// JSON ArtifactV1 file. Read-only against the authoritative store; never an
// alteration, authority, anchoring, publication, or signing surface.
builder.Services.AddScoped<IReportingOrchestrator, ReportingOrchestrator>();

// Development-only Principal minting, gated on the Development environment.
// The Principal is an explicitly configured Authentication:DevelopmentPrincipalId
// when one parses, and the well-known development fixture otherwise.
if (builder.Environment.IsDevelopment())
{
    // A missing or unparsable value does not fail startup; it silently selects the default fixture
    // principal.
    var configuredPrincipalId = builder.Configuration["Authentication:DevelopmentPrincipalId"];
    var principalId = Guid.TryParse(configuredPrincipalId, out var configuredGuid)
        ? new PrincipalId(configuredGuid)
        : DevelopmentPrincipalFixture.DefaultPrincipal;
    // This is registered only in Development. Outside Development, IDevelopmentTolerance is not
    // registered at all, so anything resolving it optionally finds nothing there.
    builder.Services.AddScoped<IDevelopmentTolerance>(sp => new Pelveza.Authentication.DevelopmentAuthenticator(principalId, sp.GetRequiredService<IPrincipalDirectory>()));
}
else
{
    // Passphrase verification exists only outside Development. Both authenticators resolve the
    // same scoped IPrincipalDirectory within a request.
    builder.Services.AddScoped<IPassphraseVerifierStore, PostgresPassphraseVerifierStore>();
    builder.Services.AddScoped<IAuthenticator>(sp => new PassphraseAuthenticator(sp.GetRequiredService<IPrincipalDirectory>(), sp.GetRequiredService<IPassphraseVerifierStore>()));

    // The two-step system-key challenge (TOLERANCE-LOCAL.md, Authentication
    // Experiment Resolution). A custodian holds no passphrase and no
    // interactive verifier row, so PassphraseAuthenticator structurally cannot
    // mint one for them — this is the parallel capability that can.
    builder.Services.AddScoped<ISystemKeyStore, PostgresSystemKeyStore>();
    // One issuer for the whole process, so state it holds is shared across requests and not
    // rebuilt per scope.
    builder.Services.AddSingleton<SystemChallengeIssuer>();
    // Registered under its concrete type rather than an interface, so callers must request
    // SystemKeyAuthenticator itself.
    builder.Services.AddScoped<SystemKeyAuthenticator>(sp =>
        new SystemKeyAuthenticator(
            sp.GetRequiredService<IPrincipalDirectory>(),
            sp.GetRequiredService<ISystemKeyStore>(),
            sp.GetRequiredService<SystemChallengeIssuer>()));

    // The authenticated sign-in's cookie carries an ENVELOPE (ticket, resume cursor),
    // and the completion route COUNTERSIGNS one the browser returns as the machine's
    // context. Both ends are this host, so the key is a per-installation secret that is
    // never disclosed. It is a SINGLETON, so the exchange host and the protected API
    // validate with the same key.
    builder.Services.AddSingleton<ContextEnvelopeProtector>();

    // Administrator-driven revocation and administrator-witnessed credential
    // reset, authorized as an ordinary Public Act, and both bound to the
    // governed suspension and retirement records.
    builder.Services.AddScoped<CredentialReset>();
    builder.Services.AddScoped<CredentialRevocation>();
    builder.Services.AddScoped<ICredentialLifecycleAdministrationOrchestrator, CredentialLifecycleAdministrationOrchestrator>();

    // The logged-in continuation. The cookie is DURABLE, so the absence of
    // this bond must fail closed: an envelope whose ticket has no current
    // row is refused, not treated as valid because its signature holds. The
    // rows come from the same governed conditions the sign-out path reads,
    // so relinquishment, re-authentication and retirement terminate through
    // one definition rather than three that could drift apart.
    builder.Services.AddScoped<IContextTerminationSource, PostgresCredentialContinuationSource>();
    // Built from the singleton protector, the fixed production policy and two scoped sources, so
    // it is itself Scoped. It must not be captured by anything registered as Singleton.
    builder.Services.AddScoped<ProtectedAccessReevaluation>(sp =>
        new ProtectedAccessReevaluation(
            sp.GetRequiredService<ContextEnvelopeProtector>(),
            ProductionAccessPolicy.Policy,
            sp.GetRequiredService<IPrincipalDirectory>(),
            sp.GetRequiredService<IContextTerminationSource>()));
}

// Operational monitoring — declared, never hardcoded, read straight off the
// same configuration this host reads.
builder.Services.AddDeclaredMonitoringPosture(builder.Configuration);

// The signed edition grant held for this machine. Loading is tolerance-gated by
// LicenseService: when the Development tolerance is enabled, no grant file is
// required and the whole endpoint remains inert even if one is present.
builder.Services.AddSingleton<Pelveza.ServiceHost.Licensing.MachineLicenseStore>(sp => Pelveza.ServiceHost.Licensing.MachineLicenseStore.ForCurrentMachine());

// A deployment is an EDITION and a GRANT together. This reads both from the one
// configured "Licensing:Edition" name: Enterprise means the edition with seats;
// anything else, including no configuration at all, means the local desk edition.
var productEdition = string.Equals(
    builder.Configuration["Licensing:Edition"], "Enterprise", StringComparison.OrdinalIgnoreCase)
    ? LicenseEdition.Enterprise
    : LicenseEdition.LocalInstitutionalDesk;

// The Enterprise flag is fixed here at build time from the edition parsed above. Changing
// Licensing:Edition afterwards does not alter this instance.
builder.Services.AddSingleton(sp => new Pelveza.ServiceHost.Licensing.LicenseService(
    sp.GetRequiredService<Pelveza.ServiceHost.Licensing.MachineLicenseStore>(),
    new LicenseVerifier(LibliAuthorityIdentity.PublicKey),
    sp.GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>(),
    productEdition == LicenseEdition.Enterprise,
    fingerprintProvider: Pelveza.ServiceHost.Licensing.BinaryFingerprint.ComputeSha256Hex));
builder.Services.AddSingleton<Pelveza.ServiceHost.Licensing.SeatRegistry>();

// Enterprise discovery, registered only for the Enterprise edition.
if (productEdition == LicenseEdition.Enterprise)
{
    // Registered only for Enterprise, so the local desk edition never runs discovery.
    builder.Services.AddHostedService<Pelveza.ServiceHost.Discovery.LibraryDiscoveryService>();
}

// The desk admission policy.
builder.Services.AddSingleton<Pelveza.ServiceHost.Desks.DeskAdmissionPolicy>(new Pelveza.ServiceHost.Desks.DeskAdmissionPolicy(
    // The admission decision belongs to the edition this process is actually
    // running as: desk admission is required for the Enterprise edition only.
    requireDeskAdmission: productEdition == LicenseEdition.Enterprise,
    // A test-harness release valve, default off.
    gateLoopback: string.Equals(
        builder.Configuration["Desks:GateLoopback"], "true", StringComparison.OrdinalIgnoreCase)));

// The pool itself, which is PROCESS state. One instance for the process, not one
// per request: the gate uses it and so does every handler that reports through
// POST /desks/{deskId}/heartbeat.
builder.Services.AddSingleton<Pelveza.ServiceHost.Desks.DeskSessions>();

// Registered scoped rather than singleton, because it reaches the authoritative
// store and a singleton depending on a scoped service is the canonical
// DI captive-dependency mistake.
builder.Services.AddScoped<Pelveza.ServiceHost.Desks.DeskRegistry>();

// The automatic-backup schedule: a machine setting (when the daily backup runs),
// REGISTERED AS A NON-AUTHORITATIVE PATH — configuration, never an institutional
// record, never a Protected Act. Persisted as an installation-runtime JSON file so
// an unattended run reads it at start; nothing else writes it.
builder.Services.AddSingleton<Pelveza.ServiceHost.Backup.BackupScheduleStore>();
builder.Services.AddHostedService<Pelveza.ServiceHost.Backup.ScheduledBackupService>();

// Running as a Windows service makes the supported production posture an
// installed service restarted on failure, rather than a console window a user
// closes. This has no effect when launched interactively, so it also makes the
// binary run cleanly as a console process for diagnosis and development.
builder.Services.AddWindowsService(options => options.ServiceName = "Pelveza");

// The HTTPS default certificate is the serving certificate Machine Trust resolves
// for this machine, bound explicitly rather than left to Kestrel's defaults.
//
// Skipped outside Development, where the binding is pinned as ordinary
// configuration instead: the integration tests substitute their in-process test
// server's dynamically assigned port there, and a fixed loopback port would
// leave that dynamic port unbound.
if (!builder.Environment.IsDevelopment())
{
    // Outside Development only. A null result leaves HttpsDefaults untouched, so Kestrel falls
    // back to whatever certificate its own configuration provides.
    var servingCertificate = Pelveza.MachineTrustGate.MachineTrustServingGate.ResolveServingCertificate(
        builder.Configuration,
        MachineTrustServingContext(builder));
    builder.WebHost.ConfigureKestrel(options => options.ConfigureHttpsDefaults(https =>
    {
        if (servingCertificate is not null)
        {
            // Machine Trust admits only this exact served leaf. No chain is
            // built and no chain trust is assumed.
            https.ServerCertificate = servingCertificate;
        }
    }));
}

var app = builder.Build();

// Serving is marked once the host has started, so a started host answers /health
// while still telling the truth about its own state.
var servingHolder = new Pelveza.MachineTrustGate.ServingStateHolder();

// The service-control command surface rides a NAMED PIPE, never a bearer
// credential. Cancelled when the host stops, so this does NOT hold app.Run()
// open forever: the pipe loop blocks waiting for a control-authority request no
// one knows to send, and without this nothing would ever unblock it.
var servingPipeCts = new CancellationTokenSource();
// Started before the startup gates and before app.Run, so the control surface can answer while the
// gates below are still running or refusing. The task is discarded, so a fault inside it is not
// observed here.
_ = Task.Run(() => new ServicingControlSurface(new ServicingControlApi(app, servingHolder)).RunAsync(servingPipeCts.Token));
// MarkServing runs only once Kestrel has actually started. Until then, including during every gate
// below, the holder does not claim to be serving.
app.Lifetime.ApplicationStarted.Register(servingHolder.MarkServing);
// Without this cancellation the pipe loop would keep waiting after the host stops, and the process
// would not end.
app.Lifetime.ApplicationStopped.Register(servingPipeCts.Cancel);

StartupDiagnostic.Gate("transport security", () =>
{
    // HSTS and HTTPS redirection are registered only outside Development, matching the
    // Development-only fixed-port HTTP binding described above.
    if (!app.Environment.IsDevelopment())
    {
        app.UseHsts();
        app.UseHttpsRedirection();
    }
});

{
    // The gate failure is captured rather than allowed to propagate at once. Letting it escape
    // would skip MarkRefused and the delay, and the process would end with no recorded serving
    // state.
    Exception? machineTrustFailure = null;
    try
    {
        StartupDiagnostic.Gate("machine trust admission", () =>
        {
            Pelveza.MachineTrustGate.MachineTrustAdmission.RequireAdmitted(
                app.Configuration,
                app.Environment);
        });
    }
    catch (Exception ex)
    {
        machineTrustFailure = ex;
    }

    if (machineTrustFailure is not null)
    {
        // A machine-trust refusal is this machine's OWN authorization failure,
        // recorded as the serving state before the host ends.
        servingHolder.MarkRefused("MACHINE_TRUST_NOT_ADMITTED");
        // The delay keeps the process alive after the refusal is recorded. The servicing control
        // surface was started above with this same holder, so during this window it can report
        // MACHINE_TRUST_NOT_ADMITTED rather than a process that simply vanished. The host has not
        // been run yet, so /health is not answering during the wait.
        await Task.Delay(TimeSpan.FromSeconds(15));
        // Rethrown through ExceptionDispatchInfo so the failure keeps its original stack trace.
        // Throwing the stored exception directly would reset that trace to this line.
        ExceptionDispatchInfo.Capture(machineTrustFailure).Throw();
    }
}

// The order of steps is fixed: machine trust first, then the store and schema, then writer
// admission, then warming. Each later step assumes the earlier ones have succeeded.
await StartupDiagnostic.GateAsync(
    "database and schema",
    () => StartupDiagnostic.RequireAuthoritativeStoreAsync(connectionString));

if (app.Environment.IsDevelopment())
{
    // Provisioned only after the schema gate, because the fixture writes to the schema that gate
    // has just verified.
    await DevelopmentPrincipalFixture.ProvisionDevelopmentDataAsync(app.Services);
}

// The writer lock is SESSION-scoped and the connection string was just resolved,
// so this is the resolution-independent place to take it: it binds the exact
// database this host is about to serve.
var writerAdmission = await AuthoritativeWriterAdmission.TryAdmitAsync(connectionString);
// When admission was not granted this gate throws, so startup ends before any route is mapped or
// served.
StartupDiagnostic.Gate(
    "authoritative writer admission",
    () => StartupDiagnostic.RequireWriterAdmission(writerAdmission));
// This line is reached only after the gate above has passed, so Release runs only for an admission
// that was granted. It runs on a clean stop; a crash ends the session and, with it, the
// session-scoped lock.
app.Lifetime.ApplicationStopped.Register(() => writerAdmission.Release());

// WARMED AFTER its own gate completes, and still an order of its OWN: over a large
// migrated institution this is minutes of work.
await StartupDiagnostic.GateAsync(
    "authorization graph",
    () => StartupDiagnostic.WarmAuthoritativeStateAsync(app));

if (!app.Environment.IsDevelopment())
{
    app.UseHsts();
    app.UseHttpsRedirection();
}

// Browser-visible eligibility summary. This reads committed declared authority
// and occurrence state through the same boundary admission uses; it admits no
// Principal, mutates nothing, and never replaces command-time authorization.
EdgeAuthentication.UseEdgeAuthentication(app);
// Middleware runs in registration order. Edge authentication runs before desk sessions, and both
// run before the licensing write gate registered below.
Pelveza.ServiceHost.Desks.DeskAdmission.UseDeskSessions(app);

// The licensing write gate stands outside every desk gate; loopback is fenced
// outside Development.
Pelveza.ServiceHost.Licensing.LicensingWriteGate.UseLicensingWriteGate(
    app,
    fenceLoopback: !app.Environment.IsDevelopment());

AuthenticationExchange.MapAuthenticationExchange(app);
Pelveza.ServiceHost.Desks.DeskAdmission.MapDeskAdministration(app);
AuthenticationExchange.MapSystemChallenge(app);
AuthenticationExchange.MapRelinquish(app);
Pelveza.ServiceHost.Authentication.SignInCandidates.MapSignInCandidates(app);
Pelveza.ServiceHost.FirstRun.FirstRunEndpoints.MapFirstRun(app);

// A declared host control route that reports liveness — nothing else. It takes no
// institutional authority, reads no declared state, and asserts no validity: a
// successful response tells a caller only that this process is answering on this
// route. A process that is running but cannot reach its store must still answer
// here, so that a supervisor can tell "the service is up but its dependency is
// down" a different — and correct — thing than "the service has died". An
// unanswered liveness route is what actually means the process is gone.
ProtectedActEndpoints.DeclareNotAuthoritative(
    app.MapGet("/health", () => Results.Ok(new { status = "ok" })),
    "Liveness. Reports that the process is answering and nothing about the institution.");

// Declared licensing state. A control route in the same class as health and
// readiness: it asserts nothing about institutional records, binds no Protected
// Act, and is inert by construction when the Development tolerance is enabled.
Pelveza.ServiceHost.Licensing.LicensingWriteGate.MapLicensing(app);

// Backup schedule (machine setting — non-authoritative, not a Protected Act). Read
// reports the cadence and whether an unattended password is configured, never the
// password; Write, for an established actor only, persists the schedule and stores
// the password protected.
ProtectedActEndpoints.DeclareNotAuthoritative(app.MapGet(
    "/backup/schedule",
    (Pelveza.ServiceHost.Backup.BackupScheduleStore store) =>
    {
        // The response reports only whether a password exists; the password value itself is never
        // included.
        var s = store.Read();
        return Results.Ok(new
        {
            cadence = s.Cadence.ToString(),
            hourLocal = s.HourLocal,
            dayOfWeek = s.DayOfWeek.ToString(),
            hasPassword = store.HasPassword(),
            summary = s.Describe(),
            lastRunUtc = s.LastRunUtc,
            destination = s.Destination,
            survivesLossOfThisComputer = Pelveza.ServiceHost.Backup.BackupSchedule.SurvivesLossOfThisComputer(s.Destination),
        });
    }),
    "Automatic-backup schedule: reports the cadence and whether an unattended password is set. A machine setting, not an institutional record; binds no Protected Act. The password itself is never returned.");

ProtectedActEndpoints.DeclareNotAuthoritative(app.MapPost(
    "/backup/schedule",
    (Pelveza.ServiceHost.Backup.SetBackupScheduleRequest request, Pelveza.ServiceHost.Backup.BackupScheduleStore store, HttpContext http) =>
    {
        if (!EdgeAuthentication.HasEstablishedActor(http))
        {
            return Results.Unauthorized();
        }

        // Unknown or missing text falls back to safe defaults: cadence becomes Off, so a malformed
        // request disables the schedule rather than failing, and the day becomes Sunday.
        var cadence = Enum.TryParse<Pelveza.ServiceHost.Backup.BackupCadence>(request.Cadence, ignoreCase: true, out var c)
            ? c : Pelveza.ServiceHost.Backup.BackupCadence.Off;
        var day = Enum.TryParse<DayOfWeek>(request.DayOfWeek, ignoreCase: true, out var d) ? d : DayOfWeek.Sunday;
        // The hour defaults to 2 when omitted and is clamped into 0..23. For example, 30 becomes
        // 23 and -1 becomes 0.
        var hour = Math.Clamp(request.HourLocal ?? 2, 0, 23);
        // The prior schedule is read so that LastRunUtc and an omitted destination carry over
        // unchanged.
        var prior = store.Read();
        // The destination is a machine setting beside the schedule this endpoint
        // already carries: absent leaves it unchanged, an empty value reverts to
        // the installation's own library, and anything else must be a full path.
        string? destination = request.Destination is null
            ? prior.Destination
            : string.IsNullOrWhiteSpace(request.Destination) ? null : request.Destination.Trim();
        // Relative paths and drive-relative paths are rejected. For example, "backups" and
        // "E:backups" are both not fully qualified, while "E:\PelvezaBackups" and a UNC share path
        // are accepted.
        if (destination is not null && !Path.IsPathFullyQualified(destination))
        {
            return Results.BadRequest(new { scheduled = false, reason = "Choose a full folder path, such as \\\\library-nas\\pelveza-backups or E:\\PelvezaBackups." });
        }
        // The write result is reported as "scheduled" instead of failing the request.
        var ok = store.Write(new Pelveza.ServiceHost.Backup.BackupSchedule(cadence, hour, day, prior.LastRunUtc, destination));
        // A null password leaves the stored one unchanged. An empty string is not null, so it is
        // passed to WritePassword. The password is written regardless of whether the schedule
        // write succeeded.
        if (request.Password is not null)
        {
            store.WritePassword(request.Password);
        }
        // The store is re-read so the response reports what was actually persisted, not what was
        // requested.
        var current = store.Read();
        return Results.Ok(new
        {
            scheduled = ok,
            cadence = current.Cadence.ToString(),
            hourLocal = current.HourLocal,
            dayOfWeek = current.DayOfWeek.ToString(),
            hasPassword = store.HasPassword(),
            summary = current.Describe(),
            destination = current.Destination,
            survivesLossOfThisComputer = Pelveza.ServiceHost.Backup.BackupSchedule.SurvivesLossOfThisComputer(current.Destination),
        });
    }),
    "Set the automatic-backup schedule and, optionally, the unattended backup password (stored DPAPI-protected, never returned). A machine setting; binds no Protected Act, and is refused 401 without an established actor.");

// Readiness is distinct from liveness. A supervisor uses it to decide whether this
// process can usefully receive work now — not whether it is alive, which is
// /health's separate and independent claim. A process that has started but has
// not yet assembled its dependencies, or one that has lost its store, must
// report itself unready rather than report itself alive and let a request fail.
//
// What a passing check asserts, and only that: this process can currently reach
// its authoritative store. It does not assert that the schema is current, that
// evidence can be written, or anything else — each of those is a separate
// physical fact. Future additions belong here as explicit additions, never as an
// inference.
ProtectedActEndpoints.DeclareNotAuthoritative(app.MapGet(
    "/ready",
    async (PelvezaDbContext db, CancellationToken ct) =>
        await ServiceReadiness.CanReachAuthoritativeStoreAsync(db, ct)
            ? Results.Ok(new { status = "ready" })
            : Results.Json(new { status = "unavailable" }, statusCode: StatusCodes.Status503ServiceUnavailable)),
    "Readiness. Reports that the process is answering and can currently reach its authoritative database. It claims nothing else — not schema currency, not evidence writability, not any other dependency. Additions to that claim are explicit, never inferred.");

// Garden primitives. A Public Act seeds only the Genesis baseline (see
// PrincipalMintSeeder_Design.md).
ProtectedActEndpoints.RequireAct(app.MapPost(
    "/operations/create-location",
    async (CreateLocationRequest request, IApplicationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
        Results.Ok(await orchestrator.CreateLocationAsync(EdgeAuthentication.EstablishedActor(http), request, ct))),
    LocationActs.Create);

// Garden primitives — Location lifecycle edits (`location_metadata_update`,
// `location_deactivate`), authorized as the existing `location.update` /
// `location.deactivate` protected acts and converging declared LocationState
// in one transaction with their occurrences. No REST PATCH/DELETE verb
// semantics — these are operations, matching this project's existing
// operation-shaped routes. See LOCATION_LIFECYCLE_DESIGN.md.
ProtectedActEndpoints.RequireAct(app.MapPost(
    "/operations/update-location",
    async (UpdateLocationRequest request, IApplicationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
        Results.Ok(await orchestrator.UpdateLocationAsync(EdgeAuthentication.EstablishedActor(http), request, ct))),
    LocationActs.Update);

ProtectedActEndpoints.RequireAct(app.MapPost(
    "/operations/deactivate-location",
    async (DeactivateLocationRequest request, IApplicationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
        Results.Ok(await orchestrator.DeactivateLocationAsync(EdgeAuthentication.EstablishedActor(http), request, ct))),
    LocationActs.Deactivate);

ProtectedActEndpoints.RequireAct(app.MapGet(
    "/locations",
    async (IApplicationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
        Results.Ok(await orchestrator.ListLocationsAsync(EdgeAuthentication.EstablishedActor(http), ct))),
    LocationActs.Read);

ProtectedActEndpoints.RequireAct(app.MapGet(
    "/locations/{id:guid}",
    async (Guid id, IApplicationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
    {
        var location = await orchestrator.GetLocationAsync(EdgeAuthentication.EstablishedActor(http), id, ct);
        // A null result from the orchestrator becomes 404. Authorization failures are handled
        // inside the orchestrator and are not turned into 404 here.
        return location is null ? Results.NotFound() : Results.Ok(location);
    }),
    LocationActs.Read);

ProtectedActEndpoints.RequireAct(app.MapGet(
    "/locations/{id:guid}/history",
    async (Guid id, IApplicationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
        Results.Ok(await orchestrator.GetLocationHistoryAsync(EdgeAuthentication.EstablishedActor(http), id, ct))),
    LocationActs.History);

// Garden primitives — Resource lifecycle edits (`resource_metadata_update`,
// `resource_retire`), authorized as the existing `resource.update` /
// `resource.retire` protected acts.
ProtectedActEndpoints.RequireAct(app.MapPost(
    "/operations/create-resource",
    async (CreateResourceRequest request, IApplicationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
        Results.Ok(await orchestrator.CreateResourceAsync(EdgeAuthentication.EstablishedActor(http), request, ct))),
    ResourceActs.Create);

ProtectedActEndpoints.RequireAct(app.MapPost(
    "/operations/update-resource",
    async (UpdateResourceRequest request, IApplicationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
        Results.Ok(await orchestrator.UpdateResourceAsync(EdgeAuthentication.EstablishedActor(http), request, ct))),
    ResourceActs.Update);

ProtectedActEndpoints.RequireAct(app.MapPost(
    "/operations/retire-resource",
    async (RetireResourceRequest request, IApplicationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
        Results.Ok(await orchestrator.RetireResourceAsync(EdgeAuthentication.EstablishedActor(http), request, ct))),
    ResourceActs.Retire);

ProtectedActEndpoints.RequireAct(app.MapGet(
    "/resources",
    async (string? search, IApplicationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
        Results.Ok(await orchestrator.ListResourcesAsync(EdgeAuthentication.EstablishedActor(http), search, ct))),
    ResourceActs.Read);

ProtectedActEndpoints.RequireAct(app.MapGet(
    "/resources/{id:guid}",
    async (Guid id, IApplicationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
    {
        var resource = await orchestrator.GetResourceAsync(EdgeAuthentication.EstablishedActor(http), id, ct);
        return resource is null ? Results.NotFound() : Results.Ok(resource);
    }),
    ResourceActs.Read);

ProtectedActEndpoints.RequireAct(app.MapGet(
    "/resources/{id:guid}/history",
    async (Guid id, IApplicationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
        Results.Ok(await orchestrator.GetResourceHistoryAsync(EdgeAuthentication.EstablishedActor(http), id, ct))),
    ResourceActs.History);

// Garden primitives — Item. See ITEM_DESIGN.md.
ProtectedActEndpoints.RequireAct(app.MapPost(
    "/operations/create-item",
    async (CreateItemRequest request, IApplicationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
        Results.Ok(await orchestrator.CreateItemAsync(EdgeAuthentication.EstablishedActor(http), request, ct))),
    ItemActs.Create);

// Garden primitives — Item lifecycle edits, authorized as the existing
// `item.update` / `item.transfer` / `item.withdraw` / `item.mark_missing` /
// `item.mark_found` / `item.write_off` protected acts and converging declared
// ItemState in one transaction with their occurrences. See
// ITEM_LIFECYCLE_DESIGN.md.
ProtectedActEndpoints.RequireAct(app.MapPost(
    "/operations/link-item",
    async (LinkItemRequest request, IApplicationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
        Results.Ok(await orchestrator.LinkItemAsync(EdgeAuthentication.EstablishedActor(http), request, ct))),
    ItemActs.Link);

ProtectedActEndpoints.RequireAct(app.MapPost(
    "/operations/transfer-item",
    async (TransferItemRequest request, IApplicationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
        Results.Ok(await orchestrator.TransferItemAsync(EdgeAuthentication.EstablishedActor(http), request, ct))),
    ItemActs.Transfer);

ProtectedActEndpoints.RequireAct(app.MapPost(
    "/operations/withdraw-item",
    async (WithdrawItemRequest request, IApplicationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
        Results.Ok(await orchestrator.WithdrawItemAsync(EdgeAuthentication.EstablishedActor(http), request, ct))),
    ItemActs.Withdraw);

ProtectedActEndpoints.RequireAct(app.MapPost(
    "/operations/mark-item-missing",
    async (MarkItemMissingRequest request, IApplicationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
        Results.Ok(await orchestrator.MarkItemMissingAsync(EdgeAuthentication.EstablishedActor(http), request, ct))),
    ItemActs.MarkMissing);

ProtectedActEndpoints.RequireAct(app.MapPost(
    "/operations/mark-item-found",
    async (MarkItemFoundRequest request, IApplicationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
        Results.Ok(await orchestrator.MarkItemFoundAsync(EdgeAuthentication.EstablishedActor(http), request, ct))),
    ItemActs.MarkFound);

ProtectedActEndpoints.RequireAct(app.MapPost(
    "/operations/write-off-item",
    async (WriteOffItemRequest request, IApplicationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
        Results.Ok(await orchestrator.WriteOffItemAsync(EdgeAuthentication.EstablishedActor(http), request, ct))),
    ItemActs.WriteOff);

ProtectedActEndpoints.RequireAct(app.MapGet(
    "/items",
    async (string? search, IApplicationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
        Results.Ok(await orchestrator.ListItemsAsync(EdgeAuthentication.EstablishedActor(http), search, ct))),
    ItemActs.Read);

ProtectedActEndpoints.RequireAct(app.MapGet(
    "/items/{id:guid}",
    async (Guid id, IApplicationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
    {
        var item = await orchestrator.GetItemAsync(EdgeAuthentication.EstablishedActor(http), id, ct);
        return item is null ? Results.NotFound() : Results.Ok(item);
    }),
    ItemActs.Read);

ProtectedActEndpoints.RequireAct(app.MapGet(
    "/items/{id:guid}/history",
    async (Guid id, IApplicationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
        Results.Ok(await orchestrator.GetItemHistoryAsync(EdgeAuthentication.EstablishedActor(http), id, ct))),
    ItemActs.History);

// Procurement — the first Acquisitions slice (ADR-001 §2). Three acts over
// the Public Catalog; a received order records occurrences but constitutes
// neither a Resource nor an Item.
ProtectedActEndpoints.RequireAct(app.MapPost(
    "/operations/place-acquisition-order",
    async (PlaceAcquisitionOrderRequest request, IAcquisitionOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
        Results.Ok(await orchestrator.PlaceOrderAsync(EdgeAuthentication.EstablishedActor(http), request, ct))),
    AcquisitionActs.Place);

ProtectedActEndpoints.RequireAct(app.MapPost(
    "/operations/receive-acquisition",
    async (ReceiveAcquisitionRequest request, IAcquisitionOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
        Results.Ok(await orchestrator.ReceiveAsync(EdgeAuthentication.EstablishedActor(http), request, ct))),
    AcquisitionActs.Receive);

ProtectedActEndpoints.RequireAct(app.MapPost(
    "/operations/cancel-acquisition-order",
    async (CancelAcquisitionOrderRequest request, IAcquisitionOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
        Results.Ok(await orchestrator.CancelOrderAsync(EdgeAuthentication.EstablishedActor(http), request, ct))),
    AcquisitionActs.Cancel);

ProtectedActEndpoints.RequireAct(app.MapGet(
    "/acquisition-orders",
    async (string? search, IAcquisitionOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
        Results.Ok(await orchestrator.ListOrdersAsync(EdgeAuthentication.EstablishedActor(http), search, ct))),
    AcquisitionActs.Read);

ProtectedActEndpoints.RequireAct(app.MapGet(
    "/acquisition-orders/{id:guid}",
    async (Guid id, IAcquisitionOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
    {
        var order = await orchestrator.GetOrderAsync(EdgeAuthentication.EstablishedActor(http), id, ct);
        return order is null ? Results.NotFound() : Results.Ok(order);
    }),
    AcquisitionActs.Read);

ProtectedActEndpoints.RequireAct(app.MapGet(
    "/acquisition-orders/{id:guid}/history",
    async (Guid id, IAcquisitionOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
        Results.Ok(await orchestrator.GetOrderHistoryAsync(EdgeAuthentication.EstablishedActor(http), id, ct))),
    AcquisitionActs.History);

// Circulation — Member (ADR-001 §7). Id-keyed like Principals: subject naming,
// never materiality.
ProtectedActEndpoints.RequireAct(app.MapPost(
    "/operations/admit-member",
    async (AdmitMemberRequest request, ICirculationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
        Results.Ok(await orchestrator.AdmitMemberAsync(EdgeAuthentication.EstablishedActor(http), request, ct))),
    CirculationActs.AdmitMember);

ProtectedActEndpoints.RequireAct(app.MapPost(
    "/operations/update-member-contact",
    async (UpdateMemberContactRequest request, ICirculationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
        Results.Ok(await orchestrator.UpdateMemberContactAsync(EdgeAuthentication.EstablishedActor(http), request, ct))),
    CirculationActs.UpdateMemberContact);

ProtectedActEndpoints.RequireAct(app.MapGet(
    "/members",
    async (string? search, ICirculationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
        Results.Ok(await orchestrator.ListMembersAsync(EdgeAuthentication.EstablishedActor(http), search, ct))),
    CirculationActs.ReadMember);

ProtectedActEndpoints.RequireAct(app.MapGet(
    "/members/{id:guid}",
    async (Guid id, ICirculationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
    {
        var member = await orchestrator.GetMemberAsync(EdgeAuthentication.EstablishedActor(http), id, ct);
        return member is null ? Results.NotFound() : Results.Ok(member);
    }),
    CirculationActs.ReadMember);

ProtectedActEndpoints.RequireAct(app.MapGet(
    "/members/{id:guid}/history",
    async (Guid id, ICirculationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
        Results.Ok(await orchestrator.GetMemberHistoryAsync(EdgeAuthentication.EstablishedActor(http), id, ct))),
    CirculationActs.MemberHistory);

// The EFFECTIVE governed circulation bounds: the declared per-kind policy where
// one is set, else the Building constants. Read-only; it rides the
// authenticated path every other act does.
ProtectedActEndpoints.RequireAct(app.MapGet(
    "/circulation/effective-policy",
    async (ICirculationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
        Results.Ok(await orchestrator.GetEffectivePolicyAsync(EdgeAuthentication.EstablishedActor(http), ct))),
    CirculationActs.ReadLoan);

ProtectedActEndpoints.RequireAct(app.MapPost(
    "/operations/issue-loan",
    async (IssueLoanRequest request, ICirculationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
        Results.Ok(await orchestrator.IssueLoanAsync(EdgeAuthentication.EstablishedActor(http), request, ct))),
    CirculationActs.IssueLoan);

ProtectedActEndpoints.RequireAct(app.MapPost(
    "/operations/renew-loan",
    async (RenewLoanRequest request, ICirculationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
        Results.Ok(await orchestrator.RenewLoanAsync(EdgeAuthentication.EstablishedActor(http), request, ct))),
    CirculationActs.RenewLoan);

ProtectedActEndpoints.RequireAct(app.MapPost(
    "/operations/return-loan",
    async (ReturnLoanRequest request, ICirculationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
        Results.Ok(await orchestrator.ReturnLoanAsync(EdgeAuthentication.EstablishedActor(http), request, ct))),
    CirculationActs.ReturnLoan);

ProtectedActEndpoints.RequireAct(app.MapGet(
    "/loans",
    async (Guid? memberId, ICirculationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
        Results.Ok(await orchestrator.ListLoansAsync(EdgeAuthentication.EstablishedActor(http), memberId, ct))),
    CirculationActs.ReadLoan);

ProtectedActEndpoints.RequireAct(app.MapGet(
    "/loans/{id:guid}",
    async (Guid id, ICirculationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
    {
        var loan = await orchestrator.GetLoanAsync(EdgeAuthentication.EstablishedActor(http), id, ct);
        return loan is null ? Results.NotFound() : Results.Ok(loan);
    }),
    CirculationActs.ReadLoan);

ProtectedActEndpoints.RequireAct(app.MapGet(
    "/loans/{id:guid}/history",
    async (Guid id, ICirculationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
        Results.Ok(await orchestrator.GetLoanHistoryAsync(EdgeAuthentication.EstablishedActor(http), id, ct))),
    CirculationActs.LoanHistory);

// Circulation — Reservation and Hold (ADR-001 §7). CollectHold creates the
// Member-bound Loan through one typed, named seam.
ProtectedActEndpoints.RequireAct(app.MapPost(
    "/operations/place-reservation",
    async (PlaceReservationRequest request, ICirculationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
        Results.Ok(await orchestrator.PlaceReservationAsync(EdgeAuthentication.EstablishedActor(http), request, ct))),
    CirculationActs.PlaceReservation);

ProtectedActEndpoints.RequireAct(app.MapPost(
    "/operations/fulfill-reservation",
    async (FulfillReservationRequest request, ICirculationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
        Results.Ok(await orchestrator.FulfillReservationAsync(EdgeAuthentication.EstablishedActor(http), request, ct))),
    CirculationActs.FulfillReservation);

ProtectedActEndpoints.RequireAct(app.MapPost(
    "/operations/collect-hold",
    async (CollectHoldRequest request, ICirculationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
        Results.Ok(await orchestrator.CollectHoldAsync(EdgeAuthentication.EstablishedActor(http), request, ct))),
    CirculationActs.CollectHold);

ProtectedActEndpoints.RequireAct(app.MapPost(
    "/operations/lapse-hold",
    async (LapseHoldRequest request, ICirculationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
        Results.Ok(await orchestrator.LapseHoldAsync(EdgeAuthentication.EstablishedActor(http), request, ct))),
    CirculationActs.LapseHold);

ProtectedActEndpoints.RequireAct(app.MapGet(
    "/resources/{id:guid}/reservations",
    async (Guid id, ICirculationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
        Results.Ok(await orchestrator.ListReservationsForResourceAsync(EdgeAuthentication.EstablishedActor(http), id, ct))),
    CirculationActs.ReadReservation);

ProtectedActEndpoints.RequireAct(app.MapGet(
    "/members/{id:guid}/holds",
    async (Guid id, ICirculationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
        Results.Ok(await orchestrator.ListHoldsForMemberAsync(EdgeAuthentication.EstablishedActor(http), id, ct))),
    CirculationActs.ReadHold);

// Circulation — Charge (ADR-001 §7). Establishing a Charge is local and
// unilateral; DischargeCharge converges on whether the Charge is still
// Established itself. The member balance is read under the charge-read act.
ProtectedActEndpoints.RequireAct(app.MapPost(
    "/operations/establish-charge",
    async (EstablishChargeRequest request, ICirculationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
        Results.Ok(await orchestrator.EstablishChargeAsync(EdgeAuthentication.EstablishedActor(http), request, ct))),
    CirculationActs.EstablishCharge);

ProtectedActEndpoints.RequireAct(app.MapPost(
    "/operations/discharge-charge",
    async (DischargeChargeRequest request, ICirculationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
        Results.Ok(await orchestrator.DischargeChargeAsync(EdgeAuthentication.EstablishedActor(http), request, ct))),
    CirculationActs.DischargeCharge);

ProtectedActEndpoints.RequireAct(app.MapGet(
    "/members/{id:guid}/balance",
    async (Guid id, ICirculationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
        Results.Ok(await orchestrator.GetMemberBalanceAsync(EdgeAuthentication.EstablishedActor(http), id, ct))),
    CirculationActs.ReadCharge);

// Reconstitution and Institutional Accountability — the one declared
// Boundary. Declares where the accountability window begins; does not itself
// perform snapshot, export, restore, or recovery.
ProtectedActEndpoints.RequireAct(app.MapPost(
    "/operations/declare-reconstitution-boundary",
    async (DeclareReconstitutionBoundaryRequest request, IReconstitutionAccountabilityOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
        Results.Ok(await orchestrator.DeclareAsync(EdgeAuthentication.EstablishedActor(http), request, ct))),
    ReconstitutionAccountabilityActs.DeclareReconstitutionBoundary);

ProtectedActEndpoints.RequireAct(app.MapGet(
    "/reconstitution-boundary",
    async (IReconstitutionAccountabilityOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
        Results.Ok(await orchestrator.GetCurrentBoundaryAsync(EdgeAuthentication.EstablishedActor(http), ct))),
    ReconstitutionAccountabilityActs.ReadBoundary);

ProtectedActEndpoints.RequireAct(app.MapGet(
    "/reconstitution-boundary/history",
    async (IReconstitutionAccountabilityOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
        Results.Ok(await orchestrator.GetBoundaryHistoryAsync(EdgeAuthentication.EstablishedActor(http), ct))),
    ReconstitutionAccountabilityActs.BoundaryHistory);

// Principal administration — establish, suspend, restore, and retire,
// authorized as ordinary Public Acts. Never grants or amends authority
// itself, never self-verifies, and reaches no authentication layer:
// assigning a Principal's first credential is a later targeted act.
ProtectedActEndpoints.RequireAct(app.MapPost(
    "/operations/establish-principal",
    async (EstablishPrincipalRequest request, IPrincipalAdministrationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
        Results.Ok(await orchestrator.EstablishPrincipalAsync(EdgeAuthentication.EstablishedActor(http), request, ct))),
    PrincipalAdministrationActs.Establish);

ProtectedActEndpoints.RequireAct(app.MapPost(
    "/operations/suspend-principal",
    async (SuspendPrincipalRequest request, IPrincipalAdministrationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
        Results.Ok(await orchestrator.SuspendPrincipalAsync(EdgeAuthentication.EstablishedActor(http), request, ct))),
    PrincipalAdministrationActs.Suspend);

ProtectedActEndpoints.RequireAct(app.MapPost(
    "/operations/restore-principal",
    async (RestorePrincipalRequest request, IPrincipalAdministrationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
        Results.Ok(await orchestrator.RestorePrincipalAsync(EdgeAuthentication.EstablishedActor(http), request, ct))),
    PrincipalAdministrationActs.Restore);

ProtectedActEndpoints.RequireAct(app.MapPost(
    "/operations/retire-principal",
    async (RetirePrincipalRequest request, IPrincipalAdministrationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
        Results.Ok(await orchestrator.RetirePrincipalAsync(EdgeAuthentication.EstablishedActor(http), request, ct))),
    PrincipalAdministrationActs.Retire);

// Standing authority assignment/revocation and the initial system-defined
// administrator.
ProtectedActEndpoints.RequireAct(app.MapPost(
    "/operations/assign-standing-authority",
    async (AssignStandingAuthorityRequest request, IAuthorizationPolicyAdministrationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
        Results.Ok(await orchestrator.AssignStandingAuthorityAsync(EdgeAuthentication.EstablishedActor(http), request, ct))),
    AuthorizationPolicyActs.Assign);

ProtectedActEndpoints.RequireAct(app.MapPost(
    "/operations/revoke-standing-authority",
    async (RevokeStandingAuthorityRequest request, IAuthorizationPolicyAdministrationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
        Results.Ok(await orchestrator.RevokeStandingAuthorityAsync(EdgeAuthentication.EstablishedActor(http), request, ct))),
    AuthorizationPolicyActs.Revoke);

// Reporting-priority provisional resolution (REPORTING_PRIORITY_DESIGN.md,
// §5.2).
ProtectedActEndpoints.RequireAct(app.MapPost(
    "/operations/self-assign-standing-authority",
    async (SelfAssignStandingAuthorityRequest request, IAuthorizationPolicyAdministrationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
        Results.Ok(await orchestrator.SelfAssignStandingAuthorityAsync(EdgeAuthentication.EstablishedActor(http), request, ct))),
    AuthorizationPolicyActs.Assign);

// This route takes no request body. It uses the same Assign act as ordinary assignment.
ProtectedActEndpoints.RequireAct(app.MapPost(
    "/operations/self-assign-administrator-authority",
    async (IAuthorizationPolicyAdministrationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
        Results.Ok(await orchestrator.SelfAssignAllAdministratorAuthorityAsync(EdgeAuthentication.EstablishedActor(http), ct))),
    AuthorizationPolicyActs.Assign);

ProtectedActEndpoints.RequireAct(app.MapGet(
    "/principals",
    async (string? search, IPrincipalAdministrationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
        Results.Ok(await orchestrator.ListPrincipalsAsync(EdgeAuthentication.EstablishedActor(http), search, ct))),
    PrincipalAdministrationActs.Read);

ProtectedActEndpoints.RequireAct(app.MapGet(
    "/principals/{id:guid}",
    async (Guid id, IPrincipalAdministrationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
    {
        var view = await orchestrator.GetPrincipalAsync(EdgeAuthentication.EstablishedActor(http), id, ct);
        return view is null ? Results.NotFound() : Results.Ok(view);
    }),
    PrincipalAdministrationActs.Read);

ProtectedActEndpoints.RequireAct(app.MapGet(
    "/principals/{id:guid}/history",
    async (Guid id, IPrincipalAdministrationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
        Results.Ok(await orchestrator.GetPrincipalHistoryAsync(EdgeAuthentication.EstablishedActor(http), id, ct))),
    PrincipalAdministrationActs.History);

ProtectedActEndpoints.RequireAct(app.MapGet(
    "/principals/{id:guid}/standing-authority",
    async (Guid id, IAuthorizationPolicyAdministrationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
        Results.Ok(await orchestrator.ListStandingAuthorityAsync(EdgeAuthentication.EstablishedActor(http), id, ct))),
    AuthorizationPolicyActs.Read);

ProtectedActEndpoints.RequireAct(app.MapGet(
    "/protected-acts",
    async (IAuthorizationPolicyAdministrationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
        Results.Ok(await orchestrator.ListProtectedActsAsync(EdgeAuthentication.EstablishedActor(http), ct))),
    AuthorizationPolicyActs.Read);

// Issues a human Principal's FIRST credential through the credential issuance
// ceremony channel. Not found where that channel is not registered.
ProtectedActEndpoints.RequireAct(app.MapPost(
    "/operations/issue-human-credential",
    async (IssueHumanCredentialRequest request, HttpContext http, CancellationToken ct) =>
    {
        // Resolved optionally, so the route answers 404 rather than throwing whenever the channel
        // cannot be resolved.
        var channel = http.RequestServices.GetService<Pelveza.ServiceHost.FirstRun.CredentialIssuanceCeremonyChannel>();
        if (channel is null)
        {
            return Results.NotFound();
        }

        var actor = EdgeAuthentication.EstablishedActor(http);
        var outcome = await channel.IssueAsync(actor.Principal.Value, request.SubjectPrincipalId, request.NewPassphrase, ct);
        // A refused issuance still returns 200, with the refusal detail in the body. An accepted
        // issuance carries Guid.Empty as its identifier.
        return Results.Ok(
            outcome.Status == Pelveza.ServiceHost.FirstRun.CredentialIssuanceCeremonyChannel.ChannelStatus.Issued
                ? CredentialLifecycleResponse.Accepted(Guid.Empty)
                : CredentialLifecycleResponse.Refused(outcome.Detail));
    }),
    CredentialLifecycleActs.Issue);

// Administrator-witnessed reset of a human credential. Not found where the
// credential lifecycle orchestrator is not registered (the Development
// tolerance).
ProtectedActEndpoints.RequireAct(app.MapPost(
    "/operations/reset-human-credential",
    async (ResetHumanCredentialRequest request, HttpContext http, CancellationToken ct) =>
    {
        // The orchestrator is registered only outside Development, so this route answers 404 under
        // the Development tolerance.
        var orchestrator = http.RequestServices.GetService<ICredentialLifecycleAdministrationOrchestrator>();
        if (orchestrator is null)
        {
            return Results.NotFound();
        }

        var actor = EdgeAuthentication.EstablishedActor(http);
        var response = await orchestrator.ResetHumanCredentialAsync(actor, request, ct);
        return Results.Ok(response);
    }),
    CredentialLifecycleActs.Reset);

// Administrator-driven revocation of an established human credential. Like
// reset, inert when the Development tolerance bound this host's sign-in.
ProtectedActEndpoints.RequireAct(app.MapPost(
    "/operations/revoke-human-credential",
    async (RevokeHumanCredentialRequest request, HttpContext http, CancellationToken ct) =>
    {
        // As with reset, the orchestrator is absent under Development and the route answers 404.
        var orchestrator = http.RequestServices.GetService<ICredentialLifecycleAdministrationOrchestrator>();
        if (orchestrator is null)
        {
            return Results.NotFound();
        }

        var actor = EdgeAuthentication.EstablishedActor(http);
        var response = await orchestrator.RevokeHumanCredentialAsync(actor, request, ct);
        return Results.Ok(response);
    }),
    CredentialLifecycleActs.Revoke);

// informatics:inst/1 import. No file is named in the request: the document
// rides inline, exactly what the browser posts — never a server-side path.
// Export below is a separate, authority-bound act.
ProtectedActEndpoints.RequireAct(app.MapPost(
    "/operations/import-institutional-records",
    async (ImportRequest request, IMigrationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
        Results.Ok(await orchestrator.ImportAsync(EdgeAuthentication.EstablishedActor(http), request, ct))),
    MigrationActs.Import);

ProtectedActEndpoints.RequireAct(app.MapGet(
    "/institutional-records",
    async (IMigrationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
        Results.Ok(await orchestrator.ExportAsync(EdgeAuthentication.EstablishedActor(http), ct))),
    MigrationActs.Export);

// Institutional configuration — declared state: the institutional core's own
// configuration, and the first declared location/calendar state.
ProtectedActEndpoints.RequireAct(app.MapGet(
    "/institutional-configuration",
    async (IInstitutionalConfigurationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
        Results.Ok(await orchestrator.GetAsync(EdgeAuthentication.EstablishedActor(http), ct))),
    InstitutionalConfigurationActs.Read);

ProtectedActEndpoints.RequireAct(app.MapPost(
    "/operations/set-institutional-configuration",
    async (SetInstitutionalConfigurationRequest request, IInstitutionalConfigurationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
        Results.Ok(await orchestrator.SetAsync(EdgeAuthentication.EstablishedActor(http), request, ct))),
    InstitutionalConfigurationActs.Change);

// Recovery catalog for the credential-reset form: the ordered, typed set this
// installation's own Governing Document declares acceptable as suspension
// grounds (RECOVERY_MECHANISM_DESIGN.md §Suspension Grounds).
ProtectedActEndpoints.RequireAct(app.MapGet(
    "/recovery-grounds",
    (HttpContext http) =>
    {
        // The same optional resolution applies here: under Development this route answers 404. The
        // grounds are returned synchronously.
        var orchestrator = http.RequestServices.GetService<ICredentialLifecycleAdministrationOrchestrator>();
        return orchestrator is null
            ? Results.NotFound()
            : Results.Ok(orchestrator.RecoveryGrounds(EdgeAuthentication.EstablishedActor(http)));
    }),
    CredentialLifecycleActs.Reset);

// Surviving-authority recovery. RecoveryOrchestrator authorizes the same way
// every other Public Act does — no experiment gate, no Development tolerance.
ProtectedActEndpoints.RequireAct(app.MapPost(
    "/operations/recover-institutional-administration",
    async (RecoverInstitutionalAdministrationRequest request, IRecoveryOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
        Results.Ok(await orchestrator.RecoverInstitutionalAdministrationAsync(EdgeAuthentication.EstablishedActor(http), request, ct))),
    ConstitutiveActs.RecoverInstitutionalAdministration);

// Installation Binding Establishment. The authenticated first administrator's
// one-time founding act for an unbound installation. Bound to NO assignable
// Protected Act, so founding the institution cannot be delegated. The only
// gates are the authenticated first administrator, the declared credential
// posture, the governed configuration, and binding absence. Idempotent once the
// installation is bound.
ProtectedActEndpoints.DeclareFirstRunConstitutional(app.MapPost(
    "/operations/establish-binding",
    async (Pelveza.ServiceHost.FirstRun.FirstRunReadModel read, Pelveza.ServiceHost.FirstRun.BindingCeremonyChannel channel, HttpContext http, CancellationToken ct) =>
    {
        var actor = EdgeAuthentication.EstablishedActor(http);
        var administrator = await read.FirstAdministratorAsync(ct);
        // The identity check comes first, so a non-administrator learns nothing about the
        // credential, configuration or binding state.
        if (administrator is null || administrator.PrincipalId != actor.Principal.Value)
        {
            return Results.Ok(Pelveza.Contracts.EstablishBindingResponse.Refused(
                "Only the authenticated first administrator may establish the installation binding."));
        }

        var initial = await read.ReadAsync(ct);
        if (!initial.CredentialEstablished)
        {
            return Results.Ok(Pelveza.Contracts.EstablishBindingResponse.Refused(
                "The administrator holds no credential yet."));
        }

        if (!initial.Configured)
        {
            return Results.Ok(Pelveza.Contracts.EstablishBindingResponse.Refused(
                "The institution is not configured yet."));
        }

        // The binding-absence check comes after the credential and configuration checks. An
        // unconfigured installation is therefore refused even if it is already bound.
        if (initial.Bound)
        {
            return Results.Ok(Pelveza.Contracts.EstablishBindingResponse.AlreadyEstablished());
        }

        var outcome = await channel.EstablishAsync(actor.Principal.Value, ct);
        // State is re-read after the ceremony, and the read model is authoritative. If it shows a
        // binding, the result is Established whatever status the channel returned.
        var boundState = await read.ReadAsync(ct);
        if (boundState.Bound)
        {
            return Results.Ok(Pelveza.Contracts.EstablishBindingResponse.Established());
        }

        // This is reached only when no binding is visible after the ceremony. Converged maps to
        // AlreadyEstablished, Refused maps to a refusal, and any other status is reported by name
        // as a failure.
        return Results.Ok(outcome switch
        {
            Pelveza.ServiceHost.FirstRun.BindingCeremonyChannel.ChannelStatus.Converged => Pelveza.Contracts.EstablishBindingResponse.AlreadyEstablished(),
            Pelveza.ServiceHost.FirstRun.BindingCeremonyChannel.ChannelStatus.Refused => Pelveza.Contracts.EstablishBindingResponse.Refused("The binding was refused."),
            _ => Pelveza.Contracts.EstablishBindingResponse.Failed($"The binding ceremony did not complete ({outcome}).")
        });
    }),
    "Installation Binding Establishment: the authenticated first administrator's one-time founding act. Authoritative and constitutional, but bound to no assignable Protected Act — founding the institution cannot be delegated. Gated on the authenticated first administrator plus credential, configuration and binding-absence, and inert once the installation is bound.");

// Reporting-priority output surfaces (REPORTING_PRIORITY_DESIGN.md §5.3).
// Read-only projections of already-recorded occurrences — never a new
// mutation path.
ProtectedActEndpoints.RequireAct(app.MapGet(
    "/reports/overdue-loans",
    async (IReportingOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
        Results.Ok(await orchestrator.GetOverdueLoansAsync(EdgeAuthentication.EstablishedActor(http), ct))),
    ReportingActs.OverdueLoans);

ProtectedActEndpoints.RequireAct(app.MapGet(
    "/reports/collection-summary",
    async (IReportingOrchestrator reporting, HttpContext http, CancellationToken ct) =>
        Results.Ok(await reporting.GetCollectionSummaryAsync(EdgeAuthentication.EstablishedActor(http), ct))),
    ReportingActs.CollectionSummary);

ProtectedActEndpoints.RequireAct(app.MapGet(
    "/reports/outstanding-acquisitions",
    async (IReportingOrchestrator reporting, HttpContext http, CancellationToken ct) =>
        Results.Ok(await reporting.GetOutstandingAcquisitionsAsync(EdgeAuthentication.EstablishedActor(http), ct))),
    ReportingActs.OutstandingAcquisitions);

ProtectedActEndpoints.RequireAct(app.MapPost(
    "/reports/occurrences",
    async (OccurrenceReportRequest request, IReportingOrchestrator reporting, HttpContext http, CancellationToken ct) =>
        Results.Ok(await reporting.ListOccurrencesAsync(EdgeAuthentication.EstablishedActor(http), request, ct))),
    ReportingActs.Occurrences);

var lifetimeStartupLogger = app.Services.GetRequiredService<Microsoft.Extensions.Logging.ILoggerFactory>().CreateLogger("Pelveza.ServiceHost");
// This is detected at run time, so the same binary logs either Windows Service mode or console
// diagnostic mode.
var runningAsService = WindowsServiceHelpers.IsWindowsService();
lifetimeStartupLogger.LogInformation(
    "Pelveza host starting in {Mode} mode. Content root {ContentRoot}. Evidence directory {Evidence}.",
    runningAsService ? "Windows Service" : "console (diagnostic)",
    AppContext.BaseDirectory,
    app.Configuration["Monitoring:EvidenceDirectory"] ?? "(not configured)");
if (!runningAsService)
{
    lifetimeStartupLogger.LogWarning(
        "Console mode is a diagnostic mode. The supported way to operate Pelveza is the Pelveza Windows service, which starts with the machine and is restarted after a failure. This process ends when the window closes.");
}

// This blocks until the host stops, at which point the pipe cancellation and the writer lock
// release registered above both run.
app.Run();

public partial class Program
{
}
