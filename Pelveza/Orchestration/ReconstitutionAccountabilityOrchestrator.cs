/*
 * Declares reconstitution boundaries and serves the current boundary and the boundary history. A
 * declaration resolves the actor, authorizes, validates the basis and derives a summary, then
 * looks up any committed declaration under the caller-supplied id. An existing record is compared
 * by actor and summary and returned as accepted or refused. Otherwise an occurrence and a
 * declaration effect are written together. If the write reports DuplicateIdentity, the record is
 * re-read and resolved the same way. Reads throw AuthorizationDeniedException on denial.
 */
using Pelveza.Authentication;
using Pelveza.Authorization;
using Pelveza.Contracts;
using Pelveza.Kernel;
using Pelveza.OperationalHistory;
using Pelveza.Persistence;
using Pelveza.ReconstitutionAccountability;

namespace Pelveza.Orchestration;

/// <summary>
/// The reconstitution-accountability use cases: declaring a disclosed boundary of
/// reconstructed accountability, the current-boundary read, and the boundary's
/// public categorical history.
/// </summary>
/// <remarks>
/// A committed declaration is never overwritten or merged: a re-declaration of the
/// same identity whose content matches resolves to the existing committed record,
/// and differing content is refused. The boundary persists disclosure only — it
/// enforces nothing, weights no authority, and prescribes no change to any
/// already-committed occurrence, which remains exactly as it was.
/// </remarks>
public sealed class ReconstitutionAccountabilityOrchestrator : IReconstitutionAccountabilityOrchestrator
{
    private readonly Pelveza.PrincipalCore.IPrincipalDirectory _principals;
    private readonly IAuthorizationService _authorization;
    private readonly IAuthoritativeStore _store;
    /// <summary>
    /// Serves both the idempotency lookups and the boundary reads and history.
    /// </summary>
    private readonly IReconstitutionBoundaryStore _boundaries;
    private readonly IClock _clock;

    public ReconstitutionAccountabilityOrchestrator(
        Pelveza.PrincipalCore.IPrincipalDirectory principals,
        IAuthorizationService authorization,
        IAuthoritativeStore store,
        IReconstitutionBoundaryStore boundaries,
        IClock clock)
    { _principals = principals; _authorization = authorization; _store = store; _boundaries = boundaries; _clock = clock; }

    public async Task<DeclareReconstitutionBoundaryResponse> DeclareAsync(EstablishedActor establishedActor, DeclareReconstitutionBoundaryRequest request, CancellationToken ct = default)
    {
        var actor = _principals.Resolve(establishedActor.Principal);
        if (actor is null) return DeclareReconstitutionBoundaryResponse.Failed("The authenticated principal could not be resolved.");

        var decision = _authorization.Authorize(actor, ReconstitutionAccountabilityActs.DeclareReconstitutionBoundary);
        if (!decision.Allowed) return DeclareReconstitutionBoundaryResponse.Unauthorized(decision.Reason);

        var validated = ReconstitutionBoundaryDeclaration.Validate(request.Basis);
        // Basis validation failures return Invalid before any lookup or write.
        if (validated.IsFailure) return DeclareReconstitutionBoundaryResponse.Invalid(validated.Error.Message);

        // The summary derived from the validated basis is the content compared when the same id is
        // declared again.
        var summary = ReconstitutionBoundaryDeclaration.Summarize(validated.Value);

        // This pre-check is keyed by the caller-supplied id, so a repeated request is resolved
        // without writing.
        var committed = await _boundaries.GetDeclarationAsync(new OccurrenceId(request.SubjectDeclarationId), ct);
        if (committed is not null)
        {
            return Resolve(committed, actor.Id, summary);
        }

        // The occurrence is constructed with the caller's id rather than a generated one, so that
        // id is the key the store and the lookups use.
        var occurrence = new Occurrence(new OccurrenceId(request.SubjectDeclarationId), "ReconstitutionBoundaryDeclared", actor.Id, _clock.UtcNow, "authoritative-deployment", summary);
        var outcome = new DurableOutcome(
            [new DeclareReconstitutionBoundaryEffect(occurrence.Id)],
            [occurrence]);

        var accepted = await _store.AcceptAsync(outcome, ct);

        if (accepted.Status == AcceptanceStatus.Accepted)
        {
            return DeclareReconstitutionBoundaryResponse.Accepted(View(occurrence));
        }

        // The id was committed between the pre-check and the write, so the committed record is
        // re-read and compared instead of being reported as an error.
        if (accepted.Failure!.Kind == GuardFailureKind.DuplicateIdentity)
        {
            var already = await _boundaries.GetDeclarationAsync(new OccurrenceId(request.SubjectDeclarationId), ct);
            // If the re-read still finds nothing, the store's failure detail is returned as
            // Failed.
            return already is not null
                ? Resolve(already, actor.Id, summary)
                : DeclareReconstitutionBoundaryResponse.Failed(accepted.Failure.Detail);
        }

        return DeclareReconstitutionBoundaryResponse.Failed(accepted.Failure.Detail);
    }

    public async Task<ReconstitutionBoundaryStatusView> GetCurrentBoundaryAsync(EstablishedActor establishedActor, CancellationToken ct = default)
    {
        RequireAuthorized(establishedActor, ReconstitutionAccountabilityActs.ReadBoundary);
        var current = await _boundaries.GetCurrentAsync(ct);
        // An absent boundary is reported as a status with false and no view, not as null.
        return current is null
            ? new ReconstitutionBoundaryStatusView(false, null)
            : new ReconstitutionBoundaryStatusView(true, View(current));
    }

    public async Task<QualifiedOccurrencesView> GetBoundaryHistoryAsync(EstablishedActor establishedActor, CancellationToken ct = default)
    {
        RequireAuthorized(establishedActor, ReconstitutionAccountabilityActs.BoundaryHistory);
        var boundaries = await _boundaries.GetHistoryAsync(ct);
        return await HistoryQualification.PresentAsync(_boundaries, boundaries, ct);
    }

    /// <summary>
    /// A match needs the same actor and an identical summary; the timestamp is not compared. A
    /// replay from the same actor with the same basis returns the original record and its original
    /// time, while a different actor or basis is refused.
    /// </summary>
    private static DeclareReconstitutionBoundaryResponse Resolve(Occurrence committed, PrincipalCore.PrincipalId actor, string summary)
        => committed.Actor == actor && committed.Summary == summary
            ? DeclareReconstitutionBoundaryResponse.Accepted(View(committed))
            : DeclareReconstitutionBoundaryResponse.Refused(
                "The declaration identity is already committed with different content. A committed declaration is never overwritten or merged.");

    private static ReconstitutionBoundaryView View(Occurrence o)
        => new(o.Id.Value, o.Actor.Value, o.OccurredAt, o.Summary);

    /// <summary>
    /// Unresolved and denied callers both get the same exception, which carries the act name.
    /// </summary>
    private void RequireAuthorized(EstablishedActor establishedActor, Pelveza.Kernel.OperationName act)
    {
        var actor = _principals.Resolve(establishedActor.Principal);
        if (actor is null || !_authorization.Authorize(actor, act).Allowed)
        {
            throw new AuthorizationDeniedException(act);
        }
    }
}
