using System.Net;
using Pelveza.Authentication;
using Pelveza.Authorization;
using Pelveza.Kernel;

namespace Pelveza.ServiceHost;

/// <summary>
/// Asserts the live edge-established actor. The authenticated principal is the actor the
/// orchestration stamps; there is no trusted-credential fallback. Absence of the established
/// actor is a refusal.
/// </summary>
public static class EdgeAuthentication
{
    /// <summary>The cookie that carries the signed-in context envelope.</summary>
    public const string ContextCookie = "pelveza-context";

    const string ActorItemKey = "Pelveza.EstablishedActor";

    /// <summary>
    /// The actor must already be in HttpContext.Items under the agreed key and must have the
    /// EstablishedActor type. A missing entry or one of another type throws
    /// InvalidOperationException; the edge refuses a route that requires an act before its
    /// handler runs, so this is reached only by a route that declared no act.
    /// </summary>
    public static EstablishedActor EstablishedActor(HttpContext http)
    {
        if (http.Items.TryGetValue(ActorItemKey, out var actor)
            && actor is EstablishedActor established)
        {
            return established;
        }

        throw new InvalidOperationException("This route requires an edge-established actor.");
    }

    /// <summary>Whether the edge established an actor for this request.</summary>
    public static bool HasEstablishedActor(HttpContext http) => http.Items.ContainsKey(ActorItemKey);

    /// <summary>
    /// Whether the request comes from this machine's loopback. A request with no known client
    /// address (an in-process server) is not loopback. Every gate that treats loopback apart reads it here.
    /// </summary>
    public static bool FromLoopback(HttpContext http) =>
        http.Connection.RemoteIpAddress is { } address && IPAddress.IsLoopback(address);

    /// <summary>
    /// Establishes the request's actor. In Development the registered tolerance establishes the
    /// configured principal for a loopback request that names nobody; elsewhere the signed-in
    /// context is re-evaluated from its cookie on every request. A route that requires an act
    /// is refused 401 without an actor, and a read the actor may not perform is refused 403.
    /// </summary>
    public static void UseEdgeAuthentication(WebApplication app) => app.Use(async (http, next) =>
    {
        var now = http.RequestServices.GetRequiredService<IClock>().UtcNow;
        EstablishedActor? actor = null;
        if (http.RequestServices.GetService<IDevelopmentTolerance>() is { } tolerance)
        {
            actor = tolerance.Establish(AuthenticationAttempt.WithoutEvidence(FromLoopback(http), clientSuppliedIdentity: false, now))?.Actor;
        }
        else if (http.RequestServices.GetService<ProtectedAccessReevaluation>() is { } reevaluation)
        {
            actor = reevaluation.Evaluate(http.Request.Cookies[ContextCookie], now).Actor;
        }

        if (actor is not null)
        {
            http.Items[ActorItemKey] = actor;
        }
        else if (http.GetEndpoint()?.Metadata.GetMetadata<RequiresAct>() is not null)
        {
            http.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return;
        }

        try
        {
            await next(http);
        }
        catch (AuthorizationDeniedException denied) when (!http.Response.HasStarted)
        {
            http.Response.StatusCode = StatusCodes.Status403Forbidden;
            await http.Response.WriteAsJsonAsync(new { status = "Unauthorized", act = denied.Act.Value });
        }
    });
}
