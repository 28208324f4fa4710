/*
 * Maps the first-run routes: a state read, plus two POST acts that must run in order,
 * administrator first, then credential. Each act answers 404 when no IAuthenticator is registered;
 * otherwise every outcome, failures included, is a 200 whose body names the result. The
 * administrator act validates the name, finds the bootstrap actor, submits the new principal, its
 * assign authority and an occurrence together to the authoritative store, then signals the
 * recovery trigger. The credential act looks up that administrator and hands the passphrase to
 * CredentialCeremonyChannel, translating its outcome kind into a response.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Pelveza.Authentication;
using Pelveza.Authorization;
using Pelveza.Contracts;
using Pelveza.Kernel;
using Pelveza.OperationalHistory;
using Pelveza.Orchestration;
using Pelveza.Persistence;
using Pelveza.PrincipalAdministration;
using Pelveza.PrincipalCore;

namespace Pelveza.ServiceHost.FirstRun;

/// <summary>
/// The first-run front door: the deployment's status, then the two one-time acts that stand a new
/// installation up before anyone can sign in — the first administrator, and that administrator's
/// deployment credential. Both acts are recorded under the bootstrap System Principal (Deployment
/// Bootstrap Authorisation); neither ever overwrites what is already established. Where no
/// authenticator is registered (the Development tolerance) the two acts answer 404.
/// </summary>
public static class FirstRunEndpoints
{
    public const string StateRoute = "/first-run/state";
    public const string AdministratorRoute = "/first-run/establish-administrator";
    public const string CredentialRoute = "/first-run/establish-credential";

    public static void MapFirstRun(this WebApplication app)
    {
        // This route has no authenticator check, so it answers under the Development tolerance
        // too, where the two acts answer 404.
        ProtectedActEndpoints.DeclareNotAuthoritative(
            app.MapGet(StateRoute, async (FirstRunReadModel read, CancellationToken ct) =>
                Results.Ok(await read.ReadAsync(ct))),
            "First-run status: whether the deployment has been stood up. It carries no operator "
            + "identity's authority, establishes nothing, and is read before any administrator exists.");

        ProtectedActEndpoints.DeclareFirstRunConstitutional(
            app.MapPost(AdministratorRoute, EstablishAdministratorAsync),
            "Establishes the first administrator, once: a Human Principal holding authority-to-assign, "
            + "recorded under Deployment Bootstrap Authorisation. A repeat reports the seat's holder.");

        ProtectedActEndpoints.DeclareFirstRunConstitutional(
            app.MapPost(CredentialRoute, EstablishCredentialAsync),
            "Establishes the first administrator's deployment credential, once, before any administrator "
            + "can sign in. Never overwritten through this path.");
    }

    private static async Task<IResult> EstablishAdministratorAsync(
        EstablishAdministratorRequest request, FirstRunReadModel read, HttpContext http, CancellationToken ct)
    {
        // The 404 comes before any read or write.
        if (http.RequestServices.GetService<IAuthenticator>() is null)
        {
            return Results.NotFound();
        }

        // A repeat writes nothing and reports the existing holder, so a second call cannot
        // establish another administrator.
        if (await read.FirstAdministratorAsync(ct) is { } existing)
        {
            return Results.Ok(EstablishAdministratorResponse.AlreadyEstablished(existing.PrincipalId, existing.DisplayName));
        }

        // A null name is passed as empty so that PrincipalEstablishment's own rules decide it,
        // giving an Invalid answer rather than an exception.
        var established = PrincipalEstablishment.Establish(
            PrincipalId.New(), PrincipalCategory.Human, request.DisplayName ?? string.Empty, PrincipalRecognition.Active);
        if (established.IsFailure)
        {
            return Results.Ok(EstablishAdministratorResponse.Invalid(established.Error.Message));
        }

        // The bootstrap actor is read only after the name passes, so an invalid name is reported
        // even when no bootstrap principal exists.
        if (await read.BootstrapActorAsync(ct) is not { } actor)
        {
            return Results.Ok(EstablishAdministratorResponse.Failed(
                "No bootstrap System Principal is recognised; the installation has not enrolled one."));
        }

        var human = established.Value;
        var clock = http.RequestServices.GetRequiredService<IClock>();
        // The occurrence is attributed to the bootstrap actor and keyed by the new principal's id.
        var occurrence = Occurrence.Create(
            FirstRunReadModel.AdministratorEstablishedType, actor, clock.UtcNow, human.Id.ToString(),
            $"First administrator '{human.DisplayName}' established with authority-to-assign, by deployment "
            + $"bootstrap under {InitialCredentialBootstrap.DeploymentBootstrapAuthorisation}.");
        // The principal and its authority-to-assign are one outcome, as in recovery: the seat is never
        // held by a principal that cannot take up its administration.
        var accepted = await http.RequestServices.GetRequiredService<IAuthoritativeStore>().AcceptAsync(
            new DurableOutcome(
                [
                    new EstablishPrincipalEffect(human),
                    new AssignStandingAuthorityEffect(human.Id.Value, AuthorizationPolicyActs.Assign.Value, null),
                ],
                [occurrence]),
            ct);
        // Any status other than Accepted is reported as Failed, with the store's detail when it
        // gives one.
        if (accepted.Status != AcceptanceStatus.Accepted)
        {
            return Results.Ok(EstablishAdministratorResponse.Failed(
                accepted.Failure?.Detail ?? "The establishment was not accepted."));
        }

        // The trigger is signalled only after the principal and its authority are accepted.
        http.RequestServices.GetRequiredService<RecoveryCeremonyTrigger>().Signal();
        return Results.Ok(EstablishAdministratorResponse.Established(human.Id.Value, human.DisplayName));
    }

    private static async Task<IResult> EstablishCredentialAsync(
        EstablishCredentialRequest request, FirstRunReadModel read, CredentialCeremonyChannel channel,
        HttpContext http, CancellationToken ct)
    {
        if (http.RequestServices.GetService<IAuthenticator>() is null)
        {
            return Results.NotFound();
        }

        // The credential is established for the stored administrator's id; the request supplies
        // only the passphrase.
        if (await read.FirstAdministratorAsync(ct) is not { } administrator)
        {
            return Results.Ok(EstablishCredentialResponse.Invalid(
                "There is no first administrator yet; establish the administrator before the credential."));
        }

        // A null passphrase is replaced with an empty string inside the channel.
        var outcome = await channel.EstablishAsync(administrator.PrincipalId, request.Passphrase, ct);
        // AlreadyEnrolled maps to AlreadyEstablished, and every kind not named here, such as
        // IneligibleBootstrapActor or Failed, becomes Failed carrying the detail or, without one,
        // the kind's name.
        return Results.Ok(outcome.Kind switch
        {
            InitialCredentialOutcomeKind.Established => EstablishCredentialResponse.Established(),
            InitialCredentialOutcomeKind.AlreadyEnrolled => EstablishCredentialResponse.AlreadyEstablished(),
            InitialCredentialOutcomeKind.InvalidProvingMaterial => EstablishCredentialResponse.Invalid(
                outcome.Detail ?? "The passphrase cannot be accepted."),
            _ => EstablishCredentialResponse.Failed(outcome.Detail ?? outcome.Kind.ToString()),
        });
    }
}
