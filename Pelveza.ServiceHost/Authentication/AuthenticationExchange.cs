using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Pelveza.Authentication;
using Pelveza.Kernel;
using Pelveza.OperationalHistory;
using Pelveza.Persistence;
using Pelveza.PrincipalCore;

namespace Pelveza.ServiceHost;

/// <summary>
/// The sign-in exchange outside Development: evidence in, an authentication context out. A person
/// presents a passphrase; a custodian (a System Principal) answers the two-step system-key
/// challenge. An established context leaves as a signed envelope (<see cref="ContextEnvelopeProtector"/>)
/// in the <see cref="EdgeAuthentication.ContextCookie"/> cookie, which every later request presents and the edge
/// (<see cref="ProtectedAccessReevaluation"/>) re-checks in full. Relinquishing ends the principal's
/// contexts through the credential slot's continuation cutoff — the same record that revocation and
/// retirement are read from. Each route answers 404 where its authenticator is not registered. Each
/// sign-in outcome, established or refused, is handed to the monitoring posture's
/// <see cref="Pelveza.Monitoring.AuthenticationRecognition"/>, which records it in the evidence.
/// </summary>
public static class AuthenticationExchange
{
    public const string PassphraseRoute = "/authentication/passphrase";
    public const string SystemChallengeRoute = "/authentication/system-challenge";
    public const string SystemProofRoute = "/authentication/system-challenge/proof";
    public const string RelinquishRoute = "/authentication/relinquish";

    /// <summary>The occurrence a relinquishment records against the principal.</summary>
    public const string RelinquishedOccurrenceType = "AuthenticationContextRelinquished";

    public sealed record PassphraseSignInRequest(Guid PrincipalId, string Passphrase);

    public sealed record SystemChallengeRequest(Guid PrincipalId);

    /// <summary>The challenge bytes, base64, to be signed (ECDSA, SHA-256) with the custodian's key.</summary>
    public sealed record SystemChallengeResponse(Guid ChallengeId, string Challenge, DateTimeOffset ExpiresAt);

    /// <summary>The signature, base64, over the challenge the id names.</summary>
    public sealed record SystemProofRequest(Guid PrincipalId, Guid ChallengeId, string Signature);

    public sealed record SignedIn(Guid PrincipalId, DateTimeOffset NotAfter);

    public sealed record SignInRefused(string Refusal);

    public static void MapAuthenticationExchange(this WebApplication app)
    {
        ProtectedActEndpoints.DeclareNotAuthoritative(app.MapPost(PassphraseRoute,
            (PassphraseSignInRequest request, HttpContext http) =>
            {
                if (http.RequestServices.GetService<IAuthenticator>() is not { } authenticator)
                {
                    return Results.NotFound();
                }

                var outcome = authenticator.Authenticate(Attempt(http, request.PrincipalId,
                    new PassphrasePresentedEvidence(request.Passphrase ?? string.Empty)));
                return Complete(http, outcome);
            }),
            "Passphrase sign-in: exchanges a person's passphrase for an authentication context. It names "
            + "no act; there is no context to check before the first one exists.");
    }

    public static void MapSystemChallenge(this WebApplication app)
    {
        ProtectedActEndpoints.DeclareNotAuthoritative(app.MapPost(SystemChallengeRoute,
            (SystemChallengeRequest request, HttpContext http) =>
            {
                if (http.RequestServices.GetService<SystemChallengeIssuer>() is not { } issuer)
                {
                    return Results.NotFound();
                }

                var now = http.RequestServices.GetRequiredService<IClock>().UtcNow;
                var challenge = issuer.Issue(new PrincipalId(request.PrincipalId), now);
                return Results.Ok(new SystemChallengeResponse(
                    challenge.Id, Convert.ToBase64String(challenge.Value.Span), challenge.ExpiresAt));
            }),
            "System-key challenge, first step: issues a single-use challenge for a custodian to sign. "
            + "It establishes nothing.");

        ProtectedActEndpoints.DeclareNotAuthoritative(app.MapPost(SystemProofRoute,
            (SystemProofRequest request, HttpContext http) =>
            {
                if (http.RequestServices.GetService<SystemKeyAuthenticator>() is not { } authenticator)
                {
                    return Results.NotFound();
                }

                var signature = new byte[((request.Signature?.Length ?? 0) + 3) / 4 * 3];
                if (!Convert.TryFromBase64String(request.Signature ?? string.Empty, signature, out var length))
                {
                    return Results.BadRequest();
                }

                var outcome = authenticator.Authenticate(Attempt(http, request.PrincipalId,
                    new SystemSignaturePresentedEvidence(request.ChallengeId, signature.AsMemory(0, length))));
                return Complete(http, outcome);
            }),
            "System-key challenge, second step: exchanges the custodian's signature over its challenge "
            + "for an authentication context. It names no act.");
    }

    public static void MapRelinquish(this WebApplication app)
    {
        ProtectedActEndpoints.DeclareNotAuthoritative(app.MapPost(RelinquishRoute,
            async (HttpContext http, CancellationToken ct) =>
            {
                if (http.RequestServices.GetService<ProtectedAccessReevaluation>() is not { } reevaluation)
                {
                    return Results.NotFound();
                }

                var services = http.RequestServices;
                var now = services.GetRequiredService<IClock>().UtcNow;
                var actor = reevaluation.Evaluate(http.Request.Cookies[EdgeAuthentication.ContextCookie], now).Actor;
                http.Response.Cookies.Delete(EdgeAuthentication.ContextCookie, ContextCookieOptions());
                // A context that no longer re-evaluates has nothing left to relinquish.
                if (actor is null || services.GetRequiredService<IPrincipalDirectory>().Resolve(actor.Principal) is not { } principal)
                {
                    return Results.NoContent();
                }

                var human = principal.Category == PrincipalCategory.Human;
                var slot = human
                    ? services.GetRequiredService<IPassphraseVerifierStore>().Slot(principal.Id)
                    : services.GetRequiredService<ISystemKeyStore>().Slot(principal.Id);
                // The cutoff never moves backwards: a later one, set by a revocation, stands.
                var cutoff = ContinuationCutoff.Latest(slot.ContinuationCutoff, now)!.Value;
                var occurrence = Occurrence.Create(
                    RelinquishedOccurrenceType, principal.Id, now, principal.Id.ToString(),
                    $"Principal {principal.Id} relinquished its authentication context; every context it "
                    + $"established before {cutoff:O} is refused from now.");
                var accepted = await services.GetRequiredService<IAuthoritativeStore>().AcceptAsync(
                    new DurableOutcome(
                        [
                            new SupersedeCredentialSlotStateEffect(
                                principal.Id.Value,
                                human ? CredentialSlotClass.Human : CredentialSlotClass.System,
                                slot.Lifecycle.ToString(),
                                cutoff,
                                new VersionToken(slot.Version)),
                        ],
                        [occurrence]),
                    ct);
                return accepted.Status == AcceptanceStatus.Accepted
                    ? Results.NoContent()
                    : Results.Conflict(new SignInRefused(accepted.Failure?.Detail ?? "The relinquishment was not accepted."));
            }),
            "Sign-out: ends the presenting principal's own authentication contexts. It names no act and "
            + "reaches no one else's.");
    }

    private static AuthenticationAttempt Attempt(HttpContext http, Guid candidate, PresentedEvidence evidence) =>
        new(
            new AttemptConditions(
                EdgeAuthentication.FromLoopback(http),
                http.RequestServices.GetRequiredService<IClock>().UtcNow),
            new IdentitySelector(new PrincipalId(candidate)),
            [evidence]);

    /// <summary>
    /// The outcome is recorded in the monitoring evidence; then an established context leaves as the
    /// protected envelope, valid from its establishment to its boundary, and a refusal names its
    /// reason and sets nothing.
    /// </summary>
    private static IResult Complete(HttpContext http, AuthenticationOutcome outcome)
    {
        http.RequestServices.GetRequiredService<Pelveza.Monitoring.AuthenticationRecognition>()
            .Recognise(outcome, http.RequestServices.GetRequiredService<IClock>().UtcNow);
        if (outcome.Context is not { } context)
        {
            return Results.Json(new SignInRefused(outcome.Refusal.ToString()), statusCode: StatusCodes.Status401Unauthorized);
        }

        var envelope = new AuthenticationContextEnvelope(
            context.Principal, context.Evidence, context.Conditions, context.Conditions.EstablishedAt, context.Validity);
        var options = ContextCookieOptions();
        options.Expires = context.Validity.NotAfter;
        http.Response.Cookies.Append(
            EdgeAuthentication.ContextCookie, http.RequestServices.GetRequiredService<ContextEnvelopeProtector>().Protect(envelope), options);
        return Results.Ok(new SignedIn(context.Principal.Value, context.Validity.NotAfter));
    }

    private static CookieOptions ContextCookieOptions() => new()
    {
        HttpOnly = true,
        Secure = true,
        SameSite = SameSiteMode.Strict,
        Path = "/",
    };
}
