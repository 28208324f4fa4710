using System.Security.Cryptography;
using Pelveza.Authorization;
using Pelveza.Contracts;
using Pelveza.Kernel;
using Pelveza.Persistence.Postgres;
using Pelveza.PrincipalCore;
using Pelveza.ServiceHost.Licensing;

namespace Pelveza.ServiceHost.Desks;

/// <summary>
/// Desk admission (Enterprise edition). A desk is a workstation identified by its public key: it
/// sends its SubjectPublicKeyInfo (base64) in <see cref="KeyHeader"/> and its name in
/// <see cref="NameHeader"/>; its id is the lower-case hex SHA-256 of that key. Where the
/// <see cref="DeskAdmissionPolicy"/> applies, a request from a desk that is not recognised records
/// it as pending and is refused until an administrator approves it; an approved desk passes while a
/// seat is there for it; a blocked desk is refused. A refusal is 403 with <c>{state, deskId}</c>,
/// state being a <see cref="DeskStates"/> code or <see cref="SeatOutcome.AllSeatsInUse"/>.
/// </summary>
public static class DeskAdmission
{
    public const string KeyHeader = "Pelveza-Desk-Key";
    public const string NameHeader = "Pelveza-Desk-Name";

    const string DeskItemKey = "Pelveza.AdmittedDesk";

    public static void UseDeskSessions(WebApplication app) => app.Use(async (http, next) =>
    {
        if (!http.RequestServices.GetRequiredService<DeskAdmissionPolicy>().Applies(http))
        {
            await next(http);
            return;
        }

        byte[] key;
        try
        {
            key = Convert.FromBase64String(http.Request.Headers[KeyHeader].ToString());
        }
        catch (FormatException)
        {
            key = [];
        }

        if (key.Length == 0)
        {
            await RefuseAsync(http, DeskStates.NotRecognised, null);
            return;
        }

        var deskId = Convert.ToHexStringLower(SHA256.HashData(key));
        var name = http.Request.Headers[NameHeader].ToString();
        var registry = http.RequestServices.GetRequiredService<DeskRegistry>();
        var sessions = http.RequestServices.GetRequiredService<DeskSessions>();
        var (desk, isNew) = await registry.SightAsync(deskId, string.IsNullOrWhiteSpace(name) ? deskId : name, key, http.RequestAborted);
        var refusal = isNew ? DeskStates.NotRecognised : desk.State switch
        {
            DeskStates.Approved => sessions.Heartbeat(deskId) == SeatOutcome.AllSeatsInUse ? nameof(SeatOutcome.AllSeatsInUse) : null,
            DeskStates.Blocked => DeskStates.Blocked,
            _ => DeskStates.AwaitingApproval,
        };
        if (refusal is not null)
        {
            await RefuseAsync(http, refusal, deskId);
            return;
        }

        http.Items[DeskItemKey] = deskId;
        await next(http);
    });

    public static void MapDeskAdministration(WebApplication app)
    {
        ProtectedActEndpoints.RequireAct(app.MapGet(
            "/desks",
            async (DeskRegistry registry, DeskSessions sessions, DeskAdmissionPolicy policy, HttpContext http, CancellationToken ct) =>
            {
                Authorize(http, DeskAdministrationActs.Read);
                var desks = await registry.ListAsync(ct);
                return Results.Ok(new DesksView(policy.RequireDeskAdmission, desks.Select(d => View(d, sessions)).ToList()));
            }),
            DeskAdministrationActs.Read);

        ProtectedActEndpoints.RequireAct(app.MapPost(
            "/desks/decide",
            async (DecideDeskRequest request, DeskRegistry registry, DeskSessions sessions, HttpContext http, CancellationToken ct) =>
            {
                var principal = Authorize(http, DeskAdministrationActs.Decide);
                if (request.Decision is not (DeskStates.Approved or DeskStates.Blocked))
                {
                    return Results.BadRequest(new { error = $"Decision must be {DeskStates.Approved} or {DeskStates.Blocked}." });
                }

                var desk = await registry.DecideAsync(request.DeskId, request.Decision, principal.Id.Value, ct);
                if (desk is null) return Results.NotFound();
                if (desk.State == DeskStates.Blocked) sessions.End(desk.Id);
                return Results.Ok(View(desk, sessions));
            }),
            DeskAdministrationActs.Decide);

        // The desk reports that it is alive; the gate has already admitted it. Answers the seat.
        ProtectedActEndpoints.DeclareNotAuthoritative(app.MapPost(
            "/desks/{deskId}/heartbeat",
            async (string deskId, DeskAdmissionPolicy policy, DeskSessions sessions, HttpContext http, CancellationToken ct) =>
            {
                if (!policy.RequireDeskAdmission) return Results.Ok(new { seat = nameof(SeatOutcome.NotLimited) });
                if (!http.Items.TryGetValue(DeskItemKey, out var admitted) || !string.Equals(admitted as string, deskId, StringComparison.Ordinal))
                {
                    return Results.Json(new { state = DeskStates.NotRecognised, deskId }, statusCode: StatusCodes.Status403Forbidden);
                }

                await http.RequestServices.GetRequiredService<DeskRegistry>().TouchAsync(deskId, ct);
                return Results.Ok(new { seat = sessions.Heartbeat(deskId).ToString() });
            }),
            "A desk's heartbeat: process state that keeps its seat, no institutional record.");
    }

    static Task RefuseAsync(HttpContext http, string state, string? deskId)
    {
        http.Response.StatusCode = StatusCodes.Status403Forbidden;
        return http.Response.WriteAsJsonAsync(new { state, deskId });
    }

    static DeskView View(DeskRow desk, DeskSessions sessions) =>
        new(desk.Id, desk.Name, desk.State, desk.FirstSeenAt, desk.LastSeenAt, desk.DecidedAt, sessions.IsOnline(desk.Id));

    // Reads and decisions are refused as every read is: an AuthorizationDeniedException, which the edge answers 403.
    static Principal Authorize(HttpContext http, OperationName act)
    {
        var actor = EdgeAuthentication.EstablishedActor(http);
        var principal = http.RequestServices.GetRequiredService<IPrincipalDirectory>().Resolve(actor.Principal);
        if (principal is null || !http.RequestServices.GetRequiredService<IAuthorizationService>().Authorize(principal, act).Allowed)
        {
            throw new AuthorizationDeniedException(act);
        }

        return principal;
    }
}
