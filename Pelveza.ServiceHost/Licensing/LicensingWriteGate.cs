namespace Pelveza.ServiceHost.Licensing;

/// <summary>
/// The licensing write gate and the licence-state route. A write is a request other than
/// GET/HEAD/OPTIONS/TRACE to a route that requires a Protected Act or is part of the first-run
/// constitutional surface; without a held grant it is refused 403 with
/// <c>{status: "LICENSE_NOT_GRANTED", edition, refusal}</c>. Reads and non-authoritative routes pass.
/// </summary>
public static class LicensingWriteGate
{
    public const string Route = "/license/status";

    /// <param name="fenceLoopback">When false, a loopback request is not fenced.</param>
    public static void UseLicensingWriteGate(WebApplication app, bool fenceLoopback) => app.Use(async (http, next) =>
    {
        var method = http.Request.Method;
        var metadata = http.GetEndpoint()?.Metadata;
        var write = !(HttpMethods.IsGet(method) || HttpMethods.IsHead(method) || HttpMethods.IsOptions(method) || HttpMethods.IsTrace(method))
            && (metadata?.GetMetadata<RequiresAct>() is not null || metadata?.GetMetadata<FirstRunConstitutionalSurface>() is not null);
        var loopback = EdgeAuthentication.FromLoopback(http);
        if (write && (fenceLoopback || !loopback))
        {
            var state = http.RequestServices.GetRequiredService<LicenseService>().State;
            if (!state.Granted)
            {
                http.Response.StatusCode = StatusCodes.Status403Forbidden;
                await http.Response.WriteAsJsonAsync(new { status = "LICENSE_NOT_GRANTED", edition = state.Edition, refusal = state.Refusal });
                return;
            }
        }

        await next(http);
    });

    /// <summary>GET /license/status: the edition and whether a grant is held, or why not.</summary>
    public static void MapLicensing(WebApplication app) =>
        ProtectedActEndpoints.DeclareNotAuthoritative(
            app.MapGet(Route, (LicenseService license) => Results.Ok(license.State)),
            "Licence state. Reports the edition and the grant's standing; no institutional record.");
}
