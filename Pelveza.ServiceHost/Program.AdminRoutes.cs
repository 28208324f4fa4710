/*
 * Builds, configures and runs the web host. Configuration is layered from the builder's defaults
 * plus two host-discovery layers. Services for authentication, authorization, first run, binding
 * and Windows-service hosting are registered, then CORS, UseCcq and optional SPA static files are
 * added ahead of the endpoints. Most admin routes share one shape: PostApplication or
 * GetApplication hands the lambda a bearer; MachineContext.Current then chooses between
 * MachineAuthorizedResult, when a machine trust is present, and a direct orchestrator call made
 * with that bearer. The human-credential ceremonies, recovery lift and first-run state are written
 * out by hand instead.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Npgsql;
using Pelveza.Acquisitions;
using Pelveza.Circulation;
using Pelveza.Contracts;
using Pelveza.InstitutionalConfiguration;
using Pelveza.Authentication;
using Pelveza.Deployment;
using Pelveza.Http.Abuse;
using Pelveza.Http.Origin;
using Pelveza.Http.ThroughputCeiling;
using Pelveza.MachineTrustGate;
using Pelveza.Monitoring;
using Pelveza.Orchestration;
using Pelveza.Acquisitions.Persistence.Postgres;
using Pelveza.Authorization;
using Pelveza.Authorization.Persistence.Postgres;
using Pelveza.Circulation.Persistence.Postgres;
using Pelveza.InstitutionalConfiguration.Persistence.Postgres;
using Pelveza.ReconstitutionAccountability.Persistence.Postgres;
using Pelveza.PrincipalAdministration.Persistence.Postgres;
using Pelveza.Persistence.Postgres;
using Pelveza.Persistence.Evolution;
using Pelveza.PrincipalAdministration;
using Pelveza.PrincipalCore;
using Pelveza.ReconstitutionAccountability;
using Pelveza.ServiceHost.FirstRun;
using Pelveza.ServiceHost.MachineTrust;
using Pelveza.ServiceHost.Relocation;
using Pelveza.ServiceHost.Backup;
using static Microsoft.AspNetCore.Http.Results;
using Microsoft.AspNetCore.Http.Timeouts;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.WebEncoders;


namespace Pelveza.ServiceHost;

public partial class Program
{
    /// <summary>
    /// Blocks the entry thread on the asynchronous startup. GetAwaiter().GetResult() rethrows a
    /// startup failure as the exception itself rather than wrapping it in an AggregateException, so
    /// the real error escapes Main.
    /// </summary>
    public static void Main(string[] args) => MainAsync(args).GetAwaiter().GetResult();

    /// <summary>
    /// Everything runs in one pass and the order matters: services must be registered on builder
    /// before Build, middleware and routes added on app before RunAsync, and RunAsync only returns
    /// when the host shuts down.
    /// </summary>
    private static async Task MainAsync(string[] args)
    {
        // Pins the content root to the binary's own folder rather than the process working
        // directory, so relative content paths resolve beside the executable however the process
        // was started, console or service manager.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
        });
        // Runs against the same base directory that the two discovery layers below are read from,
        // and runs before them, so those reads see whatever state it leaves.
        HostDiscovery.Reconcile(AppContext.BaseDirectory);
        // Added after the builder's default sources, so its keys override theirs. Optional means a
        // missing file is not an error. With reloadOnChange off, an edit takes effect only at the
        // next start.
        builder.Configuration.AddJsonFile(
            HostDiscovery.OperationFile(AppContext.BaseDirectory),
            optional: true,
            reloadOnChange: false);
        // Places the settings layer just before the last JSON source, which is the operation file
        // added above. For example, with sources [appsettings.json 0, appsettings.Development.json
        // 1, env 2, args 3, operation 4], Max gives 4. The layer goes in at 4 and the operation
        // file moves to 5. The settings layer then overrides env and args, and the operation file
        // still overrides it. With no JSON source, Max over an empty sequence of int? is null and
        // the layer is appended at Count.
        builder.Configuration.Sources.Insert(
            builder.Configuration.Sources
                .Select((s, i) => (s, i))
                .Where(x => x.s is Microsoft.Extensions.Configuration.Json.JsonConfigurationSource)
                .Select(x => (int?)x.i)
                .Max() ?? builder.Configuration.Sources.Count,
            HostDiscovery.SettingsLayer(AppContext.BaseDirectory));
        // A single report serves every request; /first-run/state reads its Mode to tell the read
        // model and the hold which deployment tier this is.
        builder.Services.AddSingleton<HostTierReport>(HostDiscovery.Report);
        // Scoped, so each request scope builds its own policy service over the IAuthoritySource
        // instances resolved in that scope, in their registration order. With none registered it
        // is built over an empty sequence.
        builder.Services.AddScoped<IAuthorizationService>(sp =>
            new PolicyAuthorizationService(sp.GetServices<IAuthoritySource>()));
        // Both stores are fetched with GetRequiredService, so a scope lacking either throws
        // InvalidOperationException the first time the authenticator is requested, not at startup.
        builder.Services.AddScoped<IAuthenticator>(sp =>
            new PassphraseAuthenticator(
                sp.GetRequiredService<IPrincipalDirectory>(),
                sp.GetRequiredService<IPassphraseVerifierStore>()));
        // Same per-scope composition as the passphrase authenticator, with the
        // SystemChallengeIssuer added. The human-credential route resolves that issuer directly
        // too.
        builder.Services.AddScoped<SystemKeyAuthenticator>(sp =>
            new SystemKeyAuthenticator(
                sp.GetRequiredService<IPrincipalDirectory>(),
                sp.GetRequiredService<ISystemKeyStore>(),
                sp.GetRequiredService<SystemChallengeIssuer>()));
        // The access policy is the fixed ProductionAccessPolicy.Policy, not a configured value.
        // The envelope protector, principal directory and termination source come from the current
        // scope.
        builder.Services.AddScoped<ProtectedAccessReevaluation>(sp =>
            new ProtectedAccessReevaluation(
                sp.GetRequiredService<ContextEnvelopeProtector>(),
                ProductionAccessPolicy.Policy,
                sp.GetRequiredService<IPrincipalDirectory>(),
                sp.GetRequiredService<IContextTerminationSource>()));

        // Sets the name the host runs under as a service; when the process is not started by the
        // Windows service manager, UseWindowsService leaves it running as a plain console host.
        builder.Host.UseWindowsService(options => { options.ServiceName = "Pelveza"; });

        // The "access" policy is built once at startup. Any non-null Access:CorsProfile, even an
        // empty string, is parsed and reconciled with Access:PublicUrl, which may itself be null.
        // An absent key yields the closed profile. The name must match the UseCors call below.
        builder.Services.AddCors(options => options.AddPolicy(
            "access",
            PolicyBuilder.Build(builder.Configuration["Access:CorsProfile"] is { } profile
                ? StalwartSpa.ReconcilePublicUrl(
                    CorsProfile.Parse(profile),
                    builder.Configuration["Access:PublicUrl"])
                : CorsProfile.Closed())));
        builder.Services.AddGptLocationExistingConnector();
        builder.Services.AddProductionOrigins();
        builder.Services.AddProductionMachineTrust();
        // Read once, before Build; the value reaches only the BindingHandler constructed below.
        var passphraseSalt = builder.Configuration["Pelveza:PassphraseSalt"];
        // One instance is shared by all requests and injected into the /first-run/state route; the
        // credential route also calls its static HumanAlreadyBoundAsync.
        builder.Services.AddSingleton<FirstRunReadModel>();
        // One channel serves every first-run request; the state route passes its TakeResult to
        // FirstRunHold.
        builder.Services.AddSingleton<BindingCeremonyChannel>();
        builder.Services.AddSingleton<MachineRelocationHold>();
        // Built eagerly with the database URL from configuration. A missing or whitespace salt
        // passes a new 16-byte array. Any other value is decoded from base64, and a value that is
        // not valid base64 throws FormatException here, before the host is built.
        builder.Services.AddSingleton(new BindingHandler(
            builder.Configuration["Pelveza:DatabaseUrl"],
            string.IsNullOrWhiteSpace(passphraseSalt)
                ? new byte[16]
                : Convert.FromBase64String(passphraseSalt)));
        // Read before Build so the static-file branch below is decided once; a missing or blank
        // value leaves the host serving mapped routes and nothing from disk.
        var spaRoot = builder.Configuration["Pelveza:SpaRoot"];
        // await using disposes the application, and with it the service provider and its
        // singletons, once RunAsync returns.
        await using var app = builder.Build();

        // Runs first, so preflight requests are answered and CORS headers applied before any later
        // middleware or endpoint sees the request.
        app.UseCors("access");
        // Placed after CORS and before static files, so it also runs for requests that are later
        // answered from the SPA root.
        app.UseCcq();
        if (!string.IsNullOrWhiteSpace(spaRoot))
        {
            // PhysicalFileProvider needs an absolute root, so a relative Pelveza:SpaRoot fails
            // here at startup rather than on the first request.
            var files = new Microsoft.Extensions.FileProviders.PhysicalFileProvider(spaRoot);
            // Must come before UseStaticFiles. It only rewrites a directory request such as "/" to
            // its default document, for example index.html, which the next middleware then serves
            // from the same provider.
            app.UseDefaultFiles(new DefaultFilesOptions { FileProvider = files });
            // A request matching a file under the SPA root is answered here and never reaches the
            // endpoints mapped below.
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = files,
            });
        }
        // Liveness only: answers ok without touching the database, unlike /ready.
        app.MapGet("/health", () => Ok(new { status = "ok" }));
        // Reports the stored schedule with enums sent as their names. hasPassword tells only
        // whether a password is stored, never its value. survivesLossOfThisComputer is derived
        // from the destination each time rather than stored.
        app.MapGet("/backup/schedule", (BackupScheduleStore store) =>
        {
            var s = store.Read();
            return Ok(new
            {
                cadence = s.Cadence.ToString(),
                hourLocal = s.HourLocal,
                dayOfWeek = s.DayOfWeek.ToString(),
                hasPassword = store.HasPassword(),
                description = s.Describe(),
                lastRunUtc = s.LastRunUtc,
                destination = s.Destination,
                survivesLossOfThisComputer = BackupSchedule.SurvivesLossOfThisComputer(s.Destination),
            });
        });
        // Accepts a change only from a request carrying an established actor; anything else gets
        // 401 before the store is read or written.
        app.MapPost("/backup/schedule", (SetBackupScheduleRequest request, BackupScheduleStore store, HttpContext context) =>
        {
            if (!EdgeAuthentication.HasEstablishedActor(context))
            {
                return Unauthorized();
            }
            // Cadence is parsed case-insensitively. A missing or unknown name falls back to
            // default(BackupCadence), the enum's zero value, instead of failing the request.
            var cadence = Enum.TryParse<BackupCadence>(request.Cadence, true, out var c) ? c : default;
            // A missing or unknown day name falls back to Sunday.
            var day = Enum.TryParse<DayOfWeek>(request.DayOfWeek, true, out var d) ? d : DayOfWeek.Sunday;
            // The hour defaults to 2 when absent and is clamped into 0..23. For example, 30
            // becomes 23 and -4 becomes 0.
            var hour = Math.Clamp(request.HourLocal ?? 2, 0, 23);
            // Read before writing: the new schedule takes LastRunUtc from here, since the request
            // cannot set it, and also the destination when the request leaves it out.
            var previous = store.Read();
            // Three cases. A null Destination keeps the previous one; an empty or whitespace one
            // clears it to null; anything else is trimmed. For example, "  E:\PelvezaBackups  "
            // becomes "E:\PelvezaBackups".
            var destination = request.Destination is null
                ? previous.Destination
                : string.IsNullOrWhiteSpace(request.Destination)
                    ? null
                    : request.Destination.Trim();
            // Only a fully qualified path passes. "E:\PelvezaBackups" and a UNC share do;
            // "backups" and the drive-relative "E:backups" do not. A cleared destination (null)
            // skips the check.
            if (destination is not null && !Path.IsPathFullyQualified(destination))
            {
                // Returned before either write, so a rejected path leaves both the schedule and
                // the stored password unchanged.
                return BadRequest(new
                {
                    ok = false,
                    error = "Choose a full folder path, such as \\\\library-nas\\pelveza-backups or E:\\PelvezaBackups.",
                });
            }
            // Write's boolean becomes ok in the reply. The route answers 200 either way, so a
            // caller must read ok to learn whether the schedule was stored.
            var wrote = store.Write(new BackupSchedule(cadence, hour, day, previous.LastRunUtc, destination));
            // A null password leaves the stored one alone. Any other value is written, even an
            // empty string, and only after the schedule write.
            if (request.Password is not null) store.WritePassword(request.Password);
            // Re-read after both writes so the reply shows what the store now holds rather than
            // echoing the request.
            var now = store.Read();
            return Ok(new
            {
                ok = wrote,
                cadence = now.Cadence.ToString(),
                hourLocal = now.HourLocal,
                dayOfWeek = now.DayOfWeek.ToString(),
                hasPassword = store.HasPassword(),
                description = now.Describe(),
                destination = now.Destination,
                survivesLossOfThisComputer = BackupSchedule.SurvivesLossOfThisComputer(now.Destination),
            });
        });
        // Readiness probes the authoritative store: 200 with ready when reachable, otherwise
        // status 503 with a JSON body. Json can carry a status code; Ok cannot.
        app.MapGet("/ready", async (Pelveza.Persistence.Postgres.PelvezaDbContext db, CancellationToken ct) =>
            await ServiceReadiness.CanReachAuthoritativeStoreAsync(db, ct)
                ? Ok(new { status = "ready" })
                : Json(new { status = "unavailable" }, statusCode: 503));

        // Template for the admin routes. PostApplication supplies the bearer. When
        // MachineContext.Current finds a machine trust, MachineAuthorizedResult gets the broad
        // Admin_InstallationManage intent, the specific ConfigurationLocationCreate intent and an
        // argument object built from the request fields. Otherwise the orchestrator is called
        // directly with the bearer. POST lambdas ignore their second parameter and pass the
        // endpoint's own ct.
        app.MapPost("/admin/v1/locations", (
            CreateLocationRequest request,
            IApplicationOrchestrator orchestrator,
            HttpContext context, CancellationToken ct) =>
            PostApplication(orchestrator, context, ct,
                (bearer, _) => MachineContext.Current(context, out var trust)
                    ? MachineAuthorizedResult(orchestrator, bearer, trust,
                        ActionIntents.Admin_InstallationManage(), ActionIntents.ConfigurationLocationCreate,
                        new { request.Name, request.LocationJurisdiction, request.TimeZone }, ct)
                    : orchestrator.CreateLocationAsync(
                        request.Name, request.LocationJurisdiction, request.TimeZone, bearer, ct)));

        // Same POST shape; Id and Name travel on both paths, forming the argument object on the
        // machine path and the orchestrator call on the bearer path.
        app.MapPost("/admin/v1/locations/update", (
            UpdateLocationRequest request,
            IApplicationOrchestrator orchestrator,
            HttpContext context, CancellationToken ct) =>
            PostApplication(orchestrator, context, ct,
                (bearer, _) => MachineContext.Current(context, out var trust)
                    ? MachineAuthorizedResult(orchestrator, bearer, trust,
                        ActionIntents.Admin_InstallationManage(), ActionIntents.ConfigurationLocationUpdate,
                        new { request.Id, request.Name }, ct)
                    : orchestrator.UpdateLocationAsync(
                        request.Id, request.Name, bearer, ct)));

        // Deactivation carries only the location Id on either path.
        app.MapPost("/admin/v1/locations/deactivate", (
            DeactivateLocationRequest request,
            IApplicationOrchestrator orchestrator,
            HttpContext context, CancellationToken ct) =>
            PostApplication(orchestrator, context, ct,
                (bearer, _) => MachineContext.Current(context, out var trust)
                    ? MachineAuthorizedResult(orchestrator, bearer, trust,
                        ActionIntents.Admin_InstallationManage(), ActionIntents.ConfigurationLocationDeactivate,
                        new { request.Id }, ct)
                    : orchestrator.DeactivateLocationAsync(
                        request.Id, bearer, ct)));

        // GET routes go through GetApplication and use the token it hands the lambda (innerCt),
        // not the endpoint's ct. A list takes no arguments, so the machine path sends an empty
        // object.
        app.MapGet("/admin/v1/locations", (
            IApplicationOrchestrator orchestrator,
            HttpContext context, CancellationToken ct) =>
            GetApplication(orchestrator, context, ct,
                (bearer, innerCt) => MachineContext.Current(context, out var trust)
                    ? MachineAuthorizedResult(orchestrator, bearer, trust,
                        ActionIntents.Admin_InstallationManage(), ActionIntents.ConfigurationLocationList,
                        new { }, innerCt)
                    : orchestrator.ListLocationsAsync(bearer, innerCt)));

        // The {id:guid} constraint means a segment that is not a GUID does not match this route at
        // all, so the handler only ever sees a parsed Guid.
        app.MapGet("/admin/v1/locations/{id:guid}", (
            Guid id,
            IApplicationOrchestrator orchestrator,
            HttpContext context, CancellationToken ct) =>
            GetApplication(orchestrator, context, ct,
                (bearer, innerCt) => MachineContext.Current(context, out var trust)
                    ? MachineAuthorizedResult(orchestrator, bearer, trust,
                        ActionIntents.Admin_InstallationManage(), ActionIntents.ConfigurationLocationView,
                        new { id }, innerCt)
                    : orchestrator.GetLocationAsync(id, bearer, innerCt)));

        // All five resource fields go to both paths unchanged; the machine path carries them as
        // the intent's argument object.
        app.MapPost("/admin/v1/resources", (
            CreateResourceRequest request,
            IApplicationOrchestrator orchestrator,
            HttpContext context, CancellationToken ct) =>
            PostApplication(orchestrator, context, ct,
                (bearer, _) => MachineContext.Current(context, out var trust)
                    ? MachineAuthorizedResult(orchestrator, bearer, trust,
                        ActionIntents.Admin_InstallationManage(), ActionIntents.IndexingResourceCreate,
                        new { request.LocationId, request.ResourceType, request.Title, request.IssueDate, request.PageCount }, ct)
                    : orchestrator.CreateResourceAsync(
                        request.LocationId, request.ResourceType, request.Title, request.IssueDate, request.PageCount, bearer, ct)));

        // Update mirrors create minus LocationId and ResourceType: the resource is addressed by
        // Id, and only Title, IssueDate and PageCount are passed.
        app.MapPost("/admin/v1/resources/update", (
            UpdateResourceRequest request,
            IApplicationOrchestrator orchestrator,
            HttpContext context, CancellationToken ct) =>
            PostApplication(orchestrator, context, ct,
                (bearer, _) => MachineContext.Current(context, out var trust)
                    ? MachineAuthorizedResult(orchestrator, bearer, trust,
                        ActionIntents.Admin_InstallationManage(), ActionIntents.IndexingResourceUpdate,
                        new { request.Id, request.Title, request.IssueDate, request.PageCount }, ct)
                    : orchestrator.UpdateResourceAsync(
                        request.Id, request.Title, request.IssueDate, request.PageCount, bearer, ct)));

        // Retirement is addressed by the resource Id alone.
        app.MapPost("/admin/v1/resources/retire", (
            RetireResourceRequest request,
            IApplicationOrchestrator orchestrator,
            HttpContext context, CancellationToken ct) =>
            PostApplication(orchestrator, context, ct,
                (bearer, _) => MachineContext.Current(context, out var trust)
                    ? MachineAuthorizedResult(orchestrator, bearer, trust,
                        ActionIntents.Admin_InstallationManage(), ActionIntents.IndexingResourceRetire,
                        new { request.Id }, ct)
                    : orchestrator.RetireResourceAsync(
                        request.Id, bearer, ct)));

        // Lists resources for one location. The location GUID comes from the route, not a body,
        // and is the machine path's sole argument.
        app.MapGet("/admin/v1/resources/by-location/{locationId:guid}", (
            Guid locationId,
            IApplicationOrchestrator orchestrator,
            HttpContext context, CancellationToken ct) =>
            GetApplication(orchestrator, context, ct,
                (bearer, innerCt) => MachineContext.Current(context, out var trust)
                    ? MachineAuthorizedResult(orchestrator, bearer, trust,
                        ActionIntents.Admin_InstallationManage(), ActionIntents.IndexingResourceListByLocation,
                        new { locationId }, innerCt)
                    : orchestrator.ListResourcesByLocationAsync(locationId, bearer, innerCt)));

        // Single-resource read; the route's GUID is both the orchestrator argument and the machine
        // argument object.
        app.MapGet("/admin/v1/resources/{id:guid}", (
            Guid id,
            IApplicationOrchestrator orchestrator,
            HttpContext context, CancellationToken ct) =>
            GetApplication(orchestrator, context, ct,
                (bearer, innerCt) => MachineContext.Current(context, out var trust)
                    ? MachineAuthorizedResult(orchestrator, bearer, trust,
                        ActionIntents.Admin_InstallationManage(), ActionIntents.IndexingResourceView,
                        new { id }, innerCt)
                    : orchestrator.GetResourceAsync(id, bearer, innerCt)));

        // Item creation is driven by request.Resources alone; the same value goes to both paths.
        app.MapPost("/admin/v1/items", (
            CreateItemRequest request,
            IApplicationOrchestrator orchestrator,
            HttpContext context, CancellationToken ct) =>
            PostApplication(orchestrator, context, ct,
                (bearer, _) => MachineContext.Current(context, out var trust)
                    ? MachineAuthorizedResult(orchestrator, bearer, trust,
                        ActionIntents.Admin_InstallationManage(), ActionIntents.IndexingCopyCreate,
                        new { request.Resources }, ct)
                    : orchestrator.CreateItemAsync(
                        request.Resources, bearer, ct)));

        // Links an existing item to a resource by the two ids, passed in the same order on both
        // paths.
        app.MapPost("/admin/v1/items/link", (
            LinkItemRequest request,
            IApplicationOrchestrator orchestrator,
            HttpContext context, CancellationToken ct) =>
            PostApplication(orchestrator, context, ct,
                (bearer, _) => MachineContext.Current(context, out var trust)
                    ? MachineAuthorizedResult(orchestrator, bearer, trust,
                        ActionIntents.Admin_InstallationManage(), ActionIntents.IndexingResourceLink,
                        new { request.ItemId, request.ResourceId }, ct)
                    : orchestrator.LinkItemAsync(
                        request.ItemId, request.ResourceId, bearer, ct)));

        // Transfer adds TargetLocationId to Resources; both appear in the machine argument object
        // as well as the orchestrator call.
        app.MapPost("/admin/v1/items/transfer", (
            TransferItemRequest request,
            IApplicationOrchestrator orchestrator,
            HttpContext context, CancellationToken ct) =>
            PostApplication(orchestrator, context, ct,
                (bearer, _) => MachineContext.Current(context, out var trust)
                    ? MachineAuthorizedResult(orchestrator, bearer, trust,
                        ActionIntents.Admin_InstallationManage(), ActionIntents.IndexingCopyTransfer,
                        new { request.Resources, request.TargetLocationId }, ct)
                    : orchestrator.TransferItemAsync(
                        request.Resources, request.TargetLocationId, bearer, ct)));

        // Withdraw, mark-missing, mark-found and write-off share one body shape: each passes only
        // request.Resources, and differs by intent and orchestrator method.
        app.MapPost("/admin/v1/items/withdraw", (
            WithdrawItemRequest request,
            IApplicationOrchestrator orchestrator,
            HttpContext context, CancellationToken ct) =>
            PostApplication(orchestrator, context, ct,
                (bearer, _) => MachineContext.Current(context, out var trust)
                    ? MachineAuthorizedResult(orchestrator, bearer, trust,
                        ActionIntents.Admin_InstallationManage(), ActionIntents.IndexingCopyWithdraw,
                        new { request.Resources }, ct)
                    : orchestrator.WithdrawItemAsync(
                        request.Resources, bearer, ct)));

        // Same Resources-only body as withdraw, under the IndexingCopyMarkMissing intent.
        app.MapPost("/admin/v1/items/mark-missing", (
            MarkItemMissingRequest request,
            IApplicationOrchestrator orchestrator,
            HttpContext context, CancellationToken ct) =>
            PostApplication(orchestrator, context, ct,
                (bearer, _) => MachineContext.Current(context, out var trust)
                    ? MachineAuthorizedResult(orchestrator, bearer, trust,
                        ActionIntents.Admin_InstallationManage(), ActionIntents.IndexingCopyMarkMissing,
                        new { request.Resources }, ct)
                    : orchestrator.MarkItemMissingAsync(
                        request.Resources, bearer, ct)));

        // Same Resources-only body, under IndexingCopyMarkFound.
        app.MapPost("/admin/v1/items/mark-found", (
            MarkItemFoundRequest request,
            IApplicationOrchestrator orchestrator,
            HttpContext context, CancellationToken ct) =>
            PostApplication(orchestrator, context, ct,
                (bearer, _) => MachineContext.Current(context, out var trust)
                    ? MachineAuthorizedResult(orchestrator, bearer, trust,
                        ActionIntents.Admin_InstallationManage(), ActionIntents.IndexingCopyMarkFound,
                        new { request.Resources }, ct)
                    : orchestrator.MarkItemFoundAsync(
                        request.Resources, bearer, ct)));

        // Same Resources-only body, under IndexingCopyWriteOff.
        app.MapPost("/admin/v1/items/write-off", (
            WriteOffItemRequest request,
            IApplicationOrchestrator orchestrator,
            HttpContext context, CancellationToken ct) =>
            PostApplication(orchestrator, context, ct,
                (bearer, _) => MachineContext.Current(context, out var trust)
                    ? MachineAuthorizedResult(orchestrator, bearer, trust,
                        ActionIntents.Admin_InstallationManage(), ActionIntents.IndexingCopyWriteOff,
                        new { request.Resources }, ct)
                    : orchestrator.WriteOffItemAsync(
                        request.Resources, bearer, ct)));

        // Lists items at one location; the location GUID from the route is the sole argument on
        // both paths.
        app.MapGet("/admin/v1/items/by-location/{locationId:guid}", (
            Guid locationId,
            IApplicationOrchestrator orchestrator,
            HttpContext context, CancellationToken ct) =>
            GetApplication(orchestrator, context, ct,
                (bearer, innerCt) => MachineContext.Current(context, out var trust)
                    ? MachineAuthorizedResult(orchestrator, bearer, trust,
                        ActionIntents.Admin_InstallationManage(), ActionIntents.IndexingCopyListByLocation,
                        new { locationId }, innerCt)
                    : orchestrator.ListItemsByLocationAsync(locationId, bearer, innerCt)));

        // Lists items attached to one resource, keyed by the route's resource GUID.
        app.MapGet("/admin/v1/items/by-resource/{resourceId:guid}", (
            Guid resourceId,
            IApplicationOrchestrator orchestrator,
            HttpContext context, CancellationToken ct) =>
            GetApplication(orchestrator, context, ct,
                (bearer, innerCt) => MachineContext.Current(context, out var trust)
                    ? MachineAuthorizedResult(orchestrator, bearer, trust,
                        ActionIntents.Admin_InstallationManage(), ActionIntents.IndexingCopyListByResource,
                        new { resourceId }, innerCt)
                    : orchestrator.ListItemsByResourceAsync(resourceId, bearer, innerCt)));

        // Single-item read by the route's GUID.
        app.MapGet("/admin/v1/items/{id:guid}", (
            Guid id,
            IApplicationOrchestrator orchestrator,
            HttpContext context, CancellationToken ct) =>
            GetApplication(orchestrator, context, ct,
                (bearer, innerCt) => MachineContext.Current(context, out var trust)
                    ? MachineAuthorizedResult(orchestrator, bearer, trust,
                        ActionIntents.Admin_InstallationManage(), ActionIntents.IndexingCopyView,
                        new { id }, innerCt)
                    : orchestrator.GetItemAsync(id, bearer, innerCt)));

        // Acquisition routes use IAcquisitionOrchestrator instead of IApplicationOrchestrator but
        // the same helpers. All seven order fields go to both paths in the same order.
        app.MapPost("/admin/v1/acquisitions/orders/place", (
            PlaceAcquisitionOrderRequest request,
            IAcquisitionOrchestrator orchestrator,
            HttpContext context, CancellationToken ct) =>
            PostApplication(orchestrator, context, ct,
                (bearer, _) => MachineContext.Current(context, out var trust)
                    ? MachineAuthorizedResult(orchestrator, bearer, trust,
                        ActionIntents.Admin_InstallationManage(), ActionIntents.AcquisitionsOrderPlace,
                        new { request.ItemId, request.SupplierId, request.QuantityOrdered, request.QuantityBackordered, request.TotalCost, request.Currency, request.OrderedAt }, ct)
                    : orchestrator.PlaceAcquisitionOrderAsync(
                        request.ItemId, request.SupplierId, request.QuantityOrdered,
                        request.QuantityBackordered, request.TotalCost, request.Currency,
                        request.OrderedAt, bearer, ct)));

        // Receiving names the order and carries QuantityReceived, StaffAccessionReference and
        // AccessionedAt on both paths.
        app.MapPost("/admin/v1/acquisitions/orders/receive", (
            ReceiveAcquisitionRequest request,
            IAcquisitionOrchestrator orchestrator,
            HttpContext context, CancellationToken ct) =>
            PostApplication(orchestrator, context, ct,
                (bearer, _) => MachineContext.Current(context, out var trust)
                    ? MachineAuthorizedResult(orchestrator, bearer, trust,
                        ActionIntents.Admin_InstallationManage(), ActionIntents.AcquisitionsOrderReceive,
                        new { request.OrderId, request.QuantityReceived, request.StaffAccessionReference, request.AccessionedAt }, ct)
                    : orchestrator.ReceiveAcquisitionAsync(
                        request.OrderId, request.QuantityReceived,
                        request.StaffAccessionReference, request.AccessionedAt,
                        bearer, ct)));

        // Cancellation carries the order id, CancelledAt and StaffReasonNote on both paths.
        app.MapPost("/admin/v1/acquisitions/orders/cancel", (
            CancelAcquisitionOrderRequest request,
            IAcquisitionOrchestrator orchestrator,
            HttpContext context, CancellationToken ct) =>
            PostApplication(orchestrator, context, ct,
                (bearer, _) => MachineContext.Current(context, out var trust)
                    ? MachineAuthorizedResult(orchestrator, bearer, trust,
                        ActionIntents.Admin_InstallationManage(), ActionIntents.AcquisitionsOrderCancel,
                        new { request.OrderId, request.CancelledAt, request.StaffReasonNote }, ct)
                    : orchestrator.CancelAcquisitionOrderAsync(
                        request.OrderId, request.CancelledAt, request.StaffReasonNote,
                        bearer, ct)));

        // Lists orders for one item; the item GUID comes from the route.
        app.MapGet("/admin/v1/acquisitions/orders/by-item/{itemId:guid}", (
            Guid itemId,
            IAcquisitionOrchestrator orchestrator,
            HttpContext context, CancellationToken ct) =>
            GetApplication(orchestrator, context, ct,
                (bearer, innerCt) => MachineContext.Current(context, out var trust)
                    ? MachineAuthorizedResult(orchestrator, bearer, trust,
                        ActionIntents.Admin_InstallationManage(), ActionIntents.AcquisitionsOrderListByItem,
                        new { itemId }, innerCt)
                    : orchestrator.ListOrdersByItemAsync(itemId, bearer, innerCt)));

        // Single-order read by the route's GUID.
        app.MapGet("/admin/v1/acquisitions/orders/{id:guid}", (
            Guid id,
            IAcquisitionOrchestrator orchestrator,
            HttpContext context, CancellationToken ct) =>
            GetApplication(orchestrator, context, ct,
                (bearer, innerCt) => MachineContext.Current(context, out var trust)
                    ? MachineAuthorizedResult(orchestrator, bearer, trust,
                        ActionIntents.Admin_InstallationManage(), ActionIntents.AcquisitionsOrderView,
                        new { id }, innerCt)
                    : orchestrator.GetAcquisitionOrderAsync(id, bearer, innerCt)));

        // — CIRCULATION.MEMBERS —
        app.MapPost("/admin/v1/circulation/members", (
            AdmitMemberRequest request,
            ICirculationOrchestrator orchestrator,
            HttpContext context, CancellationToken ct) =>
            PostApplication(orchestrator, context, ct,
                (bearer, _) => MachineContext.Current(context, out var trust)
                    ? MachineAuthorizedResult(orchestrator, bearer, trust,
                        ActionIntents.Admin_InstallationManage(), ActionIntents.CirculationMemberAdmit,
                        new { request.LocationId, request.Contact, request.Status }, ct)
                    : orchestrator.AdmitMemberAsync(
                        request.LocationId, request.Contact, request.Status, bearer, ct)));

        // Contact update names the member and the new contact; both paths receive the same two
        // values.
        app.MapPost("/admin/v1/circulation/members/update", (
            UpdateMemberContactRequest request,
            ICirculationOrchestrator orchestrator,
            HttpContext context, CancellationToken ct) =>
            PostApplication(orchestrator, context, ct,
                (bearer, _) => MachineContext.Current(context, out var trust)
                    ? MachineAuthorizedResult(orchestrator, bearer, trust,
                        ActionIntents.Admin_InstallationManage(), ActionIntents.CirculationMemberUpdateContact,
                        new { request.MemberId, request.NewContact }, ct)
                    : orchestrator.UpdateMemberContactAsync(
                        request.MemberId, request.NewContact, bearer, ct)));

        // Member read by the route's GUID through ICirculationOrchestrator.
        app.MapGet("/admin/v1/circulation/members/{id:guid}", (
            Guid id,
            ICirculationOrchestrator orchestrator,
            HttpContext context, CancellationToken ct) =>
            GetApplication(orchestrator, context, ct,
                (bearer, innerCt) => MachineContext.Current(context, out var trust)
                    ? MachineAuthorizedResult(orchestrator, bearer, trust,
                        ActionIntents.Admin_InstallationManage(), ActionIntents.CirculationMemberView,
                        new { id }, innerCt)
                    : orchestrator.GetMemberAsync(id, bearer, innerCt)));

        // Loan read keyed by the loan's GUID, under CirculationLoanView; it uses the same GET
        // shape as the member read above it.
        app.MapGet("/admin/v1/circulation/loans/{id:guid}", (
            Guid id,
            ICirculationOrchestrator orchestrator,
            HttpContext context, CancellationToken ct) =>
            GetApplication(orchestrator, context, ct,
                (bearer, innerCt) => MachineContext.Current(context, out var trust)
                    ? MachineAuthorizedResult(orchestrator, bearer, trust,
                        ActionIntents.Admin_InstallationManage(), ActionIntents.CirculationLoanView,
                        new { id }, innerCt)
                    : orchestrator.GetLoanAsync(id, bearer, innerCt)));

        // — CIRCULATION.LOANS —
        app.MapPost("/admin/v1/circulation/loans/issue", (
            IssueLoanRequest request,
            ICirculationOrchestrator orchestrator,
            HttpContext context, CancellationToken ct) =>
            PostApplication(orchestrator, context, ct,
                (bearer, _) => MachineContext.Current(context, out var trust)
                    ? MachineAuthorizedResult(orchestrator, bearer, trust,
                        ActionIntents.Admin_InstallationManage(), ActionIntents.CirculationLoanIssue,
                        new { request.MemberId, request.ItemId, request.DueDate }, ct)
                    : orchestrator.IssueLoanAsync(
                        request.MemberId, request.ItemId, request.DueDate, bearer, ct)));

        // Renewal passes the loan id and the new due date on both paths.
        app.MapPost("/admin/v1/circulation/loans/renew", (
            RenewLoanRequest request,
            ICirculationOrchestrator orchestrator,
            HttpContext context, CancellationToken ct) =>
            PostApplication(orchestrator, context, ct,
                (bearer, _) => MachineContext.Current(context, out var trust)
                    ? MachineAuthorizedResult(orchestrator, bearer, trust,
                        ActionIntents.Admin_InstallationManage(), ActionIntents.CirculationLoanRenew,
                        new { request.LoanId, request.NewDueDate }, ct)
                    : orchestrator.RenewLoanAsync(
                        request.LoanId, request.NewDueDate, bearer, ct)));

        // Return passes the loan id and ReturnedAt on both paths.
        app.MapPost("/admin/v1/circulation/loans/return", (
            ReturnLoanRequest request,
            ICirculationOrchestrator orchestrator,
            HttpContext context, CancellationToken ct) =>
            PostApplication(orchestrator, context, ct,
                (bearer, _) => MachineContext.Current(context, out var trust)
                    ? MachineAuthorizedResult(orchestrator, bearer, trust,
                        ActionIntents.Admin_InstallationManage(), ActionIntents.CirculationLoanReturn,
                        new { request.LoanId, request.ReturnedAt }, ct)
                    : orchestrator.ReturnLoanAsync(
                        request.LoanId, request.ReturnedAt, bearer, ct)));

        // — CIRCULATION.RESERVATIONS —
        app.MapPost("/admin/v1/circulation/reservations/place", (
            PlaceReservationRequest request,
            ICirculationOrchestrator orchestrator,
            HttpContext context, CancellationToken ct) =>
            PostApplication(orchestrator, context, ct,
                (bearer, _) => MachineContext.Current(context, out var trust)
                    ? MachineAuthorizedResult(orchestrator, bearer, trust,
                        ActionIntents.Admin_InstallationManage(), ActionIntents.CirculationReservationPlace,
                        new { request.MemberId, request.ResourceId, request.ExpiresAt, request.Priority }, ct)
                    : orchestrator.PlaceReservationAsync(
                        request.MemberId, request.ResourceId, request.ExpiresAt,
                        request.Priority, bearer, ct)));

        // Fulfilment pairs a reservation with the item that satisfies it; both ids go to both
        // paths.
        app.MapPost("/admin/v1/circulation/reservations/fulfill", (
            FulfillReservationRequest request,
            ICirculationOrchestrator orchestrator,
            HttpContext context, CancellationToken ct) =>
            PostApplication(orchestrator, context, ct,
                (bearer, _) => MachineContext.Current(context, out var trust)
                    ? MachineAuthorizedResult(orchestrator, bearer, trust,
                        ActionIntents.Admin_InstallationManage(), ActionIntents.CirculationReservationFulfill,
                        new { request.ReservationId, request.ItemId }, ct)
                    : orchestrator.FulfillReservationAsync(
                        request.ReservationId, request.ItemId, bearer, ct)));

        // Collect and lapse each act on a reservation by its id alone, differing only in intent
        // and orchestrator method.
        app.MapPost("/admin/v1/circulation/reservations/collect", (
            CollectHoldRequest request,
            ICirculationOrchestrator orchestrator,
            HttpContext context, CancellationToken ct) =>
            PostApplication(orchestrator, context, ct,
                (bearer, _) => MachineContext.Current(context, out var trust)
                    ? MachineAuthorizedResult(orchestrator, bearer, trust,
                        ActionIntents.Admin_InstallationManage(), ActionIntents.CirculationReservationCollect,
                        new { request.ReservationId }, ct)
                    : orchestrator.CollectHoldAsync(
                        request.ReservationId, bearer, ct)));

        // Same single-id body as collect, under CirculationReservationLapse.
        app.MapPost("/admin/v1/circulation/reservations/lapse", (
            LapseHoldRequest request,
            ICirculationOrchestrator orchestrator,
            HttpContext context, CancellationToken ct) =>
            PostApplication(orchestrator, context, ct,
                (bearer, _) => MachineContext.Current(context, out var trust)
                    ? MachineAuthorizedResult(orchestrator, bearer, trust,
                        ActionIntents.Admin_InstallationManage(), ActionIntents.CirculationReservationLapse,
                        new { request.ReservationId }, ct)
                    : orchestrator.LapseHoldAsync(
                        request.ReservationId, bearer, ct)));

        // Reservation read by the route's GUID, under CirculationReservationGet.
        app.MapGet("/admin/v1/circulation/reservations/{id:guid}", (
            Guid id,
            ICirculationOrchestrator orchestrator,
            HttpContext context, CancellationToken ct) =>
            GetApplication(orchestrator, context, ct,
                (bearer, innerCt) => MachineContext.Current(context, out var trust)
                    ? MachineAuthorizedResult(orchestrator, bearer, trust,
                        ActionIntents.Admin_InstallationManage(), ActionIntents.CirculationReservationGet,
                        new { id }, innerCt)
                    : orchestrator.GetReservationAsync(id, bearer, innerCt)));

        // Lists a member's reservations, keyed by the route's member GUID.
        app.MapGet("/admin/v1/circulation/reservations/by-member/{memberId:guid}", (
            Guid memberId,
            ICirculationOrchestrator orchestrator,
            HttpContext context, CancellationToken ct) =>
            GetApplication(orchestrator, context, ct,
                (bearer, innerCt) => MachineContext.Current(context, out var trust)
                    ? MachineAuthorizedResult(orchestrator, bearer, trust,
                        ActionIntents.Admin_InstallationManage(), ActionIntents.CirculationReservationListByMember,
                        new { memberId }, innerCt)
                    : orchestrator.ListReservationsByMemberAsync(memberId, bearer, innerCt)));

        // Lists reservations on a resource, keyed by the route's resource GUID.
        app.MapGet("/admin/v1/circulation/reservations/by-resource/{resourceId:guid}", (
            Guid resourceId,
            ICirculationOrchestrator orchestrator,
            HttpContext context, CancellationToken ct) =>
            GetApplication(orchestrator, context, ct,
                (bearer, innerCt) => MachineContext.Current(context, out var trust)
                    ? MachineAuthorizedResult(orchestrator, bearer, trust,
                        ActionIntents.Admin_InstallationManage(), ActionIntents.CirculationReservationListByResource,
                        new { resourceId }, innerCt)
                    : orchestrator.ListReservationsByResourceAsync(resourceId, bearer, innerCt)));

        // — CIRCULATION.CHARGES —
        app.MapPost("/admin/v1/circulation/charges/establish", (
            EstablishChargeRequest request,
            ICirculationOrchestrator orchestrator,
            HttpContext context, CancellationToken ct) =>
            PostApplication(orchestrator, context, ct,
                (bearer, _) => MachineContext.Current(context, out var trust)
                    ? MachineAuthorizedResult(orchestrator, bearer, trust,
                        ActionIntents.Admin_InstallationManage(), ActionIntents.CirculationChargeEstablish,
                        new { request.LoanId, request.Amount, request.Currency }, ct)
                    : orchestrator.EstablishChargeAsync(
                        request.LoanId, request.Amount, request.Currency, bearer, ct)));

        // The machine argument object carries ChargeId and MethodCode. ReferenceNumber is passed
        // only on the bearer path, to DischargeChargeAsync.
        app.MapPost("/admin/v1/circulation/charges/discharge", (
            DischargeChargeRequest request,
            ICirculationOrchestrator orchestrator,
            HttpContext context, CancellationToken ct) =>
            PostApplication(orchestrator, context, ct,
                (bearer, _) => MachineContext.Current(context, out var trust)
                    ? MachineAuthorizedResult(orchestrator, bearer, trust,
                        ActionIntents.Admin_InstallationManage(), ActionIntents.CirculationChargeDischarge,
                        new { request.ChargeId, request.MethodCode }, ct)
                    : orchestrator.DischargeChargeAsync(
                        request.ChargeId, request.MethodCode, request.ReferenceNumber, bearer, ct)));

        // Reconstitution routes use their own orchestrator. The two confirmations, DeclaredAt and
        // CorrectsManifestId are passed on both paths.
        app.MapPost("/admin/v1/reconstitution/declarations", (
            DeclareReconstitutionBoundaryRequest request,
            IReconstitutionAccountabilityOrchestrator orchestrator,
            HttpContext context, CancellationToken ct) =>
            PostApplication(orchestrator, context, ct,
                (bearer, _) => MachineContext.Current(context, out var trust)
                    ? MachineAuthorizedResult(orchestrator, bearer, trust,
                        ActionIntents.Admin_InstallationManage(), ActionIntents.ReconstitutionDeclare,
                        new { request.ConfirmedOutOfUse, request.ConfirmedEmpty, request.DeclaredAt, request.CorrectsManifestId }, ct)
                    : orchestrator.DeclareReconstitutionBoundaryAsync(
                        request.ConfirmedOutOfUse, request.ConfirmedEmpty,
                        request.DeclaredAt, request.CorrectsManifestId, bearer, ct)));

        // Coverage takes no arguments, so the machine path sends an empty object.
        app.MapGet("/admin/v1/reconstitution/coverage", (
            IReconstitutionAccountabilityOrchestrator orchestrator,
            HttpContext context, CancellationToken ct) =>
            GetApplication(orchestrator, context, ct,
                (bearer, innerCt) => MachineContext.Current(context, out var trust)
                    ? MachineAuthorizedResult(orchestrator, bearer, trust,
                        ActionIntents.Admin_InstallationManage(), ActionIntents.ReconstitutionCoverage,
                        new { }, innerCt)
                    : orchestrator.CoverageAsync(bearer, innerCt)));

        // Principal administration: establishing passes FullName, Kind and CreatedAt on both
        // paths.
        app.MapPost("/admin/v1/principals", (
            EstablishPrincipalRequest request,
            IPrincipalAdministrationOrchestrator orchestrator,
            HttpContext context, CancellationToken ct) =>
            PostApplication(orchestrator, context, ct,
                (bearer, _) => MachineContext.Current(context, out var trust)
                    ? MachineAuthorizedResult(orchestrator, bearer, trust,
                        ActionIntents.Admin_InstallationManage(), ActionIntents.AdminPrincipalEstablish,
                        new { request.FullName, request.Kind, request.CreatedAt }, ct)
                    : orchestrator.EstablishPrincipalAsync(
                        request.FullName, request.Kind, request.CreatedAt, bearer, ct)));

        // Suspension carries the principal id, a reason and DecidedAt on both paths.
        app.MapPost("/admin/v1/principals/suspend", (
            SuspendPrincipalRequest request,
            IPrincipalAdministrationOrchestrator orchestrator,
            HttpContext context, CancellationToken ct) =>
            PostApplication(orchestrator, context, ct,
                (bearer, _) => MachineContext.Current(context, out var trust)
                    ? MachineAuthorizedResult(orchestrator, bearer, trust,
                        ActionIntents.Admin_InstallationManage(), ActionIntents.AdminPrincipalSuspend,
                        new { request.PrincipalId, request.Reason, request.DecidedAt }, ct)
                    : orchestrator.SuspendPrincipalAsync(
                        request.PrincipalId, request.Reason, request.DecidedAt, bearer, ct)));

        // Restore carries the principal id and DecidedAt, without a reason.
        app.MapPost("/admin/v1/principals/restore", (
            RestorePrincipalRequest request,
            IPrincipalAdministrationOrchestrator orchestrator,
            HttpContext context, CancellationToken ct) =>
            PostApplication(orchestrator, context, ct,
                (bearer, _) => MachineContext.Current(context, out var trust)
                    ? MachineAuthorizedResult(orchestrator, bearer, trust,
                        ActionIntents.Admin_InstallationManage(), ActionIntents.AdminPrincipalRestore,
                        new { request.PrincipalId, request.DecidedAt }, ct)
                    : orchestrator.RestorePrincipalAsync(
                        request.PrincipalId, request.DecidedAt, bearer, ct)));

        // Retirement carries the same three fields as suspension: id, reason and DecidedAt.
        app.MapPost("/admin/v1/principals/retire", (
            RetirePrincipalRequest request,
            IPrincipalAdministrationOrchestrator orchestrator,
            HttpContext context, CancellationToken ct) =>
            PostApplication(orchestrator, context, ct,
                (bearer, _) => MachineContext.Current(context, out var trust)
                    ? MachineAuthorizedResult(orchestrator, bearer, trust,
                        ActionIntents.Admin_InstallationManage(), ActionIntents.AdminPrincipalRetire,
                        new { request.PrincipalId, request.Reason, request.DecidedAt }, ct)
                    : orchestrator.RetirePrincipalAsync(
                        request.PrincipalId, request.Reason, request.DecidedAt, bearer, ct)));

        // Standing-authority routes use IAuthorizationPolicyAdministrationOrchestrator. Assignment
        // names the principal, the authority, its Bearers and DecidedAt.
        app.MapPost("/admin/v1/authority", (
            AssignStandingAuthorityRequest request,
            IAuthorizationPolicyAdministrationOrchestrator orchestrator,
            HttpContext context, CancellationToken ct) =>
            PostApplication(orchestrator, context, ct,
                (bearer, _) => MachineContext.Current(context, out var trust)
                    ? MachineAuthorizedResult(orchestrator, bearer, trust,
                        ActionIntents.Admin_InstallationManage(), ActionIntents.AdminPolicyAssign,
                        new { request.Principal, request.Authority, request.Bearers, request.DecidedAt }, ct)
                    : orchestrator.AssignStandingAuthorityAsync(
                        request.Principal, request.Authority, request.Bearers,
                        request.DecidedAt, bearer, ct)));

        // Revocation carries principal, authority and DecidedAt but no Bearers.
        app.MapPost("/admin/v1/authority/revoke", (
            RevokeStandingAuthorityRequest request,
            IAuthorizationPolicyAdministrationOrchestrator orchestrator,
            HttpContext context, CancellationToken ct) =>
            PostApplication(orchestrator, context, ct,
                (bearer, _) => MachineContext.Current(context, out var trust)
                    ? MachineAuthorizedResult(orchestrator, bearer, trust,
                        ActionIntents.Admin_InstallationManage(), ActionIntents.AdminPolicyRevoke,
                        new { request.Principal, request.Authority, request.DecidedAt }, ct)
                    : orchestrator.RevokeStandingAuthorityAsync(
                        request.Principal, request.Authority,
                        request.DecidedAt, bearer, ct)));

        // Self-assignment carries no Principal field, unlike assign; only Authority, Bearers and
        // DecidedAt are sent, along with the bearer.
        app.MapPost("/admin/v1/authority/self-assign", (
            SelfAssignStandingAuthorityRequest request,
            IAuthorizationPolicyAdministrationOrchestrator orchestrator,
            HttpContext context, CancellationToken ct) =>
            PostApplication(orchestrator, context, ct,
                (bearer, _) => MachineContext.Current(context, out var trust)
                    ? MachineAuthorizedResult(orchestrator, bearer, trust,
                        ActionIntents.Admin_InstallationManage(), ActionIntents.AdminPolicySelfAssign,
                        new { request.Authority, request.Bearers, request.DecidedAt }, ct)
                    : orchestrator.SelfAssignStandingAuthorityAsync(
                        request.Authority, request.Bearers,
                        request.DecidedAt, bearer, ct)));

        // A GET whose bearer path calls PromoteSoleAdminAsync, with an empty argument object on
        // the machine path under AdminPolicyPromoteSoleAdmin.
        app.MapGet("/admin/v1/authority/bootstrap", (
            IAuthorizationPolicyAdministrationOrchestrator orchestrator,
            HttpContext context, CancellationToken ct) =>
            GetApplication(orchestrator, context, ct,
                (bearer, innerCt) => MachineContext.Current(context, out var trust)
                    ? MachineAuthorizedResult(orchestrator, bearer, trust,
                        ActionIntents.Admin_InstallationManage(), ActionIntents.AdminPolicyPromoteSoleAdmin,
                        new { }, innerCt)
                    : orchestrator.PromoteSoleAdminAsync(bearer, innerCt)));

        // The optional kind query value chooses the call. Null lists all principals; any value,
        // even empty, goes to ListPrincipalsByKindAsync. The machine path receives kind as given,
        // null included.
        app.MapGet("/admin/v1/principals", (
            string? kind,
            IPrincipalAdministrationOrchestrator orchestrator,
            HttpContext context, CancellationToken ct) =>
            GetApplication(orchestrator, context, ct,
                (bearer, innerCt) => MachineContext.Current(context, out var trust)
                    ? MachineAuthorizedResult(orchestrator, bearer, trust,
                        ActionIntents.Admin_InstallationManage(), ActionIntents.AdminPrincipalList,
                        new { kind }, innerCt)
                    : (kind is null
                        ? orchestrator.ListPrincipalsAsync(bearer, innerCt)
                        : orchestrator.ListPrincipalsByKindAsync(kind, bearer, innerCt))));

        // Principal read by the route's GUID.
        app.MapGet("/admin/v1/principals/{id:guid}", (
            Guid id,
            IPrincipalAdministrationOrchestrator orchestrator,
            HttpContext context, CancellationToken ct) =>
            GetApplication(orchestrator, context, ct,
                (bearer, innerCt) => MachineContext.Current(context, out var trust)
                    ? MachineAuthorizedResult(orchestrator, bearer, trust,
                        ActionIntents.Admin_InstallationManage(), ActionIntents.AdminPrincipalGet,
                        new { id }, innerCt)
                    : orchestrator.GetPrincipalAsync(id, bearer, innerCt)));

        // Lists standing authority held by one principal, keyed by the route's principal GUID.
        app.MapGet("/admin/v1/authority/by-principal/{principalId:guid}", (
            Guid principalId,
            IAuthorizationPolicyAdministrationOrchestrator orchestrator,
            HttpContext context, CancellationToken ct) =>
            GetApplication(orchestrator, context, ct,
                (bearer, innerCt) => MachineContext.Current(context, out var trust)
                    ? MachineAuthorizedResult(orchestrator, bearer, trust,
                        ActionIntents.Admin_InstallationManage(), ActionIntents.AdminPolicyListByPrincipal,
                        new { principalId }, innerCt)
                    : orchestrator.ListStandingAuthorityAsync(principalId, bearer, innerCt)));

        // Runs the human first-credential ceremony as a fixed sequence of awaited steps, each
        // after the previous, with no try/catch. An exception at any step ends the request before
        // the later steps run; for example, a throw from RecordFirstOwnerAsync leaves MarkIssued
        // and token minting unrun.
        app.MapPost("/admin/v1/humans/credentials", async (
            IssueHumanCredentialRequest request,
            HttpContext context, CancellationToken ct) =>
        {
            // A request that BindingCapability does not recognise gets 404, so the route answers
            // as if it did not exist.
            if (!BindingCapability.IsBindingRequest(context))
            {
                return StatusCode(StatusCodes.Status404NotFound);
            }

            // Checked before any ceremony material is touched, so once a human is bound, a further
            // call gets 409 without recovering a threshold or unsealing anything.
            if (await FirstRunReadModel.HumanAlreadyBoundAsync(ct))
            {
                return StatusCode(StatusCodes.Status409Conflict);
            }

            var issuer = context.RequestServices.GetRequiredService<SystemChallengeIssuer>();
            // The threshold is recovered from the PIN, wrapped as a HumanPin, together with the
            // full name; the result feeds the unseal step.
            var threshold = await issuer.RecoverThresholdAsync(
                new HumanPin(request.ThresholdPin), request.FullName, ct);
            // Unseals the grant with the recovered threshold, the Argon value and share A. The
            // null-forgiving operator asserts the result is not null.
            var grant = (await issuer.UnsealGrantAsync(
                threshold, request.Argon, new CredentialMaterial(request.ShareA), ct))!;
            // Enacts the issuance with no context passed (ctx: null); its result supplies every
            // field of the reply below.
            var established = await context.RequestServices.GetRequiredService<IKeyHandling>()
                .EnactIssuanceAsync(grant, request.At, ctx: null, ct);

            // Only an explicit false continues. Any other SealedReconstitution value returns 403
            // before the signing, ownership and issued-marking steps.
            if (established.SealedReconstitution is not false)
            {
                return StatusCode(StatusCodes.Status403Forbidden);
            }

            // Signing comes after the issuance check and before the first owner is recorded.
            await request.SignSealed();

            var ownership = context.RequestServices.GetRequiredService<InstallationOwnership>();
            // Records the first owner from the request's OwnershipOrigin.
            await ownership.RecordFirstOwnerAsync(request.OwnershipOrigin, ct);

            var authorization = context.RequestServices.GetRequiredService<IAuthorizationService>();
            // Authorizes the established principal for the installation-manage intent at
            // request.At. The call is awaited before MarkIssued, and its returned value is
            // discarded with _.
            _ = await authorization.AuthorizeAsync(
                established.Principal,
                new OperationEnvelope(ActionIntents.Admin_InstallationManage(), "ServiceHost.IssueHumanCredential"),
                request.At, ct);

            // Marked issued only after all earlier steps completed without throwing.
            await request.MarkIssued();

            // Tokens are optional. When SystemChallengeGate.Present returns null, no operational
            // access is read and both tokens come back null.
            var ungated = SystemChallengeGate.Present(
                context.RequestServices.GetRequiredService<ISystemKeyStore>());
            // With a gate present, request.Argon must be set; a null Argon throws
            // InvalidOperationException here, after the credential is already marked issued.
            var access = ungated is null
                ? null
                : await ungated.Store.ReadOperationalAsync(
                    request.Argon ?? throw new InvalidOperationException("unset"), ct);
            // A token pair is minted only when operational access was read, with a twelve-hour
            // lifetime.
            var pair = access is null
                ? null
                : await context.RequestServices.GetRequiredService<StandingAccess>().MintAsync(
                    access, TimeSpan.FromHours(12), ct);

            // The reply carries the issuance result's fields; accessToken and refreshToken are
            // JSON null when no pair was minted.
            return Ok(new
            {
                status = "issued",
                principal = established.Principal.ToString(),
                credentialIssuance = established.IssuanceCorrelation.ToString(),
                firstOwner = established.IsFirstOwner,
                firstRun = established.FirstRun,
                sealedReconstitution = established.SealedReconstitution,
                binding = established.Binding,
                at = established.At,
                accessToken = pair?.AccessToken,
                refreshToken = pair?.RefreshToken,
            });
        });

        // Credential reset runs in three guarded steps, each with its own status code: 404 for a
        // non-binding request, 400 for a failed challenge and 409 when no founding reconstitution
        // exists. Only then is the override enacted.
        app.MapPost("/admin/v1/humans/credentials/reset", async (
            ResetHumanCredentialRequest request,
            HttpContext context, CancellationToken ct) =>
        {
            if (!BindingCapability.IsBindingRequest(context))
            {
                return StatusCode(StatusCodes.Status404NotFound);
            }

            var source = context.RequestServices.GetRequiredService<ContainerReconstitutionSource>();
            // The claim and response are verified as a Solution before anything is looked up; a
            // failed check answers 400.
            if (!await source.VerifyChallenge(new Solution(request.Claim, request.Response), ct))
            {
                return StatusCode(StatusCodes.Status400BadRequest);
            }

            // The override targets the founding sealed reconstitution; without one the route
            // answers 409.
            var founding = await context.RequestServices.GetRequiredService<SealedReconstitutionRepository>()
                .FindFoundingAsync(ct);
            if (founding is null)
            {
                return StatusCode(StatusCodes.Status409Conflict);
            }

            // Enacts the override on the founding record's Id with both approvers and a null
            // context. Only its trace id and publication state are returned.
            var result = await context.RequestServices.GetRequiredService<IKeyHandling>().EnactOverrideAsync(
                new OverrideRequest(
                    founding.Value.Id,
                    new OverrideApproval(request.Approver, request.Approver2)),
                ctx: null, ct);
            return Ok(new
            {
                status = "reset",
                observableTraceId = result.ObservableTraceId.ToString(),
                publicationState = result.PublicationState,
            });
        });

        // Revocation resolves the principal and an issuance policy from the request, then enacts
        // the revocation with both approvers. It has the same 404 guard as the other ceremony
        // routes and no guard of its own after that.
        app.MapPost("/admin/v1/humans/credentials/revoke", async (
            RevokeHumanCredentialRequest request,
            HttpContext context, CancellationToken ct) =>
        {
            if (!BindingCapability.IsBindingRequest(context))
            {
                return StatusCode(StatusCodes.Status404NotFound);
            }

            // request.Principal must be set, since .Value on an empty nullable throws
            // InvalidOperationException. The lookup must also find the principal, because
            // principal! is dereferenced below.
            var principal = await context.RequestServices.GetRequiredService<IPrincipalDirectory>()
                .FindByIdAsync(request.Principal!.Value, ct);
            // The raw Body is parsed again to reach the policy's raw JSON; the using disposes the
            // parsed document when the handler ends.
            using var document = System.Text.Json.JsonDocument.Parse(request.Body);
            // nameof(request.Policy) yields the property name "Policy", and GetProperty matches it
            // case-sensitively, throwing when it is absent. The raw text is then deserialized as
            // CredentialContracts.IssuancePolicyType and cast to IIssuancePolicy.
            var policy = (IIssuancePolicy)System.Text.Json.JsonSerializer
                .Deserialize(document.RootElement.GetProperty(nameof(request.Policy)).GetRawText(),
                    CredentialContracts.IssuancePolicyType)!;
            // The revocation is built from the resolved principal, the two approvers and the
            // deserialized policy, with a null context.
            var result = await context.RequestServices.GetRequiredService<IKeyHandling>().EnactRevocationAsync(
                new RevocationRequest(
                    principal!.Principal,
                    new QuorumApproval(request.Approver!, request.Approver2!),
                    policy),
                ctx: null, ct);
            return Ok(new
            {
                status = "reconstitution_corrected",
                observableTraceId = result.ObservableTraceId.ToString(),
                publicationState = result.PublicationState,
            });
        });

        // On the machine path the argument object holds only ArchiveVersion. ServiceContext,
        // Payload, StorageStatement and WitnessRecord reach only the bearer path.
        app.MapPost("/admin/v1/migration/import", (
            ImportRequest request,
            IMigrationOrchestrator orchestrator,
            HttpContext context, CancellationToken ct) =>
            PostApplication(orchestrator, context, ct,
                (bearer, _) => MachineContext.Current(context, out var trust)
                    ? MachineAuthorizedResult(orchestrator, bearer, trust,
                        ActionIntents.Admin_InstallationManage(), ActionIntents.MigrationImport,
                        new { request.ArchiveVersion }, ct)
                    : orchestrator.ImportAsync(
                        request.ArchiveVersion, request.ServiceContext,
                        request.Payload, request.StorageStatement, request.WitnessRecord,
                        bearer, ct)));

        // The machine argument object lists the eight served-port, CORS and backup fields.
        // request.At reaches only SetConfigurationAsync on the bearer path.
        app.MapPost("/admin/v1/configuration/set", (
            SetInstitutionalConfigurationRequest request,
            IInstitutionalConfigurationOrchestrator orchestrator,
            HttpContext context, CancellationToken ct) =>
            PostApplication(orchestrator, context, ct,
                (bearer, _) => MachineContext.Current(context, out var trust)
                    ? MachineAuthorizedResult(orchestrator, bearer, trust,
                        ActionIntents.Admin_InstallationManage(), ActionIntents.ConfigurationSet,
                        new
                        {
                            request.ServedPort, request.CorsProfile,
                            request.BackupCadence, request.BackupHourLocal,
                            request.BackupDayOfWeek, request.BackupDestination,
                            request.BackupRetentionDays, request.BackupExternalCopyDirectory,
                        }, ct)
                    : orchestrator.SetConfigurationAsync(
                        request.At, request.ServedPort, request.CorsProfile,
                        request.BackupCadence, request.BackupHourLocal,
                        request.BackupDayOfWeek, request.BackupDestination,
                        request.BackupRetentionDays, request.BackupExternalCopyDirectory,
                        bearer, ct)));

        // Configuration read with no arguments; the machine path sends an empty object.
        app.MapGet("/admin/v1/configuration", (
            IInstitutionalConfigurationOrchestrator orchestrator,
            HttpContext context, CancellationToken ct) =>
            GetApplication(orchestrator, context, ct,
                (bearer, innerCt) => MachineContext.Current(context, out var trust)
                    ? MachineAuthorizedResult(orchestrator, bearer, trust,
                        ActionIntents.Admin_InstallationManage(), ActionIntents.ConfigurationGet,
                        new { }, innerCt)
                    : orchestrator.GetConfigurationAsync(bearer, innerCt)));

        // Both parameters PostApplication hands the lambda are discarded; LiftSealAsync does the
        // work with the request, orchestrator and context captured here.
        app.MapPost("/admin/v1/recovery/lift", async (
            RecoverInstitutionalAdministrationRequest request,
            IRecoveryOrchestrator orchestrator,
            HttpContext context, CancellationToken ct) =>
            await PostApplication(orchestrator, context, ct,
                (_, _) => LiftSealAsync(request, orchestrator, context, ct)));

        // Reports first-run state together with any ceremony result that the hold releases for
        // this request.
        app.MapGet("/first-run/state", async (
            FirstRunReadModel readModel,
            BindingCeremonyChannel channel,
            HttpContext context, CancellationToken ct) =>
        {
            // A request that ProvingRequest rejects gets 401 with a JSON error before any state is
            // read.
            if (!FirstRunReadModel.ProvingRequest(context))
            {
                return Json(new { error = "unauthorized" }, statusCode: 401);
            }
            // The deployment mode comes from the host-tier report registered at startup. It goes
            // to the read model as its string form and to the hold as the value itself.
            var deployment = context.RequestServices.GetRequiredService<HostTierReport>().Mode;
            var state = await readModel.ReadAsync(deployment.ToString(), ct);
            // The channel's TakeResult is passed as a method, so the hold decides whether and when
            // a result is taken; null means there is no result to show.
            var result = await FirstRunHold.HoldForResultAsync(deployment, channel.TakeResult);
            if (result is not null)
            {
                // Only a non-null result is self-authorized, at the current UTC time, and the
                // returned value replaces it.
                result = await FirstRunHold.SelfAuthorizeResultAsync(
                    result, context.RequestServices.GetRequiredService<IAuthorizationService>(),
                    DateTimeOffset.UtcNow, ct);
            }
            // state is always present and result is either null or a projection. Key names follow
            // the member names, so owner_held_until_new_password keeps its underscores under the
            // default web casing.
            return Ok(new { state, result = result is null ? null : (object?)new
                {
                    // Each credential is reduced to presentation, payload and management; no other
                    // member of it is sent.
                    status = result.Status,
                    ownershipOrigin = result.OwnershipOrigin,
                    owner_held_until_new_password = result.HoldsRecoveryVerb,
                    credentials = result.Credentials.Select(c => new
                        { presentation = c.Presentation, payload = c.Payload, management = c.Management }),
                }});
        });

        // Starts the server and returns only at shutdown; every route and middleware must already
        // be in place at this point.
        await app.RunAsync();
    }

    /// <summary>
    /// Lifts the seal without a bearer. It locates the founding sealed reconstitution and hands it
    /// to the recovery orchestrator with the request's approvers and challenge answer.
    /// </summary>
    private static async Task<ApplicationOutcome> LiftSealAsync(
        RecoverInstitutionalAdministrationRequest request,
        IRecoveryOrchestrator orchestrator,
        HttpContext context, CancellationToken ct)
    {
        // The founding record is looked up first; without one, the NotFound outcome is returned
        // and the orchestrator is never called.
        var founding = await context.RequestServices
            .GetRequiredService<SealedReconstitutionRepository>().FindFoundingAsync(ct);
        // Otherwise the founding Id, an OverrideApproval of the two approvers, and the claim and
        // response go to the orchestrator, with a null context and a null bearer typed as string?.
        return founding is null
            ? new ApplicationOutcome.NotFound()
            : await orchestrator.RecoverInstitutionalAdministrationAsync(
                founding.Value.Id,
                new Pelveza.Contracts.OverrideApproval(request.Approver, request.Approver2),
                request.Claim, request.Response,
                null /* ctx */, (string?)null /* bearer */, ct);
    }
}
