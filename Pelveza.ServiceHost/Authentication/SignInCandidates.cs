using Pelveza.Authentication;
using Pelveza.Persistence.Postgres;
using Pelveza.PrincipalCore;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Pelveza.ServiceHost.Authentication;

/// <summary>
/// Sign-in candidate discovery: a read-only, non-authoritative HTTP endpoint the client calls to populate the
/// sign-in name list. It lets a person choose by a human-readable name instead of typing a Principal
/// identifier. The server returns only Human, Active, non-constitutive-recovery Principals that hold an
/// Active passphrase verifier. Choosing a name conveys no authority; the passphrase is still required.
/// This changes no existing <see cref="IAuthenticator"/> contract.
/// </summary>
internal static class SignInCandidates
{
    internal const string Route = "/authentication/candidates";

    // Always wired, so the sign-in name list can be populated before anyone can sign in. Read-only.
    public static void MapSignInCandidates(this WebApplication app)
    {
        ProtectedActEndpoints.DeclareNotAuthoritative(app.MapGet(Route, async (HttpContext http, CancellationToken ct) =>
        {
            // When no IAuthenticator is registered, the route answers 404 instead of listing
            // candidates.
            if (http.RequestServices.GetService<IAuthenticator>() is null)
            {
                return Results.NotFound();
            }

            var db = http.RequestServices.GetRequiredService<PelvezaDbContext>();
            return Results.Ok(await ListAsync(db, ct));
        }),
            "Sign-in candidate discovery. It offers the human-readable names of Humans eligible to "
            + "authenticate so a person chooses a name rather than typing a Principal identifier; it "
            + "names no act, exposes no recognition/verifier/system data, and there is nothing to check "
            + "before the first context exists.");
    }

    /// <summary>
    /// The eligible candidates: Human, <see cref="PrincipalRecognition.Active"/> Principals that are not the
    /// constitutive-recovery Principal and hold an <b>Active</b> passphrase verifier, ordered by display name.
    /// </summary>
    internal static async Task<IReadOnlyList<Candidate>> ListAsync(PelvezaDbContext db, CancellationToken ct)
    {
        // Category and Recognition are matched as enum names, so the match relies on ToString.
        // Renaming an enum member stops rows from matching.
        var human = Pelveza.PrincipalCore.PrincipalCategory.Human.ToString();
        var active = Pelveza.PrincipalCore.PrincipalRecognition.Active.ToString();

        // This query does not run on its own. Contains folds it into the Principals query as one
        // SQL statement, and several Active verifiers for one Principal still yield a single
        // candidate.
        var credentialed = db.PassphraseVerifiers.AsNoTracking()
            .Where(v => v.SlotState == "Active")
            .Select(v => v.PrincipalId);
        // When no Principal is eligible, the list is empty and the route returns 200 with an empty
        // array.
        return await db.Principals.AsNoTracking()
            .Where(p => p.Category == human && p.Recognition == active && !p.IsConstitutiveRecovery && credentialed.Contains(p.Id))
            .OrderBy(p => p.DisplayName)
            .Select(p => new Candidate(p.Id, p.DisplayName))
            .ToListAsync(ct);
    }

    internal sealed record Candidate(Guid PrincipalId, string DisplayName);
}
