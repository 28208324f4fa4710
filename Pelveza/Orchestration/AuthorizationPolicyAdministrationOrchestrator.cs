/*
 * Administers standing authority. Reads list either one principal's assignments or the
 * protected-act catalog. Writes assign, self-assign, grant every catalogued act, or revoke. Every
 * entry point first resolves the calling principal and asks the authorization service about a
 * read, assign or revoke act. Reads throw on refusal, while writes return a failed, unauthorized,
 * invalid or not-found response instead. Writes never change state directly: they build one
 * durable outcome holding the state effects and a matching occurrence, hand it to the
 * authoritative store, and let its acceptance status decide the response.
 */
using Pelveza.Authentication;
using Pelveza.Authorization;
using Pelveza.Contracts;
using Pelveza.Kernel;
using Pelveza.OperationalHistory;
using Pelveza.Persistence;
using Pelveza.PrincipalCore;

namespace Pelveza.Orchestration;

/// <summary>
/// Application orchestration for standing authority administration (Contracts
/// §3.1, Authorization Model §11/§14) — the deferred RNAA AP-10 acts of User
/// Accounts and Roles v1, realised under ADR-015. Each triggering act is itself
/// a protected act through the Authorization Service; state and occurrence
/// persist as one outcome with any additional state (AP-11).
/// </summary>
public sealed class AuthorizationPolicyAdministrationOrchestrator
    : IAuthorizationPolicyAdministrationOrchestrator
{
    private readonly IPrincipalDirectory _principals;
    private readonly IAuthorizationService _authorization;
    private readonly IProtectedActCatalog _acts;
    private readonly IStandingAssignmentRegistry _assignments;
    /// <summary>
    /// Consulted only when assigning, to bar the principal that holds the recovery constitutive act
    /// from receiving standing authority.
    /// </summary>
    private readonly IConstitutiveAuthoritySource _constitutive;
    /// <summary>
    /// The only place writes land; each write path makes exactly one AcceptAsync call.
    /// </summary>
    private readonly IAuthoritativeStore _store;
    /// <summary>
    /// Supplies the UTC timestamp of every occurrence recorded here.
    /// </summary>
    private readonly IClock _clock;

    public AuthorizationPolicyAdministrationOrchestrator(
        IPrincipalDirectory principals, IAuthorizationService authorization,
        IProtectedActCatalog acts, IStandingAssignmentRegistry assignments,
        IConstitutiveAuthoritySource constitutive, IAuthoritativeStore store, IClock clock)
    {
        _principals = principals;
        _authorization = authorization;
        _acts = acts;
        _assignments = assignments;
        _constitutive = constitutive;
        _store = store;
        _clock = clock;
    }

    public async Task<IReadOnlyList<StandingAuthorityView>> ListStandingAuthorityAsync(
        EstablishedActor establishedActor, Guid principalId, CancellationToken ct = default)
    {
        // Throws AuthorizationDeniedException rather than returning a response, so a refused or
        // unresolvable caller never reaches the registry.
        RequireAuthorized(establishedActor, AuthorizationPolicyActs.Read);
        // The subject id is wrapped as given and not resolved against the directory here, unlike
        // the write paths.
        var assignments = await _assignments.ListForAsync(new PrincipalId(principalId), ct);
        // Each view carries the act name, the scope, and a flag that is true exactly when the
        // scope is non-null, so an unscoped assignment gives (act, null, false).
        return assignments
            .Select(a => new StandingAuthorityView(a.Act.Value, a.Scope, a.Scope is not null))
            .ToList();
    }

    public Task<IReadOnlyList<ProtectedActView>> ListProtectedActsAsync(
        EstablishedActor establishedActor, CancellationToken ct = default)
    {
        RequireAuthorized(establishedActor, AuthorizationPolicyActs.Read);
        // The catalog is read synchronously, so the list is built eagerly and wrapped in an
        // already completed task.
        var views = _acts.All()
            .Select(a =>
            {
                // The module is the text before the first dot: 'Users.Create' gives dot 5 and
                // module 'Users'. With no dot, or a dot at index 0, the whole name is used, so
                // '.x' becomes its own module.
                var dot = a.Value.IndexOf('.');
                var module = dot > 0 ? a.Value[..dot] : a.Value;
                return new ProtectedActView(a.Value, module);
            })
            .ToList();
        return Task.FromResult<IReadOnlyList<ProtectedActView>>(views);
    }

    /// <summary>
    /// The caller must be resolvable and authorized for the act — the standard
    /// Authorization Service gate (Authorization Model §10).
    /// </summary>
    private void RequireAuthorized(EstablishedActor establishedActor, OperationName act)
    {
        // An unresolvable principal is treated exactly like a refusal and gets the same exception.
        var principal = _principals.Resolve(establishedActor.Principal);
        if (principal is null
            || !_authorization.Authorize(principal, act).Allowed)
        {
            throw new AuthorizationDeniedException(act);
        }
    }

    public Task<StandingAuthorityResponse> AssignStandingAuthorityAsync(
        EstablishedActor establishedActor, AssignStandingAuthorityRequest request, CancellationToken ct = default)
        => AdministerAsync(establishedActor, AuthorizationPolicyActs.Assign,
            request.SubjectPrincipalId, request.Act, request.Scope,
            (subjectId, act, scope) => new AssignStandingAuthorityEffect(subjectId, act, scope),
            "StandingAuthorityAssigned",
            (act, scope) => $"Standing authority for '{act}'{Describe(scope)} assigned.", ct);

    /// <summary>
    /// The AP-15 predicate: the acting principal assigns standing authority to
    /// itself — chiefly the Administrator's initial grants (RNAA §7).
    /// </summary>
    public Task<StandingAuthorityResponse> SelfAssignStandingAuthorityAsync(
        EstablishedActor establishedActor, SelfAssignStandingAuthorityRequest request, CancellationToken ct = default)
    {
        // The subject is the caller itself, so it is resolved here only to obtain its id;
        // AdministerAsync resolves the caller again for the authorization check.
        var principal = _principals.Resolve(establishedActor.Principal);
        if (principal is null)
        {
            return Task.FromResult(StandingAuthorityResponse.Failed("The authenticated principal could not be resolved."));
        }
        // Self-assignment is checked against the ordinary assign act, so the caller needs the same
        // authority as when assigning to another principal; only the summary wording differs.
        return AdministerAsync(establishedActor, AuthorizationPolicyActs.Assign,
            principal.Id.Value, request.Act, request.Scope,
            (subjectId, act, scope) => new AssignStandingAuthorityEffect(subjectId, act, scope),
            "StandingAuthorityAssigned",
            (act, scope) => $"Standing authority for '{act}'{Describe(scope)} self-assigned.", ct);
    }

    /// <summary>
    /// The RNAA AP-15 self-assignment combined with RSG-73/M-42 full-scope
    /// administrator seeding: absent roles, the first registered principal holds
    /// its administrator standing through assignment of every protected act
    /// (Role Model v1 §10.3). Full administrator authority is named and recorded,
    /// never implicit (RSG-17).
    /// </summary>
    public async Task<StandingAuthorityResponse> SelfAssignAllAdministratorAuthorityAsync(
        EstablishedActor establishedActor, CancellationToken ct = default)
    {
        var actor = _principals.Resolve(establishedActor.Principal);
        if (actor is null)
        {
            return StandingAuthorityResponse.Failed("The authenticated principal could not be resolved.");
        }
        // One check on the assign act covers every effect below; there is no per-act check.
        var authorization = _authorization.Authorize(actor, AuthorizationPolicyActs.Assign);
        if (!authorization.Allowed)
        {
            return StandingAuthorityResponse.Unauthorized(authorization.Reason);
        }

        // Acts come straight from the catalog, so no membership check is needed, and each becomes
        // an unscoped assignment to the caller. With an empty catalog the outcome carries no
        // effects but still records the occurrence, whose summary then reads 0 acts.
        var effects = _acts.All()
            .Select(a => (StateEffect)new AssignStandingAuthorityEffect(actor.Id.Value, a.Value, null))
            .ToList();
        var occurrence = Occurrence.Create("AdministratorAuthorityGranted", actor.Id, _clock.UtcNow,
            actor.Id.ToString(), $"Full administrator authority self-assigned ({effects.Count} acts).");
        // All effects and the single occurrence go into one outcome, so the store accepts or
        // rejects the whole grant together.
        var outcome = new DurableOutcome(effects, [occurrence]);
        var result = await _store.AcceptAsync(outcome, ct);
        // An accepted grant reports placeholder text in place of a single act name, with no scope.
        return result.Status == AcceptanceStatus.Accepted
            ? StandingAuthorityResponse.Accepted(actor.Id.Value, "(all administrator acts)", null)
            : StandingAuthorityResponse.Failed(result.Failure!.Detail);
    }

    public Task<StandingAuthorityResponse> RevokeStandingAuthorityAsync(
        EstablishedActor establishedActor, RevokeStandingAuthorityRequest request, CancellationToken ct = default)
        => AdministerAsync(establishedActor, AuthorizationPolicyActs.Revoke,
            request.SubjectPrincipalId, request.Act, request.Scope,
            (subjectId, act, scope) => new RevokeStandingAuthorityEffect(subjectId, act, scope),
            "StandingAuthorityRevoked",
            (act, scope) => $"Standing authority for '{act}'{Describe(scope)} revoked.", ct);

    private async Task<StandingAuthorityResponse> AdministerAsync(
        EstablishedActor establishedActor,
        OperationName administrativeAct,
        Guid subjectId,
        string actName,
        string? scope,
        Func<Guid, string, string?, StateEffect> effect,
        string occurrenceType,
        Func<string, string?, string> summary,
        CancellationToken ct)
    {
        // Checks run in a fixed order: caller, authorization, act, subject, constitutive bar. An
        // unauthorized caller therefore gets Unauthorized even for an unknown act or subject. An
        // unknown act is reported as invalid before the subject is looked up.
        var principal = _principals.Resolve(establishedActor.Principal);
        if (principal is null)
        {
            return StandingAuthorityResponse.Failed("The authenticated principal could not be resolved.");
        }

        var authorization = _authorization.Authorize(principal, administrativeAct);
        if (!authorization.Allowed)
        {
            return StandingAuthorityResponse.Unauthorized(authorization.Reason);
        }

        // Only a named protected act may carry assigned authority — the named
        // acts boundary (Authorization Model §11).
        var act = new OperationName(actName);
        if (!_acts.Contains(act))
        {
            return StandingAuthorityResponse.Invalid(
                $"'{actName}' is not a named protected act; authority cannot be assigned over it.");
        }

        var subject = _principals.Resolve(new PrincipalId(subjectId));
        if (subject is null)
        {
            return StandingAuthorityResponse.NotFound();
        }

        // ADR-015 AP-16: the Recovery System Principal must hold only its
        // constitutive act, and may not receive standing authority (AP-17).
        if (administrativeAct == AuthorizationPolicyActs.Assign
            && _constitutive.HoldsConstitutively(subject.Id, ConstitutiveActs.RecoverInstitutionalAdministration))
        {
            return StandingAuthorityResponse.Invalid(
                "The constitutive Recovery System Principal holds only its constitutive act and " +
                "shall not receive standing authority (ADR-015 AP-16, AP-17).");
        }

        // The administrative act and its occurrence persist as one outcome with
        // the authorization effect (ADR-015 AP-11).
        var occurrence = Occurrence.Create(occurrenceType, principal.Id, _clock.UtcNow,
            subject.Id.ToString(), summary(actName, scope));
        // The effect factory receives the raw act name and scope exactly as given, not the
        // validated OperationName.
        var outcome = new DurableOutcome([effect(subjectId, actName, scope)], [occurrence]);
        var result = await _store.AcceptAsync(outcome, ct);
        // When the outcome is not accepted, the store's failure detail becomes the response
        // message.
        return result.Status == AcceptanceStatus.Accepted
            ? StandingAuthorityResponse.Accepted(subjectId, actName, scope)
            : StandingAuthorityResponse.Failed(result.Failure!.Detail);
    }

    /// <summary>
    /// Appended right after the quoted act: null gives ' (unscoped)', and 'north' gives ' scoped to
    /// 'north''. The assign summary then reads Standing authority for 'Users.Create' scoped to
    /// 'north' assigned.
    /// </summary>
    private static string Describe(string? scope) => scope is null ? " (unscoped)" : $" scoped to '{scope}'";
}
