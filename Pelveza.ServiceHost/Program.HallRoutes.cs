/*
 * Builds the hall's web host in two configuration passes: a small bootstrap pass finds the content
 * root, then the full layered configuration is read and checked for port, address, database and
 * environment rules before any service is registered. After domain services, the edge
 * authentication scheme and authorization are added, the pipeline runs an exception handler first.
 * That handler turns a fixed set of domain exceptions into JSON bodies with 409, 422, 400 or 403
 * and everything else into 500, and each response is stamped with the request's trace identifier.
 * Every /hall/v0 route requires an authenticated user plus one action key and hands the
 * established actor to an orchestrator. The file also supplies the options type, an adapter that
 * passes machine-trust checks through to the gate, and a Windows registry probe that produces a
 * machine fingerprint.
 */
using System.Net;
using System.Security.Claims;
using Pelveza.Authentication;
using Pelveza.Authorization;
using Pelveza.Circulation;
using Microsoft.AspNetCore.Authentication;
using Pelveza.Composition;
using Pelveza.Contracts;
using Pelveza.Deployment;
using Pelveza.Kernel;
using Pelveza.Licensing;
using Pelveza.MachineTrustGate;
using Pelveza.Monitoring;
using Pelveza.Orchestration;
using Pelveza.Persistence;
using Pelveza.Persistence.Postgres;
using Pelveza.PrincipalAdministration;
using Pelveza.InstitutionalConfiguration.Persistence.Postgres;
using Pelveza.ReconstitutionAccountability;
using Pelveza.ReconstitutionAccountability.Persistence.Postgres;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Win32;
using Npgsql;

namespace Pelveza.ServiceHost;

/// <summary>
/// Holds the PelvezaHall settings filled by ReadOptions. BuildHost reads it once from the bootstrap
/// configuration and again from the full configuration, and only the second copy is validated and
/// used for Kestrel.
/// </summary>
public sealed class HallEdgeOptions
{
    /// <summary>
    /// Only the bootstrap copy of this value matters, because it must be handed to
    /// WebApplication.CreateBuilder before the full configuration exists; null leaves the builder's
    /// usual content root.
    /// </summary>
    public string? ContentRootPath { get; set; }
    /// <summary>
    /// Any non-blank value makes ValidateProfile throw, so a hall configuration that passes
    /// validation always leaves this unset.
    /// </summary>
    public string? CubicleAddress { get; set; }
    /// <summary>
    /// Kept when PelvezaHall:Port is blank or absent; 7451 equals the only port IsPortAssigned
    /// accepts for production and release, so an unset port passes there.
    /// </summary>
    public int Port { get; set; } = 7451;
    /// <summary>
    /// Filled from PelvezaHall:Environment, but ValidateProfile and IsPortAssigned go by the host's
    /// EnvironmentName, not by this value.
    /// </summary>
    public string Environment { get; set; } = "development";
    /// <summary>
    /// Stays empty when not configured, which ValidateProfile rejects in every environment,
    /// development included.
    /// </summary>
    public string DatabaseConnectionString { get; set; } = string.Empty;
}

public partial class Program
{
    /// <summary>
    /// Returns a configured application without starting it. Configuration failures throw
    /// HallEdgeBootstrapException before builder.Build(), so no host is created when the profile is
    /// rejected.
    /// </summary>
    public static WebApplication BuildHost(string[] args)
    {
        // A minimal configuration is read first because ContentRootPath has to be supplied through
        // WebApplicationOptions at creation; this pass sees only appsettings.json and environment
        // variables, not command-line arguments or user secrets.
        var bootstrap = new ConfigurationBuilder()
            .AddJsonFile("appsettings.json", optional: true, reloadOnChange: false)
            .AddEnvironmentVariables()
            .Build();
        // A non-integer PelvezaHall:Port already throws here, before the host builder exists.
        var bootstrapOptions = ReadOptions(bootstrap);

        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = bootstrapOptions.ContentRootPath,
            ApplicationName = "Pelveza.ServiceHost"
        });

        // Later sources override earlier ones, so precedence is JSON, environment-specific JSON,
        // user secrets, environment variables, then command line. Example: PelvezaHall:Port=7451
        // in appsettings.json and --PelvezaHall:Port=8000 on the command line yields 8000.
        builder.Configuration
            .AddJsonFile("appsettings.json", optional: true, reloadOnChange: false)
            .AddJsonFile($"appsettings.{builder.Environment.EnvironmentName}.json", optional: true, reloadOnChange: false)
            .AddUserSecrets<HallEdgeOptions>(optional: true)
            .AddEnvironmentVariables()
            .AddCommandLine(args);

        // This second read reflects every source above; it is the copy validated next and captured
        // by the Kestrel callback.
        var hallEdgeOptions = ReadOptions(builder.Configuration);
        // Runs before any service registration, so a bad profile stops BuildHost without
        // registering anything.
        ValidateProfile(builder.Environment, hallEdgeOptions);

        // Only changes hosting behaviour when the process is started as a Windows service; run
        // from a console it behaves like a normal host.
        builder.Host.UseWindowsService();
        // The callback runs when Kestrel configures its options, after BuildHost returns, and uses
        // the options captured above rather than rereading configuration.
        builder.WebHost.ConfigureKestrel((context, options) =>
        {
            var address = ResolveHallEdgeAddress(context.HostingEnvironment, hallEdgeOptions);
            // Binds one endpoint on the validated port, at the address ResolveHallEdgeAddress
            // returns for the hosting environment.
            options.Listen(address, hallEdgeOptions.Port);
        });

        // Registers the problem-details service; the error body in the handler below is written by
        // hand and does not go through it.
        builder.Services.AddProblemDetails();
        builder.Services.AddPelvezaLicensingGate();
        // A factory is used so the adapter gets the resolved gate, a new DeploymentMachineProbe
        // and the full builder configuration; as a singleton, the factory runs at most once per
        // container.
        builder.Services.AddSingleton<IMachineTrustVerifier>(sp =>
            new MachineTrustGateAdapter(
                sp.GetRequiredService<IMachineTrustGate>(),
                new DeploymentMachineProbe(),
                builder.Configuration));
        // These registrations run in call order; for a service type registered more than once,
        // single resolution returns the last registration.
        builder.Services.AddPelvezaDeploymentCore();
        builder.Services.AddPelvezaApplicationEdge();
        builder.Services.AddPelvezaComposition();
        builder.Services.AddPelvezaKernelCore();
        builder.Services.AddPelvezaDomainCore();
        builder.Services.AddPelvezaPrincipalCore();
        builder.Services.AddPelvezaPrincipalAdministration();
        builder.Services.AddPelvezaAuthenticationCore();
        builder.Services.AddPelvezaInstitutionalConfiguration();
        builder.Services.AddPelvezaMonitoringCore();
        builder.Services.AddPelvezaAcquisitions();
        builder.Services.AddPelvezaCirculation();
        // BindSite is a static call made during registration, outside the container, with the two
        // NoTerms constants as its input.
        OperationalCirculationCalendarTerms.BindSite(new[]
        {
            OperationalCirculationCalendarTerms.NoTermsSite,
            OperationalCirculationCalendarTerms.NoTermsCulture
        });
        builder.Services.AddPelvezaReconstitutionAccountability();
        builder.Services.AddPelvezaAuthorization();
        // EdgeAuthentication.Scheme becomes the default scheme, so UseAuthentication runs
        // EdgeAuthenticationHandler on every request and the routes' RequireAuthenticatedUser
        // depends on it; no scheme options are set.
        builder.Services.AddAuthentication(EdgeAuthentication.Scheme)
            .AddScheme<AuthenticationSchemeOptions, EdgeAuthenticationHandler>(EdgeAuthentication.Scheme, _ => { });
        builder.Services.AddAuthorization();

        // Service registration ends here; everything after configures the request pipeline, whose
        // order is the order of these calls.
        var app = builder.Build();
        // Registered first so it wraps the request-id middleware, authentication, authorization
        // and every endpoint; an exception from any of them is handled by this inner app.
        app.UseExceptionHandler(errorApp =>
        {
            errorApp.Run(async context =>
            {
                // The error is null when no exception was captured, and null then counts as
                // unknown below.
                var exception = context.Features.Get<Microsoft.AspNetCore.Diagnostics.IExceptionHandlerFeature>()
                    ?.Error;

                // Only these types count as known; known decides between a client status and 500,
                // and these same types are the ones whose own message SafePublicMessage returns.
                bool known = exception is ContractValidationException
                    or BoundaryVersionConflictException
                        or PrincipalAdministrationException
                        or AuthorizationAdministrationException
                        or PrincipalRegistryConflictException
                        or HallOperationalHouseKeyBootstrapException
                        or MonitoringHostConfigurationException
                        or AcquisitionRefinementException
                        or AcquisitionRefinementReferenceException
                        or AcquisitionRefinementConflictException
                        or AcquisitionLifecycleConflictException
                        or CirculationRefinementException
                        or CirculationAdministrationException
                        or CirculationReferenceException
                        or CirculationLifecycleConflictException
                        or ReconstitutionAccountabilityWorkingSetConflictException;

                context.Response.ContentType = "application/json";
                // For a known exception the status is picked in order: the conflict set gives 409,
                // else the reference set 422, else the bad-request set 400, else 403. Examples:
                // CirculationLifecycleConflictException gives 409, CirculationReferenceException
                // 422, CirculationRefinementException 400, while ContractValidationException and
                // PrincipalAdministrationException match none of the sets and get 403. Anything
                // outside the known list gets 500.
                context.Response.StatusCode = known
                    ? (exception is BoundaryVersionConflictException or PrincipalRegistryConflictException or AcquisitionLifecycleConflictException or CirculationLifecycleConflictException or ReconstitutionAccountabilityWorkingSetConflictException
                        ? (int)HttpStatusCode.Conflict
                        : exception is CirculationReferenceException or AcquisitionRefinementReferenceException or InstitutionalTermReferenceException or OperationalMaterialReferenceException
                            ? (int)HttpStatusCode.UnprocessableEntity
                            : (exception is AcquisitionRefinementConflictException or AcquisitionRefinementException or CirculationRefinementException or CirculationAdministrationException or InstitutionalTermAdministrationException or InstitutionalTermConflictException or InstitutionalTermReferenceException or OperationalMaterialAdministrationException or OperationalMaterialConflictException or OperationalMaterialReferenceException or HallOperationalHouseKeyBootstrapException or ReconstitutionAccountabilityBoundaryHistoryProjectorException or ReconstitutionAccountabilityProjectionException or ReconstitutionAccountabilityImmutabilityException or MonitoringHostConfigurationException
                                ? (int)HttpStatusCode.BadRequest
                                : (int)HttpStatusCode.Forbidden))
                    : (int)HttpStatusCode.InternalServerError;

                // Title and detail carry the same text, and requestId is the request's
                // TraceIdentifier, the value the request-id middleware writes as a header.
                await context.Response.WriteAsJsonAsync(new
                {
                    type = "urn:pelveza:acceptance-boundary",
                    title = SafePublicMessage(exception, known),
                    status = context.Response.StatusCode,
                    detail = SafePublicMessage(exception, known),
                    requestId = RequestId(context)
                });
            });
        });
        // The header is set before calling next so it is in place before any later component
        // starts the response; headers cannot be added once the body has begun.
        app.Use(async (context, next) =>
        {
            context.Response.Headers["X-Pelveza-Request-Id"] = RequestId(context);
            await next();
        });
        // Authentication must precede authorization so the route policies see the principal set by
        // the edge handler.
        app.UseAuthentication();
        app.UseAuthorization();

        // Each route's policy combines an authenticated user with an
        // ActionAuthorizationRequirement carrying one action key, and the policy is evaluated
        // before the handler body runs.
        app.MapGet("/hall/v0/status", async (IDeploymentReadinessOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
        {
            var principal = http.User
                ?? throw new InvalidOperationException("Verified edge principal is required.");

            // EstablishedActor derives the acting party from the authenticated request, and the
            // readiness snapshot is returned with 200.
            return Results.Ok(await orchestrator.ObserveAsync(EdgeAuthentication.EstablishedActor(http), ct));
        }).RequireAuthorization(policy => policy
            .RequireAuthenticatedUser()
            .AddRequirements(new ActionAuthorizationRequirement(ActionKeys.DeploymentHallStatus)))
            .WithName("Hall-v0-Status");

        // Same shape as the status route but gated by DeploymentLicenseRead instead of
        // DeploymentHallStatus, so the two can be granted separately.
        app.MapGet("/hall/v0/license/status", async (IDeploymentReadinessOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
        {
            var principal = http.User
                ?? throw new InvalidOperationException("Verified edge principal is required.");

            return Results.Ok(await orchestrator.ObserveLicenseAsync(EdgeAuthentication.EstablishedActor(http), ct));
        }).RequireAuthorization(policy => policy
            .RequireAuthenticatedUser()
            .AddRequirements(new ActionAuthorizationRequirement(ActionKeys.DeploymentLicenseRead)))
            .WithName("Hall-v0-License-Status");

        // Location routes share one pattern: the JSON body binds to the request type, the
        // orchestrator call receives the actor, and the result goes back as 200; failures reach
        // the client only through the exception handler's mapped status.
        app.MapPost("/hall/v0/locations", async (CreateLocationRequest request, IApplicationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
                Results.Ok(await orchestrator.CreateLocationAsync(EdgeAuthentication.EstablishedActor(http), request, ct)))
            .RequireAuthorization(p => p.RequireAuthenticatedUser().AddRequirements(new ActionAuthorizationRequirement(ActionKeys.LocationCreate)));
        app.MapPut("/hall/v0/locations", async (UpdateLocationRequest request, IApplicationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
                Results.Ok(await orchestrator.UpdateLocationAsync(EdgeAuthentication.EstablishedActor(http), request, ct)))
            .RequireAuthorization(p => p.RequireAuthenticatedUser().AddRequirements(new ActionAuthorizationRequirement(ActionKeys.LocationUpdate)));
        // Deactivation is a POST on its own path with a request body, not a DELETE.
        app.MapPost("/hall/v0/locations/deactivate", async (DeactivateLocationRequest request, IApplicationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
                Results.Ok(await orchestrator.DeactivateLocationAsync(EdgeAuthentication.EstablishedActor(http), request, ct)))
            .RequireAuthorization(p => p.RequireAuthenticatedUser().AddRequirements(new ActionAuthorizationRequirement(ActionKeys.LocationDeactivate)));
        app.MapGet("/hall/v0/locations", async (IApplicationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
                Results.Ok(await orchestrator.ListLocationsAsync(EdgeAuthentication.EstablishedActor(http), ct)))
            .RequireAuthorization(p => p.RequireAuthenticatedUser().AddRequirements(new ActionAuthorizationRequirement(ActionKeys.LocationObserve)));
        // Single-record reads return 404 when the orchestrator yields null; with the guid
        // constraint a non-GUID segment never matches this route.
        app.MapGet("/hall/v0/locations/{id:guid}", async (Guid id, IApplicationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
            await orchestrator.GetLocationAsync(EdgeAuthentication.EstablishedActor(http), id, ct) is { } location
                ? Results.Ok(location) : Results.NotFound())
            .RequireAuthorization(p => p.RequireAuthenticatedUser().AddRequirements(new ActionAuthorizationRequirement(ActionKeys.LocationObserve)));

        // History needs LocationRead while the list and single read need LocationObserve, so a
        // caller may see a location without being allowed its history.
        app.MapGet("/hall/v0/locations/{id:guid}/history", async (Guid id, IApplicationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
                Results.Ok(await orchestrator.GetLocationHistoryAsync(EdgeAuthentication.EstablishedActor(http), id, ct)))
            .RequireAuthorization(p => p.RequireAuthenticatedUser().AddRequirements(new ActionAuthorizationRequirement(ActionKeys.LocationRead)));

        // Resources follow the location pattern, with retire as the POST counterpart of
        // deactivate.
        app.MapPost("/hall/v0/resources", async (CreateResourceRequest request, IApplicationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
                Results.Ok(await orchestrator.CreateResourceAsync(EdgeAuthentication.EstablishedActor(http), request, ct)))
            .RequireAuthorization(p => p.RequireAuthenticatedUser().AddRequirements(new ActionAuthorizationRequirement(ActionKeys.ResourceCreate)));
        app.MapPut("/hall/v0/resources", async (UpdateResourceRequest request, IApplicationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
                Results.Ok(await orchestrator.UpdateResourceAsync(EdgeAuthentication.EstablishedActor(http), request, ct)))
            .RequireAuthorization(p => p.RequireAuthenticatedUser().AddRequirements(new ActionAuthorizationRequirement(ActionKeys.ResourceUpdate)));
        app.MapPost("/hall/v0/resources/retire", async (RetireResourceRequest request, IApplicationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
                Results.Ok(await orchestrator.RetireResourceAsync(EdgeAuthentication.EstablishedActor(http), request, ct)))
            .RequireAuthorization(p => p.RequireAuthenticatedUser().AddRequirements(new ActionAuthorizationRequirement(ActionKeys.ResourceRetire)));
        // search comes from the query string and may be absent, in which case null is passed to
        // the orchestrator.
        app.MapGet("/hall/v0/resources", async (string? search, IApplicationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
                Results.Ok(await orchestrator.ListResourcesAsync(EdgeAuthentication.EstablishedActor(http), search, ct)))
            .RequireAuthorization(p => p.RequireAuthenticatedUser().AddRequirements(new ActionAuthorizationRequirement(ActionKeys.ResourceObserve)));
        app.MapGet("/hall/v0/resources/{id:guid}", async (Guid id, IApplicationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
            await orchestrator.GetResourceAsync(EdgeAuthentication.EstablishedActor(http), id, ct) is { } resource
                ? Results.Ok(resource) : Results.NotFound())
            .RequireAuthorization(p => p.RequireAuthenticatedUser().AddRequirements(new ActionAuthorizationRequirement(ActionKeys.ResourceObserve)));

        // As with locations, history is gated by the Read key rather than the Observe key.
        app.MapGet("/hall/v0/resources/{id:guid}/history", async (Guid id, IApplicationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
                Results.Ok(await orchestrator.GetResourceHistoryAsync(EdgeAuthentication.EstablishedActor(http), id, ct)))
            .RequireAuthorization(p => p.RequireAuthenticatedUser().AddRequirements(new ActionAuthorizationRequirement(ActionKeys.ResourceRead)));

        // Each item lifecycle step (create, link, transfer, withdraw, missing, found, write-off)
        // is a separate POST with its own action key, so each can be granted on its own.
        app.MapPost("/hall/v0/items", async (CreateItemRequest request, IApplicationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
                Results.Ok(await orchestrator.CreateItemAsync(EdgeAuthentication.EstablishedActor(http), request, ct)))
            .RequireAuthorization(p => p.RequireAuthenticatedUser().AddRequirements(new ActionAuthorizationRequirement(ActionKeys.ItemCreate)));
        app.MapPost("/hall/v0/items/link", async (LinkItemRequest request, IApplicationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
                Results.Ok(await orchestrator.LinkItemAsync(EdgeAuthentication.EstablishedActor(http), request, ct)))
            .RequireAuthorization(p => p.RequireAuthenticatedUser().AddRequirements(new ActionAuthorizationRequirement(ActionKeys.ItemLink)));
        app.MapPost("/hall/v0/items/transfers", async (TransferItemRequest request, IApplicationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
                Results.Ok(await orchestrator.TransferItemAsync(EdgeAuthentication.EstablishedActor(http), request, ct)))
            .RequireAuthorization(p => p.RequireAuthenticatedUser().AddRequirements(new ActionAuthorizationRequirement(ActionKeys.ItemTransfer)));
        app.MapPost("/hall/v0/items/withdraw", async (WithdrawItemRequest request, IApplicationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
                Results.Ok(await orchestrator.WithdrawItemAsync(EdgeAuthentication.EstablishedActor(http), request, ct)))
            .RequireAuthorization(p => p.RequireAuthenticatedUser().AddRequirements(new ActionAuthorizationRequirement(ActionKeys.ItemWithdraw)));
        app.MapPost("/hall/v0/items/missing", async (MarkItemMissingRequest request, IApplicationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
                Results.Ok(await orchestrator.MarkItemMissingAsync(EdgeAuthentication.EstablishedActor(http), request, ct)))
            .RequireAuthorization(p => p.RequireAuthenticatedUser().AddRequirements(new ActionAuthorizationRequirement(ActionKeys.ItemMissing)));
        app.MapPost("/hall/v0/items/found", async (MarkItemFoundRequest request, IApplicationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
                Results.Ok(await orchestrator.MarkItemFoundAsync(EdgeAuthentication.EstablishedActor(http), request, ct)))
            .RequireAuthorization(p => p.RequireAuthenticatedUser().AddRequirements(new ActionAuthorizationRequirement(ActionKeys.ItemFound)));
        app.MapPost("/hall/v0/items/write-off", async (WriteOffItemRequest request, IApplicationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
                Results.Ok(await orchestrator.WriteOffItemAsync(EdgeAuthentication.EstablishedActor(http), request, ct)))
            .RequireAuthorization(p => p.RequireAuthenticatedUser().AddRequirements(new ActionAuthorizationRequirement(ActionKeys.ItemWriteOff)));
        app.MapGet("/hall/v0/items", async (string? search, IApplicationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
                Results.Ok(await orchestrator.ListItemsAsync(EdgeAuthentication.EstablishedActor(http), search, ct)))
            .RequireAuthorization(p => p.RequireAuthenticatedUser().AddRequirements(new ActionAuthorizationRequirement(ActionKeys.ItemObserve)));
        app.MapGet("/hall/v0/items/{id:guid}", async (Guid id, IApplicationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
            await orchestrator.GetItemAsync(EdgeAuthentication.EstablishedActor(http), id, ct) is { } item
                ? Results.Ok(item) : Results.NotFound())
            .RequireAuthorization(p => p.RequireAuthenticatedUser().AddRequirements(new ActionAuthorizationRequirement(ActionKeys.ItemObserve)));
        app.MapGet("/hall/v0/items/{id:guid}/history", async (Guid id, IApplicationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
                Results.Ok(await orchestrator.GetItemHistoryAsync(EdgeAuthentication.EstablishedActor(http), id, ct)))
            .RequireAuthorization(p => p.RequireAuthenticatedUser().AddRequirements(new ActionAuthorizationRequirement(ActionKeys.ItemRead)));

        // Acquisition orders go through IAcquisitionOrchestrator; the receive and cancel paths
        // carry no id, so what they act on is identified by the request body.
        app.MapPost("/hall/v0/acquisitions/orders", async (PlaceAcquisitionOrderRequest request, IAcquisitionOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
                Results.Ok(await orchestrator.PlaceOrderAsync(EdgeAuthentication.EstablishedActor(http), request, ct)))
            .RequireAuthorization(p => p.RequireAuthenticatedUser().AddRequirements(new ActionAuthorizationRequirement(ActionKeys.AcquisitionPlaceOrder)));
        app.MapPost("/hall/v0/acquisitions/orders/receive", async (ReceiveAcquisitionRequest request, IAcquisitionOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
                Results.Ok(await orchestrator.ReceiveAsync(EdgeAuthentication.EstablishedActor(http), request, ct)))
            .RequireAuthorization(p => p.RequireAuthenticatedUser().AddRequirements(new ActionAuthorizationRequirement(ActionKeys.AcquisitionReceive)));
        app.MapPost("/hall/v0/acquisitions/orders/cancel", async (CancelAcquisitionOrderRequest request, IAcquisitionOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
                Results.Ok(await orchestrator.CancelOrderAsync(EdgeAuthentication.EstablishedActor(http), request, ct)))
            .RequireAuthorization(p => p.RequireAuthenticatedUser().AddRequirements(new ActionAuthorizationRequirement(ActionKeys.AcquisitionCancelOrder)));
        app.MapGet("/hall/v0/acquisitions/orders", async (string? search, IAcquisitionOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
                Results.Ok(await orchestrator.ListOrdersAsync(EdgeAuthentication.EstablishedActor(http), search, ct)))
            .RequireAuthorization(p => p.RequireAuthenticatedUser().AddRequirements(new ActionAuthorizationRequirement(ActionKeys.AcquisitionObserve)));
        app.MapGet("/hall/v0/acquisitions/orders/{id:guid}", async (Guid id, IAcquisitionOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
            await orchestrator.GetOrderAsync(EdgeAuthentication.EstablishedActor(http), id, ct) is { } order
                ? Results.Ok(order) : Results.NotFound())
            .RequireAuthorization(p => p.RequireAuthenticatedUser().AddRequirements(new ActionAuthorizationRequirement(ActionKeys.AcquisitionObserve)));
        app.MapGet("/hall/v0/acquisitions/orders/{id:guid}/history", async (Guid id, IAcquisitionOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
                Results.Ok(await orchestrator.GetOrderHistoryAsync(EdgeAuthentication.EstablishedActor(http), id, ct)))
            .RequireAuthorization(p => p.RequireAuthenticatedUser().AddRequirements(new ActionAuthorizationRequirement(ActionKeys.AcquisitionRead)));

        // Circulation routes all go through ICirculationOrchestrator; admission and the contact
        // update below are both gated by CirculationMemberAdmit.
        app.MapPost("/hall/v0/circulation/members", async (AdmitMemberRequest request, ICirculationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
                Results.Ok(await orchestrator.AdmitMemberAsync(EdgeAuthentication.EstablishedActor(http), request, ct)))
            .RequireAuthorization(p => p.RequireAuthenticatedUser().AddRequirements(new ActionAuthorizationRequirement(ActionKeys.CirculationMemberAdmit)));
        app.MapPut("/hall/v0/circulation/members/contact", async (UpdateMemberContactRequest request, ICirculationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
                Results.Ok(await orchestrator.UpdateMemberContactAsync(EdgeAuthentication.EstablishedActor(http), request, ct)))
            .RequireAuthorization(p => p.RequireAuthenticatedUser().AddRequirements(new ActionAuthorizationRequirement(ActionKeys.CirculationMemberAdmit)));
        app.MapGet("/hall/v0/circulation/members", async (string? search, ICirculationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
                Results.Ok(await orchestrator.ListMembersAsync(EdgeAuthentication.EstablishedActor(http), search, ct)))
            .RequireAuthorization(p => p.RequireAuthenticatedUser().AddRequirements(new ActionAuthorizationRequirement(ActionKeys.CirculationObserve)));
        app.MapGet("/hall/v0/circulation/members/{id:guid}", async (Guid id, ICirculationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
            await orchestrator.GetMemberAsync(EdgeAuthentication.EstablishedActor(http), id, ct) is { } member
                ? Results.Ok(member) : Results.NotFound())
            .RequireAuthorization(p => p.RequireAuthenticatedUser().AddRequirements(new ActionAuthorizationRequirement(ActionKeys.CirculationObserve)));
        app.MapGet("/hall/v0/circulation/members/{id:guid}/history", async (Guid id, ICirculationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
                Results.Ok(await orchestrator.GetMemberHistoryAsync(EdgeAuthentication.EstablishedActor(http), id, ct)))
            .RequireAuthorization(p => p.RequireAuthenticatedUser().AddRequirements(new ActionAuthorizationRequirement(ActionKeys.CirculationRead)));
        // The effective policy takes no input besides the actor and needs only
        // CirculationPolicyRead.
        app.MapGet("/hall/v0/circulation/policy/effective", async (ICirculationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
                Results.Ok(await orchestrator.GetEffectivePolicyAsync(EdgeAuthentication.EstablishedActor(http), ct)))
            .RequireAuthorization(p => p.RequireAuthenticatedUser().AddRequirements(new ActionAuthorizationRequirement(ActionKeys.CirculationPolicyRead)));
        app.MapPost("/hall/v0/circulation/loans", async (IssueLoanRequest request, ICirculationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
                Results.Ok(await orchestrator.IssueLoanAsync(EdgeAuthentication.EstablishedActor(http), request, ct)))
            .RequireAuthorization(p => p.RequireAuthenticatedUser().AddRequirements(new ActionAuthorizationRequirement(ActionKeys.CirculationLoanIssue)));
        app.MapPost("/hall/v0/circulation/loans/renew", async (RenewLoanRequest request, ICirculationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
                Results.Ok(await orchestrator.RenewLoanAsync(EdgeAuthentication.EstablishedActor(http), request, ct)))
            .RequireAuthorization(p => p.RequireAuthenticatedUser().AddRequirements(new ActionAuthorizationRequirement(ActionKeys.CirculationLoanRenew)));
        app.MapPost("/hall/v0/circulation/loans/return", async (ReturnLoanRequest request, ICirculationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
                Results.Ok(await orchestrator.ReturnLoanAsync(EdgeAuthentication.EstablishedActor(http), request, ct)))
            .RequireAuthorization(p => p.RequireAuthenticatedUser().AddRequirements(new ActionAuthorizationRequirement(ActionKeys.CirculationLoanReturn)));
        // memberId is an optional query value; when absent, null is passed and the orchestrator
        // decides what list that yields.
        app.MapGet("/hall/v0/circulation/loans", async (Guid? memberId, ICirculationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
                Results.Ok(await orchestrator.ListLoansAsync(EdgeAuthentication.EstablishedActor(http), memberId, ct)))
            .RequireAuthorization(p => p.RequireAuthenticatedUser().AddRequirements(new ActionAuthorizationRequirement(ActionKeys.CirculationObserve)));
        app.MapGet("/hall/v0/circulation/loans/{id:guid}", async (Guid id, ICirculationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
            await orchestrator.GetLoanAsync(EdgeAuthentication.EstablishedActor(http), id, ct) is { } loan
                ? Results.Ok(loan) : Results.NotFound())
            .RequireAuthorization(p => p.RequireAuthenticatedUser().AddRequirements(new ActionAuthorizationRequirement(ActionKeys.CirculationObserve)));
        app.MapGet("/hall/v0/circulation/loans/{id:guid}/history", async (Guid id, ICirculationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
                Results.Ok(await orchestrator.GetLoanHistoryAsync(EdgeAuthentication.EstablishedActor(http), id, ct)))
            .RequireAuthorization(p => p.RequireAuthenticatedUser().AddRequirements(new ActionAuthorizationRequirement(ActionKeys.CirculationRead)));
        // Reservation steps are separate POSTs (place, fulfill, collect a hold, lapse a hold),
        // each behind its own key.
        app.MapPost("/hall/v0/circulation/reservations", async (PlaceReservationRequest request, ICirculationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
                Results.Ok(await orchestrator.PlaceReservationAsync(EdgeAuthentication.EstablishedActor(http), request, ct)))
            .RequireAuthorization(p => p.RequireAuthenticatedUser().AddRequirements(new ActionAuthorizationRequirement(ActionKeys.CirculationReservationPlace)));
        app.MapPost("/hall/v0/circulation/reservations/fulfill", async (FulfillReservationRequest request, ICirculationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
                Results.Ok(await orchestrator.FulfillReservationAsync(EdgeAuthentication.EstablishedActor(http), request, ct)))
            .RequireAuthorization(p => p.RequireAuthenticatedUser().AddRequirements(new ActionAuthorizationRequirement(ActionKeys.CirculationReservationFulfill)));
        app.MapPost("/hall/v0/circulation/reservations/collect-hold", async (CollectHoldRequest request, ICirculationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
                Results.Ok(await orchestrator.CollectHoldAsync(EdgeAuthentication.EstablishedActor(http), request, ct)))
            .RequireAuthorization(p => p.RequireAuthenticatedUser().AddRequirements(new ActionAuthorizationRequirement(ActionKeys.CirculationHoldCollect)));
        app.MapPost("/hall/v0/circulation/reservations/lapse-hold", async (LapseHoldRequest request, ICirculationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
                Results.Ok(await orchestrator.LapseHoldAsync(EdgeAuthentication.EstablishedActor(http), request, ct)))
            .RequireAuthorization(p => p.RequireAuthenticatedUser().AddRequirements(new ActionAuthorizationRequirement(ActionKeys.CirculationHoldLapse)));
        // Reservations are listed per resource and holds per member; both only need
        // CirculationObserve.
        app.MapGet("/hall/v0/circulation/resources/{id:guid}/reservations", async (Guid id, ICirculationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
                Results.Ok(await orchestrator.ListReservationsForResourceAsync(EdgeAuthentication.EstablishedActor(http), id, ct)))
            .RequireAuthorization(p => p.RequireAuthenticatedUser().AddRequirements(new ActionAuthorizationRequirement(ActionKeys.CirculationObserve)));
        app.MapGet("/hall/v0/circulation/members/{id:guid}/holds", async (Guid id, ICirculationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
                Results.Ok(await orchestrator.ListHoldsForMemberAsync(EdgeAuthentication.EstablishedActor(http), id, ct)))
            .RequireAuthorization(p => p.RequireAuthenticatedUser().AddRequirements(new ActionAuthorizationRequirement(ActionKeys.CirculationObserve)));
        // Charges are established and discharged by POST, while the member balance read below only
        // needs CirculationObserve.
        app.MapPost("/hall/v0/circulation/charges", async (EstablishChargeRequest request, ICirculationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
                Results.Ok(await orchestrator.EstablishChargeAsync(EdgeAuthentication.EstablishedActor(http), request, ct)))
            .RequireAuthorization(p => p.RequireAuthenticatedUser().AddRequirements(new ActionAuthorizationRequirement(ActionKeys.CirculationChargeEstablish)));
        app.MapPost("/hall/v0/circulation/charges/discharge", async (DischargeChargeRequest request, ICirculationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
                Results.Ok(await orchestrator.DischargeChargeAsync(EdgeAuthentication.EstablishedActor(http), request, ct)))
            .RequireAuthorization(p => p.RequireAuthenticatedUser().AddRequirements(new ActionAuthorizationRequirement(ActionKeys.CirculationChargeDischarge)));
        app.MapGet("/hall/v0/circulation/members/{id:guid}/balance", async (Guid id, ICirculationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
                Results.Ok(await orchestrator.GetMemberBalanceAsync(EdgeAuthentication.EstablishedActor(http), id, ct)))
            .RequireAuthorization(p => p.RequireAuthenticatedUser().AddRequirements(new ActionAuthorizationRequirement(ActionKeys.CirculationObserve)));

        // Declaring a boundary, reading the current one and reading its history use three distinct
        // keys: declare, observe and read.
        app.MapPost("/hall/v0/reconstitution-accountability/boundaries", async (DeclareReconstitutionBoundaryRequest request, IReconstitutionAccountabilityOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
                Results.Ok(await orchestrator.DeclareAsync(EdgeAuthentication.EstablishedActor(http), request, ct)))
            .RequireAuthorization(p => p.RequireAuthenticatedUser().AddRequirements(new ActionAuthorizationRequirement(ActionKeys.ReconstitutionAccountabilityBoundaryDeclare)));
        app.MapGet("/hall/v0/reconstitution-accountability/boundaries", async (IReconstitutionAccountabilityOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
                Results.Ok(await orchestrator.GetCurrentBoundaryAsync(EdgeAuthentication.EstablishedActor(http), ct)))
            .RequireAuthorization(p => p.RequireAuthenticatedUser().AddRequirements(new ActionAuthorizationRequirement(ActionKeys.ReconstitutionAccountabilityBoundaryObserve)));
        app.MapGet("/hall/v0/reconstitution-accountability/boundaries/history", async (IReconstitutionAccountabilityOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
                Results.Ok(await orchestrator.GetBoundaryHistoryAsync(EdgeAuthentication.EstablishedActor(http), ct)))
            .RequireAuthorization(p => p.RequireAuthenticatedUser().AddRequirements(new ActionAuthorizationRequirement(ActionKeys.ReconstitutionAccountabilityBoundaryRead)));

        // Principal lifecycle changes are POSTs with the target in the body, each behind its own
        // key; the acting principal comes from EstablishedActor, not from the body.
        app.MapPost("/hall/v0/principals/establish", async (EstablishPrincipalRequest request, IPrincipalAdministrationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
            Results.Ok(await orchestrator.EstablishPrincipalAsync(EdgeAuthentication.EstablishedActor(http), request, ct)))
            .RequireAuthorization(p => p.RequireAuthenticatedUser().AddRequirements(new ActionAuthorizationRequirement(ActionKeys.PrincipalEstablish)));
        app.MapPost("/hall/v0/principals/suspend", async (SuspendPrincipalRequest request, IPrincipalAdministrationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
            Results.Ok(await orchestrator.SuspendPrincipalAsync(EdgeAuthentication.EstablishedActor(http), request, ct)))
            .RequireAuthorization(p => p.RequireAuthenticatedUser().AddRequirements(new ActionAuthorizationRequirement(ActionKeys.PrincipalSuspend)));
        app.MapPost("/hall/v0/principals/restore", async (RestorePrincipalRequest request, IPrincipalAdministrationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
            Results.Ok(await orchestrator.RestorePrincipalAsync(EdgeAuthentication.EstablishedActor(http), request, ct)))
            .RequireAuthorization(p => p.RequireAuthenticatedUser().AddRequirements(new ActionAuthorizationRequirement(ActionKeys.PrincipalRestore)));
        app.MapPost("/hall/v0/principals/retire", async (RetirePrincipalRequest request, IPrincipalAdministrationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
            Results.Ok(await orchestrator.RetirePrincipalAsync(EdgeAuthentication.EstablishedActor(http), request, ct)))
            .RequireAuthorization(p => p.RequireAuthenticatedUser().AddRequirements(new ActionAuthorizationRequirement(ActionKeys.PrincipalRetire)));
        // Standing-authority assignment uses the authorization policy orchestrator and the
        // AuthorizationAssignStanding key.
        app.MapPost("/hall/v0/authorization/assign-standing-authority", async (AssignStandingAuthorityRequest request, IAuthorizationPolicyAdministrationOrchestrator orchestrator, HttpContext http, CancellationToken ct) =>
            Results.Ok(await orchestrator.AssignStandingAuthorityAsync(EdgeAuthentication.EstablishedActor(http), request, ct)))
            .RequireAuthorization(p => p.RequireAuthenticatedUser().AddRequirements(new ActionAuthorizationRequirement(ActionKeys.AuthorizationAssignStanding)));

        return app;
    }

    /// <summary>
    /// Missing keys keep the defaults, with Environment falling back to development and the
    /// connection string to empty. Port is read as text so a blank value keeps 7451 while a
    /// non-numeric one throws rather than being ignored.
    /// </summary>
    private static HallEdgeOptions ReadOptions(IConfiguration configuration)
    {
        var section = configuration.GetSection("PelvezaHall");
        var options = new HallEdgeOptions
        {
            ContentRootPath = section.GetValue<string?>("ContentRootPath"),
            CubicleAddress = section.GetValue<string?>("CubicleAddress"),
            Environment = section.GetValue<string?>("Environment") ?? "development",
            DatabaseConnectionString = section.GetValue<string?>("DatabaseConnectionString") ?? string.Empty
        };

        // Examples: "8080" sets 8080; "" or whitespace keeps 7451; "80a" throws; "-5" parses here
        // and is rejected later by the range check; a value beyond Int32 fails TryParse and
        // throws.
        var port = section.GetValue<string?>("Port");
        if (!string.IsNullOrWhiteSpace(port))
        {
            if (!int.TryParse(port, out var parsedPort))
            {
                throw new HallEdgeBootstrapException("Hall edge port configuration is not an integer.");
            }

            options.Port = parsedPort;
        }

        return options;
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure throws, so the message names only the
    /// first problem. The first four checks apply in every environment; development stops after
    /// them, and any other environment must be named production or release and bind to loopback
    /// only. Example: EnvironmentName Staging with a connection string and port 7451 passes the
    /// early checks and then throws the release-profile error.
    /// </summary>
    private static void ValidateProfile(IWebHostEnvironment environment, HallEdgeOptions options)
    {
        if (!string.IsNullOrWhiteSpace(options.CubicleAddress))
        {
            throw new HallEdgeBootstrapException(
                "Hall edge configuration must not be Cubicle-addressed.");
        }

        // Rejects 0, negative ports and values above 65535 before any binding is attempted.
        if (options.Port is < 1 or > 65535)
        {
            throw new HallEdgeBootstrapException("Hall edge port is outside the valid IP port range.");
        }

        // For production or release the port must be exactly 7451, so 7452 throws here; other
        // environment names accept any in-range port.
        if (!IsPortAssigned(environment.EnvironmentName, options.Port))
        {
            throw new HallEdgeBootstrapException("Hall edge port is not assigned for this environment.");
        }

        // The database connection string is required in every environment, development included.
        if (string.IsNullOrWhiteSpace(options.DatabaseConnectionString))
        {
            throw new HallEdgeBootstrapException("Hall edge is missing a required PostgreSQL configuration input.");
        }

        // IsDevelopment compares EnvironmentName with Development ignoring case, so only that name
        // skips the environment-name and loopback checks below.
        if (environment.IsDevelopment())
        {
            return;
        }

        // Release/production profile: fail closed unless every required input is present and pinned.
        if (!string.Equals(environment.EnvironmentName, "production", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(environment.EnvironmentName, "release", StringComparison.OrdinalIgnoreCase))
        {
            throw new HallEdgeBootstrapException("Hall edge release profile requires ASPNETCORE_ENVIRONMENT=production or release.");
        }

        // Reached only for production or release; BindsToLoopbackOnly is given the port alone.
        if (!BindsToLoopbackOnly(options.Port))
        {
            throw new HallEdgeBootstrapException("Hall edge release acceptance requires loopback-only Kestrel binding.");
        }
    }

    /// <summary>
    /// ProofOfLife and any name other than production or release accept every port; production and
    /// release accept only 7451. Names compare ignoring case, so Production and RELEASE behave the
    /// same.
    /// </summary>
    private static bool IsPortAssigned(string environment, int port)
    {
        const int HallProofOfLifePort = 7451;

        return environment switch
        {
            var value when string.Equals(value, "ProofOfLife", StringComparison.OrdinalIgnoreCase) => true,
            var value when string.Equals(value, "production", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "release", StringComparison.OrdinalIgnoreCase) => port == HallProofOfLifePort,
            _ => true
        };
    }

    /// <summary>
    /// Only the listed exception types expose their own Message to the client; any other exception,
    /// including null, gets a fixed text chosen by knownException. Example: an unlisted exception
    /// with knownException false returns the unrecoverable-error text, so its own message is not
    /// sent.
    /// </summary>
    private static string SafePublicMessage(Exception? exception, bool knownException) =>
        exception switch
        {
            ContractValidationException ex => ex.Message,
            BoundaryVersionConflictException ex => ex.Message,
            PrincipalAdministrationException ex => ex.Message,
            AuthorizationAdministrationException ex => ex.Message,
            PrincipalRegistryConflictException ex => ex.Message,
            HallOperationalHouseKeyBootstrapException ex => ex.Message,
            MonitoringHostConfigurationException ex => ex.Message,
            AcquisitionRefinementException ex => ex.Message,
            AcquisitionRefinementReferenceException ex => ex.Message,
            AcquisitionRefinementConflictException ex => ex.Message,
            AcquisitionLifecycleConflictException ex => ex.Message,
            CirculationRefinementException ex => ex.Message,
            CirculationAdministrationException ex => ex.Message,
            CirculationReferenceException ex => ex.Message,
            CirculationLifecycleConflictException ex => ex.Message,
            ReconstitutionAccountabilityWorkingSetConflictException ex => ex.Message,
            _ => knownException ? "The request was declined." : "The hall edge encountered an unrecoverable error."
        };

    /// <summary>
    /// Read from the same HttpContext for both the header and the error body, so the two carry the
    /// same value.
    /// </summary>
    private static string RequestId(HttpContext context) =>
        context.TraceIdentifier;
}

/// <summary>
/// Implements IMachineTrustVerifier by forwarding each evaluation to the gate. The probe and
/// configuration passed to the constructor are kept in fields, and EvaluateAsync returns the gate's
/// decision unchanged.
/// </summary>
public sealed class MachineTrustGateAdapter : IMachineTrustVerifier
{
    private readonly IMachineTrustGate _inner;
    private readonly IMachineProbe _probe;
    private readonly IConfiguration _configuration;

    public MachineTrustGateAdapter(IMachineTrustGate inner, IMachineProbe probe, IConfiguration configuration)
    {
        _inner = inner;
        _probe = probe;
        _configuration = configuration;
    }

    /// <summary>
    /// Exceptions and cancellation from the gate reach the caller as they are.
    /// </summary>
    public async Task<MachineTrustDecision> EvaluateAsync(MachineTrustInput input, CancellationToken cancellationToken)
    {
        return await _inner.EvaluateAsync(input, cancellationToken);
    }
}

/// <summary>
/// Windows-specific local machine identity probe. MachineGuid is registry-backed host-local identity,
/// not a Cubicle identity and not a generic block-device serial. Missing, empty, malformed, or parse-failure
/// values yield an empty fingerprint.
/// </summary>
public sealed class DeploymentMachineProbe : IMachineProbe
{
    /// <summary>
    /// Off Windows, when the value is blank, or on any exception, this returns the empty
    /// fingerprint built from an empty dictionary; otherwise it returns the trimmed value together
    /// with its hash.
    /// </summary>
    public MachineFingerprint GatherLocalIdentity()
    {
        // Keeps the Registry API from being touched on other platforms, where it is not supported.
        if (!OperatingSystem.IsWindows())
        {
            return MachineFingerprint.From(new Dictionary<string, string?>());
        }

        try
        {
            // OpenSubKey returns null when the key is absent; the null-conditional below then
            // yields a null value and the empty fingerprint.
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            var rawValue = key?.GetValue("MachineGuid");
            // A string value is used as it is; a value of another registry type is turned into
            // text with ToString and used even if it is not a GUID.
            var value = rawValue switch
            {
                string text => text,
                _ => rawValue?.ToString()
            };

            if (string.IsNullOrWhiteSpace(value))
            {
                return MachineFingerprint.From(new Dictionary<string, string?>());
            }

            // Trimming before hashing makes " abc " and "abc" produce the same MachineGuid and
            // MachineKeyHash.
            value = value.Trim();
            return new MachineFingerprint
            {
                MachineGuid = value,
                MachineKeyHash = DeploymentSha256.HexHash(value),
            };
        }
        catch
        {
            // Any failure, such as access to the key being denied, is swallowed and reported as
            // the empty fingerprint instead of being thrown.
            return MachineFingerprint.From(new Dictionary<string, string?>());
        }
    }
}
