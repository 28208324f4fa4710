/*
 * Serves principal administration: reading principals and their history, establishing new
 * principals, and suspending, restoring or retiring existing ones. Every write resolves the
 * authenticated actor, authorizes the specific act, builds the new principal state through the
 * domain functions, and hands one DurableOutcome with a state effect and an attributing occurrence
 * to the authoritative store. The store's acceptance status is then mapped onto a response. Reads
 * throw AuthorizationDeniedException on denial, while writes return Unauthorized or Failed
 * responses instead. The three lifecycle acts share TransitionAsync, which carries the caller's
 * expected version so the store can detect a stale write.
 */
using Pelveza.Authentication;
using Pelveza.Authorization;
using Pelveza.Contracts;
using Pelveza.Kernel;
using Pelveza.OperationalHistory;
using Pelveza.Persistence;
using Pelveza.PrincipalAdministration;
using Pelveza.PrincipalCore;

namespace Pelveza.Orchestration;

/// <summary>
/// The principal-administration use cases: listing and read, plus the sensitive
/// lifecycle acts the existing contract declared but no orchestrator served.
/// </summary>
/// <remarks>
/// Cross-principal administration — viewing another principal and changing its
/// recognition — is a trustee/administrator capability, deliberately narrower
/// than the constitutive acts and governed by the standing-authority policy with
/// the row-level claim the policy declines to model (the same convention as
/// assignment). The orchestrator is not bypassable and is the sole writer.
/// </remarks>
public sealed class PrincipalAdministrationOrchestrator : IPrincipalAdministrationOrchestrator
{
    /// <summary>
    /// Turns the authenticated principal into the actor used for authorization; a null result means
    /// the caller could not be resolved.
    /// </summary>
    private readonly Pelveza.PrincipalCore.IPrincipalDirectory _principals;
    /// <summary>
    /// Yields a principal together with its version token and its constitutive-recovery flag, so
    /// reads and transitions work from one snapshot.
    /// </summary>
    private readonly IPrincipalLifecycleSubjects _subjects;
    private readonly IPrincipalRegistry _registry;
    private readonly IAuthorizationService _authorization;
    private readonly IAuthoritativeStore _store;
    /// <summary>
    /// Used only to qualify history results, never to write.
    /// </summary>
    private readonly Pelveza.ReconstitutionAccountability.IReconstitutionBoundaryStore _boundaries;
    /// <summary>
    /// Supplies the timestamp stamped on every occurrence this class creates.
    /// </summary>
    private readonly IClock _clock;

    public PrincipalAdministrationOrchestrator(
        Pelveza.PrincipalCore.IPrincipalDirectory principals,
        IPrincipalLifecycleSubjects subjects,
        IPrincipalRegistry registry,
        IAuthorizationService authorization,
        IAuthoritativeStore store,
        Pelveza.ReconstitutionAccountability.IReconstitutionBoundaryStore boundaries,
        IClock clock)
    { _principals = principals; _subjects = subjects; _registry = registry; _authorization = authorization; _store = store; _boundaries = boundaries; _clock = clock; }

    // ----------------------------------------------------- principal directory / read

    public async Task<IReadOnlyList<PrincipalRecordView>> ListPrincipalsAsync(EstablishedActor establishedActor, string? search = null, CancellationToken ct = default)
    {
        RequireAuthorized(establishedActor, PrincipalAdministrationActs.Read);
        // The list is materialized, so the caller gets a fixed list of views rather than a lazy
        // projection over the registry result.
        return (await _registry.ListAsync(search, ct)).Select(Record).ToList();
    }

    public async Task<PrincipalRecordView?> GetPrincipalAsync(EstablishedActor establishedActor, Guid principalId, CancellationToken ct = default)
    {
        // Authorization runs before the lookup, so a denied caller gets the exception whether or
        // not the principal exists.
        RequireAuthorized(establishedActor, PrincipalAdministrationActs.Read);
        var subject = await _subjects.FindAsync(new Pelveza.PrincipalCore.PrincipalId(principalId), ct);
        return subject is null ? null : Record(subject);
    }

    public async Task<QualifiedOccurrencesView> GetPrincipalHistoryAsync(EstablishedActor establishedActor, Guid principalId, CancellationToken ct = default)
    {
        // History is its own act, so permission to read a principal does not by itself allow
        // reading its history.
        RequireAuthorized(establishedActor, PrincipalAdministrationActs.History);
        var raw = await _store.GetHistoryAsync(new Pelveza.PrincipalCore.PrincipalId(principalId), ct);
        // Raw committed occurrences are qualified against the reconstitution boundaries before
        // they are returned.
        return await HistoryQualification.PresentAsync(_boundaries, raw, ct);
    }

    /// <summary>
    /// Enums are rendered by name, and the version value is the token a caller must echo back as
    /// ExpectedVersion in a lifecycle request.
    /// </summary>
    private static PrincipalRecordView Record(PrincipalLifecycleSubject subject) => new(
        subject.Principal.Id.Value,
        subject.Principal.DisplayName,
        subject.Principal.Category.ToString(),
        subject.Principal.Recognition.ToString(),
        subject.Version.Value,
        subject.IsConstitutiveRecovery);

    /// <summary>
    /// An unresolved actor and a denied decision throw the same exception, so the caller cannot
    /// tell them apart and the decision's reason is dropped.
    /// </summary>
    private void RequireAuthorized(EstablishedActor establishedActor, Pelveza.Kernel.OperationName act)
    {
        var actor = _principals.Resolve(establishedActor.Principal);
        if (actor is null || !_authorization.Authorize(actor, act).Allowed)
        {
            throw new AuthorizationDeniedException(act);
        }
    }

    // -------------------------------------------------------------------- establish

    public async Task<EstablishPrincipalResponse> EstablishPrincipalAsync(EstablishedActor establishedActor, EstablishPrincipalRequest request, CancellationToken ct = default)
    {
        var actor = _principals.Resolve(establishedActor.Principal);
        // A resolution failure is reported as Failed rather than Unauthorized.
        if (actor is null) return EstablishPrincipalResponse.Failed("The authenticated principal could not be resolved.");

        var decision = _authorization.Authorize(actor, PrincipalAdministrationActs.Establish);
        if (!decision.Allowed) return EstablishPrincipalResponse.Unauthorized(decision.Reason);

        // Parsing ignores case, so "human" and "Human" name the same category.
        if (!Enum.TryParse<PrincipalCategory>(request.Category, ignoreCase: true, out var category))
        {
            return EstablishPrincipalResponse.Invalid($"'{request.Category}' is not a recognized principal category.");
        }

        // Recognition is parsed only after the category succeeds, so when both are bad only the
        // category error is reported.
        if (!Enum.TryParse<PrincipalRecognition>(request.InitialRecognition, ignoreCase: true, out var recognition))
        {
            return EstablishPrincipalResponse.Invalid($"'{request.InitialRecognition}' is not a recognized operational recognition.");
        }

        // The caller chooses the new principal's identity; submitting the same id again is what
        // the store reports as DuplicateIdentity.
        var subjectId = new Pelveza.PrincipalCore.PrincipalId(request.SubjectPrincipalId);
        var established = PrincipalEstablishment.Establish(subjectId, category, request.DisplayName, recognition);
        // Domain validation failures return Invalid before anything is written.
        if (established.IsFailure) return EstablishPrincipalResponse.Invalid(established.Error.Message);

        var principal = established.Value;
        var occurrence = Occurrence.Create(
            "PrincipalEstablished", actor.Id, _clock.UtcNow, principal.Id.ToString(),
            $"Principal '{principal.DisplayName}' established as {principal.Category} with initial recognition {principal.Recognition}.");

        // The establishing effect and its occurrence are submitted together in one outcome.
        var outcome = new DurableOutcome([new EstablishPrincipalEffect(principal)], [occurrence]);
        var accepted = await _store.AcceptAsync(outcome, ct);

        if (accepted.Status == AcceptanceStatus.Accepted)
        {
            // The view is built from the locally established principal, not re-read from the
            // store.
            return EstablishPrincipalResponse.Accepted(View(principal));
        }

        // Only DuplicateIdentity becomes Refused; every other failure kind becomes Failed.
        return accepted.Failure!.Kind == GuardFailureKind.DuplicateIdentity
            ? EstablishPrincipalResponse.Refused(accepted.Failure.Detail)
            : EstablishPrincipalResponse.Failed(accepted.Failure.Detail);
    }

    // ---------------------------------------------------------------- lifecycle

    public Task<PrincipalLifecycleResponse> SuspendPrincipalAsync(EstablishedActor establishedActor, SuspendPrincipalRequest request, CancellationToken ct = default)
        => TransitionAsync(establishedActor, request.SubjectPrincipalId, request.ExpectedVersion,
            PrincipalAdministrationActs.Suspend, PrincipalLifecycle.Suspend, "PrincipalSuspended",
            p => $"Principal '{p.DisplayName}' suspended; operational recognition withheld.", ct);

    /// <summary>
    /// Differs from suspend and retire only in the act, the domain transition and the summary text;
    /// the summary lambda receives the principal after the transition.
    /// </summary>
    public Task<PrincipalLifecycleResponse> RestorePrincipalAsync(EstablishedActor establishedActor, RestorePrincipalRequest request, CancellationToken ct = default)
        => TransitionAsync(establishedActor, request.SubjectPrincipalId, request.ExpectedVersion,
            PrincipalAdministrationActs.Restore, PrincipalLifecycle.Restore, "PrincipalRestored",
            p => $"Principal '{p.DisplayName}' restored to Active operational recognition.", ct);

    /// <summary>
    /// Whether retirement is allowed from the current recognition is decided by
    /// PrincipalLifecycle.Retire, and a refusal surfaces as Invalid.
    /// </summary>
    public Task<PrincipalLifecycleResponse> RetirePrincipalAsync(EstablishedActor establishedActor, RetirePrincipalRequest request, CancellationToken ct = default)
        => TransitionAsync(establishedActor, request.SubjectPrincipalId, request.ExpectedVersion,
            PrincipalAdministrationActs.Retire, PrincipalLifecycle.Retire, "PrincipalRetired",
            p => $"Principal '{p.DisplayName}' retired; its lifecycle has permanently ended.", ct);

    /// <summary>
    /// Order: resolve the actor, authorize, find the subject, apply the transition, then write the
    /// effect and occurrence together; each early exit returns before any write.
    /// </summary>
    private async Task<PrincipalLifecycleResponse> TransitionAsync(
        EstablishedActor establishedActor,
        Guid subjectId,
        long expectedVersion,
        Pelveza.Kernel.OperationName act,
        Func<PrincipalLifecycleSubject, Result<Pelveza.PrincipalCore.Principal>> transition,
        string occurrenceType,
        Func<Pelveza.PrincipalCore.Principal, string> summary,
        CancellationToken ct)
    {
        var actor = _principals.Resolve(establishedActor.Principal);
        if (actor is null) return PrincipalLifecycleResponse.Failed("The authenticated principal could not be resolved.");

        var decision = _authorization.Authorize(actor, act);
        if (!decision.Allowed) return PrincipalLifecycleResponse.Unauthorized(decision.Reason);

        var subject = await _subjects.FindAsync(new Pelveza.PrincipalCore.PrincipalId(subjectId), ct);
        // Reached only after authorization succeeds, so only authorized callers can learn that a
        // principal is missing.
        if (subject is null) return PrincipalLifecycleResponse.NotFound();

        var transitioned = transition(subject);
        if (transitioned.IsFailure) return PrincipalLifecycleResponse.Invalid(transitioned.Error.Message);

        var principal = transitioned.Value;
        // The caller's version travels inside the effect, letting the store compare it with the
        // stored version when it accepts.
        var expected = new VersionToken(expectedVersion);
        var occurrence = Occurrence.Create(occurrenceType, actor.Id, _clock.UtcNow, principal.Id.ToString(), summary(principal));
        var outcome = new DurableOutcome(
            [new SupersedePrincipalRecognitionEffect(principal, expected)], [occurrence]);

        var accepted = await _store.AcceptAsync(outcome, ct);
        if (accepted.Status == AcceptanceStatus.Accepted)
        {
            // The reported version is the token following the expected one, computed locally
            // without re-reading the subject.
            return PrincipalLifecycleResponse.Accepted(principal.Id.Value, principal.Recognition.ToString(), expected.Next().Value);
        }

        // ConcurrencyConflict maps to its own response so a caller can re-read and retry; every
        // other failure kind becomes Failed.
        return accepted.Failure!.Kind == GuardFailureKind.ConcurrencyConflict
            ? PrincipalLifecycleResponse.ConcurrencyConflict()
            : PrincipalLifecycleResponse.Failed(accepted.Failure.Detail);
    }

    /// <summary>
    /// Unlike Record, this view carries no version or recovery flag.
    /// </summary>
    private static PrincipalView View(Pelveza.PrincipalCore.Principal p)
        => new(p.Id.Value, p.DisplayName, p.Category.ToString(), p.Recognition.ToString());
}
