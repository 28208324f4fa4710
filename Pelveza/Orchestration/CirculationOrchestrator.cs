/*
 * Carries out the circulation use cases for members, loans, reservations, holds and charges,
 * working over shared stores, an authorization service and a clock. Each command resolves the
 * caller's principal, authorizes one act, loads and checks current state, and asks a domain type
 * for the new state. It then hands one DurableOutcome of state effects plus history occurrences to
 * the authoritative store and translates the AcceptanceResult into a response. Commands report an
 * unresolved principal or a denial as response values, while read-only queries throw
 * AuthorizationDeniedException through RequireAuthorized. Loan renewal and return share
 * TransitionAsync, and a return extends it with an overdue-fine charge computed from live
 * configuration.
 */
using Pelveza.Authentication;
using Pelveza.Authorization;
using Pelveza.Circulation;
using Pelveza.Contracts;
using Pelveza.DomainCore;
using Pelveza.InstitutionalConfiguration;
using Pelveza.Kernel;
using Pelveza.OperationalHistory;
using Pelveza.Persistence;
using Pelveza.PrincipalCore;
using Pelveza.ReconstitutionAccountability;

namespace Pelveza.Orchestration;

/// <summary>
/// Realizes the Circulation use cases. Every action that changes state is a
/// transactional command: authorize, interpret, then append the new current
/// states and the history together through the transactional boundary, as one
/// unit. Refusals change nothing; stale writes are conflicts; read-only use
/// cases build no command.
/// </summary>
public sealed class CirculationOrchestrator : ICirculationOrchestrator
{
    /// <summary>
    /// Maps the authenticated principal to an actor; a null result means the caller cannot be
    /// resolved, and the use case stops there before any store is read.
    /// </summary>
    private readonly IPrincipalDirectory _principals;
    private readonly IAuthorizationService _authorization;
    /// <summary>
    /// Takes each DurableOutcome through AcceptAsync and also serves the item and resource lookups
    /// that put names on loan and hold views.
    /// </summary>
    private readonly IAuthoritativeStore _store;
    private readonly IMemberStore _members;
    private readonly ILoanStore _loans;
    private readonly IReservationStore _reservations;
    private readonly IHoldStore _holds;
    private readonly IChargeStore _charges;
    /// <summary>
    /// Used only to qualify member and loan histories before they are returned to the caller.
    /// </summary>
    private readonly IReconstitutionBoundaryStore _boundaries;
    /// <summary>
    /// Read anew by each call that needs it, so the loan period and fine settings reflect the
    /// configuration at that moment rather than a value captured at construction.
    /// </summary>
    private readonly IInstitutionalConfigurationStore _configuration;
    /// <summary>
    /// Stamps every occurrence, supplies the return moment for fine computation and gives
    /// reservations their placement time.
    /// </summary>
    private readonly IClock _clock;

    public CirculationOrchestrator(
        IPrincipalDirectory principals,
        IAuthorizationService authorization,
        IAuthoritativeStore store,
        IMemberStore members,
        ILoanStore loans,
        IReservationStore reservations,
        IHoldStore holds,
        IChargeStore charges,
        IReconstitutionBoundaryStore boundaries,
        IInstitutionalConfigurationStore configuration,
        IClock clock)
    {
        _principals = principals;
        _authorization = authorization;
        _store = store;
        _members = members;
        _loans = loans;
        _reservations = reservations;
        _holds = holds;
        _charges = charges;
        _boundaries = boundaries;
        _configuration = configuration;
        _clock = clock;
    }

    /// <summary>What the institution currently permits a loan to be for.</summary>
    public async Task<EffectiveCirculationPolicyView> GetEffectivePolicyAsync(
        EstablishedActor establishedActor, CancellationToken ct = default)
    {
        // Policy reads are guarded by the ReadLoan act; a denial throws here instead of returning
        // a response value, as the other queries do.
        var actor = _principals.Resolve(establishedActor.Principal);
        if (actor is null || !_authorization.Authorize(actor,
            CirculationActs.ReadLoan).Allowed)
        {
            throw new AuthorizationDeniedException(CirculationActs.ReadLoan);
        }
        var configuration = await _configuration.GetAsync(ct);
        // Only the loan period is exposed; the fine settings are consumed inside ReturnFineAsync
        // and are not part of this view.
        return new EffectiveCirculationPolicyView(configuration.LoanPeriodDays);
    }

    /// <summary>
    /// Admits a new member under an identifier supplied by the request. Admission eligibility on
    /// the display name is checked before Member.Admit, and a failure from either is reported as
    /// Invalid, so nothing reaches the store.
    /// </summary>
    public async Task<AdmitMemberResponse> AdmitMemberAsync(
        EstablishedActor establishedActor, AdmitMemberRequest request, CancellationToken ct = default)
    {
        var actor = _principals.Resolve(establishedActor.Principal);
        if (actor is null)
        {
            return AdmitMemberResponse.Failed("The authenticated principal could not be resolved.");
        }
        var decision = _authorization.Authorize(actor, CirculationActs.AdmitMember);
        if (!decision.Allowed)
        {
            return AdmitMemberResponse.Unauthorized(decision.Reason);
        }

        var eligible = CirculationEligibility.ForAdmission(request.DisplayName);
        if (eligible.IsFailure)
        {
            return AdmitMemberResponse.Invalid(eligible.Error.Message);
        }
        var admitted = Member.Admit(
            new MemberId(request.SubjectMemberId), request.DisplayName,
            request.Phone, request.Email, request.Address, request.ExternalMemberId);
        if (admitted.IsFailure)
        {
            return AdmitMemberResponse.Invalid(admitted.Error.Message);
        }
        var member = admitted.Value;

        // The occurrence is keyed by the member id so it lands in that member's history; effect
        // and occurrence travel in one DurableOutcome, so state and history are accepted together
        // or not at all.
        var occurrence = Occurrence.Create(
            "MemberAdmitted", actor.Id, _clock.UtcNow,
            member.Id.ToString(), $"Member '{member.DisplayName}' admitted to Circulation.");
        var outcome = new DurableOutcome(
            new StateEffect[] { new EstablishMemberEffect(member) }, new[] { occurrence });

        AcceptanceResult result = await _store.AcceptAsync(outcome, ct);
        // Admission maps DuplicateIdentity to Refused; a duplicate member id is expected to come back
        // this way rather than as a conflict.
        return result.Status == AcceptanceStatus.Accepted
            ? AdmitMemberResponse.Accepted(View(member))
            : result.Failure.Kind == GuardFailureKind.DuplicateIdentity
                ? AdmitMemberResponse.Refused(result.Failure.Detail)
                : AdmitMemberResponse.Failed(result.Failure.Detail);
    }

    /// <summary>
    /// Replaces a member's contact fields under optimistic concurrency: the client's
    /// ExpectedVersion is checked by the domain update and is also carried in the effect, so the
    /// store can reject a write made against a stale version.
    /// </summary>
    public async Task<UpdateMemberContactResponse> UpdateMemberContactAsync(
        EstablishedActor establishedActor, UpdateMemberContactRequest request,
        CancellationToken ct = default)
    {
        var actor = _principals.Resolve(establishedActor.Principal);
        if (actor is null)
        {
            return UpdateMemberContactResponse.Failed("The authenticated principal could not be resolved.");
        }
        var decision = _authorization.Authorize(actor, CirculationActs.UpdateMemberContact);
        if (!decision.Allowed)
        {
            return UpdateMemberContactResponse.Unauthorized(decision.Reason);
        }

        var current = await _members.GetAsync(new MemberId(request.MemberId), ct);
        if (current is null)
        {
            return UpdateMemberContactResponse.NotFound();
        }

        var expected = new VersionToken(request.ExpectedVersion);
        var updated = current.UpdateContact(
            request.Phone, request.Email, request.Address, request.ExternalMemberId, expected);
        if (updated.IsFailure)
        {
            // Unlike admission and loan issue, a domain refusal here is reported as Failed rather
            // than Invalid.
            return UpdateMemberContactResponse.Failed(updated.Error.Message);
        }
        var member = updated.Value;

        var occurrence = Occurrence.Create(
            "MemberContactUpdated", actor.Id, _clock.UtcNow,
            member.Id.ToString(), $"Contact details updated for member '{member.DisplayName}'.");
        var outcome = new DurableOutcome(
            new StateEffect[] { new UpdateMemberContactEffect(member, expected) }, new[] { occurrence });

        AcceptanceResult result = await _store.AcceptAsync(outcome, ct);
        // A ConcurrencyConflict gets its own response kind so a caller can tell a stale version
        // apart from other failures; every other failure kind is Failed.
        return result.Status == AcceptanceStatus.Accepted
            ? UpdateMemberContactResponse.Accepted(View(member))
            : result.Failure.Kind == GuardFailureKind.ConcurrencyConflict
                ? UpdateMemberContactResponse.ConcurrencyConflict()
                : UpdateMemberContactResponse.Failed(result.Failure.Detail);
    }

    /// <summary>
    /// Queries return null for an unknown member and throw AuthorizationDeniedException on denial,
    /// rather than returning an Unauthorized value.
    /// </summary>
    public async Task<MemberView?> GetMemberAsync(
        EstablishedActor establishedActor, Guid memberId, CancellationToken ct = default)
    {
        RequireAuthorized(establishedActor, CirculationActs.ReadMember);
        var member = await _members.GetAsync(new MemberId(memberId), ct);
        return member is null ? null : View(member);
    }

    public async Task<IReadOnlyList<MemberView>> ListMembersAsync(
        EstablishedActor establishedActor, string? search = null, CancellationToken ct = default)
    {
        RequireAuthorized(establishedActor, CirculationActs.ReadMember);
        var members = await _members.ListAsync(search, ct);
        // An empty store result gives an empty list.
        return members.Select(View).ToList();
    }

    public async Task<QualifiedOccurrencesView> GetMemberHistoryAsync(
        EstablishedActor establishedActor, Guid memberId, CancellationToken ct = default)
    {
        RequireAuthorized(establishedActor, CirculationActs.MemberHistory);
        var history = await _members.GetHistoryAsync(new MemberId(memberId), ct);
        return await HistoryQualification.PresentAsync(_boundaries, history, ct);
    }

    /// <summary>
    /// Issues a loan directly, without a hold. Checks run in a fixed order: principal,
    /// authorization, member existence, eligibility from charges and loan status, then the
    /// Loan.Issue domain rules. Each failure returns before any outcome is built.
    /// </summary>
    public async Task<IssueLoanResponse> IssueLoanAsync(
        EstablishedActor establishedActor, IssueLoanRequest request, CancellationToken ct = default)
    {
        var actor = _principals.Resolve(establishedActor.Principal);
        if (actor is null)
        {
            return IssueLoanResponse.Failed("The authenticated principal could not be resolved.");
        }
        var decision = _authorization.Authorize(actor, CirculationActs.IssueLoan);
        if (!decision.Allowed)
        {
            return IssueLoanResponse.Unauthorized(decision.Reason);
        }

        // An unknown member is reported as Invalid, not NotFound.
        var memberExists = await _members.GetAsync(new MemberId(request.MemberId), ct) is not null;
        if (!memberExists)
        {
            return IssueLoanResponse.Invalid("The member does not exist.");
        }

        // Both facts are read before the command is built and handed to
        // CirculationEligibility.ForIssue, which decides from them; a failure is returned as
        // Invalid without touching the store. The subject loan id goes to the on-loan query
        // together with the item id.
        var memberHasCharge = await _charges.HasOutstandingAsync(new MemberId(request.MemberId), ct);
        var itemAlreadyOnLoan = await _loans.IsOnLoanAsync(
            new ItemId(request.ItemId), new LoanId(request.SubjectLoanId), ct);
        var eligible = CirculationEligibility.ForIssue(memberHasCharge, itemAlreadyOnLoan);
        if (eligible.IsFailure)
        {
            return IssueLoanResponse.Invalid(eligible.Error.Message);
        }

        // The due date comes from the request, not from the configured loan period; Loan.Issue
        // applies the domain rules to it.
        var issued = Loan.Issue(new LoanId(request.SubjectLoanId), new MemberId(request.MemberId),
            new ItemId(request.ItemId), request.DueOn);
        if (issued.IsFailure)
        {
            return IssueLoanResponse.Invalid(issued.Error.Message);
        }
        var loan = issued.Value;

        var occurrence = Occurrence.Create(
            "LoanIssued", actor.Id, _clock.UtcNow,
            loan.Id.ToString(), $"Loan issued: member {loan.MemberId} took possession of item {loan.ItemId}, due {loan.DueOn:yyyy-MM-dd}.");
        var outcome = new DurableOutcome(
            new StateEffect[] { new IssueLoanEffect(loan) }, new[] { occurrence });

        // A DuplicateIdentity failure is reported as Refused; every other failure kind, including
        // a concurrency conflict, becomes Failed.
        AcceptanceResult result = await _store.AcceptAsync(outcome, ct);
        return result.Status == AcceptanceStatus.Accepted
            ? IssueLoanResponse.Accepted(View(loan))
            : result.Failure.Kind == GuardFailureKind.DuplicateIdentity
                ? IssueLoanResponse.Refused(result.Failure.Detail)
                : IssueLoanResponse.Failed(result.Failure.Detail);
    }

    /// <summary>
    /// Renewal runs through TransitionAsync. The eligibility callback reads outstanding charges
    /// after the loan has been loaded, so the member checked is the one on the stored loan, not one
    /// named by the request.
    /// </summary>
    public Task<LoanLifecycleResponse> RenewLoanAsync(
        EstablishedActor establishedActor, RenewLoanRequest request, CancellationToken ct = default)
        => TransitionAsync(establishedActor, request.LoanId, request.ExpectedVersion,
            CirculationActs.RenewLoan,
            (loan, expected) => loan.Renew(request.NewDueOn, expected),
            "LoanRenewed", loan => $"Loan {loan.Id} renewed; due date extended to {loan.DueOn:yyyy-MM-dd}.",
            ct,
            eligibility: async loan => CirculationEligibility.ForRenewal(
                await _charges.HasOutstandingAsync(loan.MemberId, ct)));

    /// <summary>
    /// Return runs through TransitionAsync with ReturnFineAsync as the augment. Calling
    /// ReturnFineAsync here only builds the delegate; the fine is computed later, and only after
    /// the return transition has succeeded.
    /// </summary>
    public Task<LoanLifecycleResponse> ReturnLoanAsync(
        EstablishedActor establishedActor, ReturnLoanRequest request, CancellationToken ct = default)
        => TransitionAsync(establishedActor, request.LoanId, request.ExpectedVersion,
            CirculationActs.ReturnLoan,
            (loan, expected) => loan.Return(expected),
            "LoanReturned", loan => $"Loan {loan.Id} returned; possession concluded.",
            ct,
            augment: ReturnFineAsync(ct));

    /// <summary>
    /// Computes the overdue fine owed at the moment of return against the live
    /// institutional configuration and, when an obligation arises, contributes
    /// a charge effect plus its history. A block is never denormalized onto the
    /// member: the established charge is the single fact consulted thereafter.
    /// </summary>
    private Func<Loan, PrincipalId, Task<(IReadOnlyList<StateEffect> Effects, IReadOnlyList<Occurrence> Occurrences)>>
        ReturnFineAsync(CancellationToken ct)
        => async (loan, actorId) =>
        {
            // Configuration is read at return time, so a change to the fine settings applies to
            // every later return, including loans issued before the change.
            var configuration = await _configuration.GetAsync(ct);
            var fine = OverdueFine.Compute(loan.DueOn, _clock.UtcNow,
                configuration.FinePerDay, configuration.FineGraceDays,
                configuration.FineMaximumPerLoan);
            // A zero or negative result means nothing is owed; the return then carries only the
            // loan effect and its own occurrence.
            if (fine <= 0)
            {
                return (Array.Empty<StateEffect>(), Array.Empty<Occurrence>());
            }

            var charged = Charge.Establish(loan.MemberId, loan.Id, fine);
            if (charged.IsFailure)
            {
                return (Array.Empty<StateEffect>(), Array.Empty<Occurrence>());
            }
            // The charge occurrence is keyed by the loan id, so it appears in the loan's history
            // beside the LoanReturned entry, stamped with the returning actor. The amount is shown
            // with two decimals, so 3.5 appears as 3.50.
            var occurrence = Occurrence.Create(
                "ChargeEstablished", actorId, _clock.UtcNow,
                loan.Id.ToString(), $"Overdue fine of {fine:0.00} charged on returned loan {loan.Id}.");
            return (new StateEffect[] { new EstablishChargeEffect(charged.Value) }, new[] { occurrence });
        };

    /// <summary>
    /// Shared pipeline for loan lifecycle changes. It resolves and authorizes the caller, loads the
    /// loan, runs the optional eligibility check against the stored loan, and applies the
    /// transition with the client's expected version. It then builds one loan effect and
    /// occurrence, appends any augment output, and submits everything as one outcome. Eligibility
    /// runs before the transition, and the augment runs only after a successful one.
    /// </summary>
    private async Task<LoanLifecycleResponse> TransitionAsync(
        EstablishedActor establishedActor, Guid loanId, long expectedVersion,
        OperationName act,
        Func<Loan, VersionToken, Result<Loan>> transition,
        string occurrenceType,
        Func<Loan, string> summary,
        CancellationToken ct,
        Func<Loan, Task<Result>>? eligibility = null,
        Func<Loan, PrincipalId, Task<(IReadOnlyList<StateEffect> Effects, IReadOnlyList<Occurrence> Occurrences)>>? augment = null)
    {
        var actor = _principals.Resolve(establishedActor.Principal);
        if (actor is null)
        {
            return LoanLifecycleResponse.Failed("The authenticated principal could not be resolved.");
        }
        var decision = _authorization.Authorize(actor, act);
        if (!decision.Allowed)
        {
            return LoanLifecycleResponse.Unauthorized(decision.Reason);
        }

        var current = await _loans.GetAsync(new LoanId(loanId), ct);
        if (current is null)
        {
            return LoanLifecycleResponse.NotFound();
        }
        if (eligibility is not null)
        {
            var checkedEligibility = await eligibility(current);
            if (checkedEligibility.IsFailure)
            {
                return LoanLifecycleResponse.Invalid(checkedEligibility.Error.Message);
            }
        }

        var expected = new VersionToken(expectedVersion);
        var next = transition(current, expected);
        if (next.IsFailure)
        {
            return LoanLifecycleResponse.Invalid(next.Error.Message);
        }
        var loan = next.Value;

        var occurrence = Occurrence.Create(
            occurrenceType, actor.Id, _clock.UtcNow, loan.Id.ToString(), summary(loan));
        // The effect type is chosen from the occurrence type string: exactly "LoanReturned" gives
        // a return effect, and any other string gives a renewal effect. A new act routed through
        // this method therefore needs its own branch here.
        StateEffect loanEffect = occurrenceType == "LoanReturned"
            ? new ReturnLoanEffect(loan, expected)
            : new RenewLoanEffect(loan, expected);
        // The loan effect comes first in the outcome, followed by any augment effects such as the
        // overdue charge; occurrences keep the same order.
        var effects = new List<StateEffect> { loanEffect };
        var occurrences = new List<Occurrence> { occurrence };
        if (augment is not null)
        {
            var more = await augment(loan, actor.Id);
            effects.AddRange(more.Effects);
            occurrences.AddRange(more.Occurrences);
        }
        var outcome = new DurableOutcome(effects, occurrences);

        AcceptanceResult result = await _store.AcceptAsync(outcome, ct);
        // On acceptance the response carries the version after the expected token, for use as the
        // expected version of the next change to this loan. A ConcurrencyConflict gets its own
        // kind, and anything else is Failed.
        return result.Status == AcceptanceStatus.Accepted
            ? LoanLifecycleResponse.Accepted(loan.Id.Value, loan.Status.ToString(), expected.Next().Value)
            : result.Failure.Kind == GuardFailureKind.ConcurrencyConflict
                ? LoanLifecycleResponse.ConcurrencyConflict()
                : LoanLifecycleResponse.Failed(result.Failure.Detail);
    }

    public async Task<LoanView?> GetLoanAsync(
        EstablishedActor establishedActor, Guid loanId, CancellationToken ct = default)
    {
        RequireAuthorized(establishedActor, CirculationActs.ReadLoan);
        var loan = await _loans.GetAsync(new LoanId(loanId), ct);
        return loan is null ? null : View(loan);
    }

    /// <summary>
    /// Loans are described one after another, and each costs up to two extra store reads for item
    /// and resource names, so 10 loans can mean up to 20 further reads.
    /// </summary>
    public async Task<IReadOnlyList<LoanView>> ListLoansAsync(
        EstablishedActor establishedActor, Guid? memberId = null, CancellationToken ct = default)
    {
        RequireAuthorized(establishedActor, CirculationActs.ReadLoan);
        var loans = await _loans.ListAsync(memberId, ct);
        var described = new List<LoanView>(loans.Count);
        foreach (var loan in loans)
        {
            described.Add(await DescribeAsync(loan, ct));
        }
        return described;
    }

    public async Task<QualifiedOccurrencesView> GetLoanHistoryAsync(
        EstablishedActor establishedActor, Guid loanId, CancellationToken ct = default)
    {
        RequireAuthorized(establishedActor, CirculationActs.LoanHistory);
        var history = await _loans.GetHistoryAsync(new LoanId(loanId), ct);
        return await HistoryQualification.PresentAsync(_boundaries, history, ct);
    }

    // ------------------------------------------------------------------
    // Reservations, holds, and fines
    // ------------------------------------------------------------------

    public async Task<CirculationRelationshipResponse> PlaceReservationAsync(
        EstablishedActor establishedActor, PlaceReservationRequest request, CancellationToken ct = default)
    {
        // Places a reservation keyed by member and resource, stamped with the clock's current
        // time; the request supplies no reservation identifier. Only member existence and the
        // reservation eligibility rule are checked before the store.
        var actor = _principals.Resolve(establishedActor.Principal);
        if (actor is null)
        {
            return CirculationRelationshipResponse.Failed("The authenticated principal could not be resolved.");
        }
        var decision = _authorization.Authorize(actor, CirculationActs.PlaceReservation);
        if (!decision.Allowed)
        {
            return CirculationRelationshipResponse.Unauthorized(decision.Reason);
        }

        var memberId = new MemberId(request.MemberId);
        if (await _members.GetAsync(memberId, ct) is null)
        {
            return CirculationRelationshipResponse.Invalid("The member does not exist.");
        }

        var eligible = CirculationEligibility.ForReservation();
        if (eligible.IsFailure)
        {
            return CirculationRelationshipResponse.Invalid(eligible.Error.Message);
        }

        var placed = Reservation.Place(memberId, new ResourceId(request.ResourceId), _clock.UtcNow);
        if (placed.IsFailure)
        {
            return CirculationRelationshipResponse.Invalid(placed.Error.Message);
        }

        // The occurrence is keyed by the member id, so a placement shows in the member's history.
        var occurrence = Occurrence.Create(
            "ReservationPlaced", actor.Id, _clock.UtcNow, memberId.ToString(),
            $"Reservation placed: member {memberId} for resource {request.ResourceId}.");
        var outcome = new DurableOutcome(
            new StateEffect[] { new PlaceReservationEffect(placed.Value) }, new[] { occurrence });
        AcceptanceResult result = await _store.AcceptAsync(outcome, ct);

        // A reservation already carrying this pairing is the stable outcome of an
        // earlier accepted placement, not an error.
        return result.Status == AcceptanceStatus.Accepted
            ? CirculationRelationshipResponse.Accepted()
            : result.Failure.Kind == GuardFailureKind.RelationshipAlreadyEstablished
                ? CirculationRelationshipResponse.Accepted()
                : Map(result);
    }

    /// <summary>
    /// Turns a reservation on a resource into a hold on one concrete item. The reservation is
    /// looked up by member and resource, while the hold is keyed by member and item, so the request
    /// must carry all three ids.
    /// </summary>
    public async Task<CirculationRelationshipResponse> FulfillReservationAsync(
        EstablishedActor establishedActor, FulfillReservationRequest request, CancellationToken ct = default)
    {
        var actor = _principals.Resolve(establishedActor.Principal);
        if (actor is null)
        {
            return CirculationRelationshipResponse.Failed("The authenticated principal could not be resolved.");
        }
        var decision = _authorization.Authorize(actor, CirculationActs.FulfillReservation);
        if (!decision.Allowed)
        {
            return CirculationRelationshipResponse.Unauthorized(decision.Reason);
        }

        var memberId = new MemberId(request.MemberId);
        var itemId = new ItemId(request.ItemId);
        var reservation = await _reservations.GetAsync(memberId, new ResourceId(request.ResourceId), ct);
        if (reservation is null)
        {
            return CirculationRelationshipResponse.NotFound("The reservation was not found.");
        }

        var eligible = CirculationEligibility.ForHoldTransition();
        if (eligible.IsFailure)
        {
            return CirculationRelationshipResponse.Invalid(eligible.Error.Message);
        }

        // The hold's collect-by date comes from the request, not from configuration.
        var establishing = Hold.Establish(memberId, itemId, request.CollectBy);
        if (establishing.IsFailure)
        {
            return CirculationRelationshipResponse.Invalid(establishing.Error.Message);
        }

        var occurrence = Occurrence.Create(
            "ReservationFulfilled", actor.Id, _clock.UtcNow, memberId.ToString(),
            $"Reservation fulfilled: item {request.ItemId} set aside for member {memberId}.");
        // Consuming the reservation and establishing the hold form one outcome. When the store
        // refuses because a hold for the pair already exists, neither effect is applied and the
        // reservation remains.
        var outcome = new DurableOutcome(
            new StateEffect[] { new ConsumeReservationEffect(reservation), new EstablishHoldEffect(establishing.Value) },
            new[] { occurrence });
        AcceptanceResult result = await _store.AcceptAsync(outcome, ct);

        return result.Status == AcceptanceStatus.Accepted
            ? CirculationRelationshipResponse.Accepted()
            : result.Failure.Kind == GuardFailureKind.RelationshipAlreadyEstablished
                ? CirculationRelationshipResponse.Refused(
                    "A hold for this member and item already exists; the reservation was not consumed.")
                : Map(result);
    }

    /// <summary>
    /// Converts a hold into a loan through one outcome that both issues the loan and consumes the
    /// hold. The charge check runs before the hold lookup, so a member with an outstanding charge
    /// gets Invalid even when no hold exists.
    /// </summary>
    public async Task<CollectHoldResponse> CollectHoldAsync(
        EstablishedActor establishedActor, CollectHoldRequest request, CancellationToken ct = default)
    {
        var actor = _principals.Resolve(establishedActor.Principal);
        if (actor is null)
        {
            return CollectHoldResponse.Failed("The authenticated principal could not be resolved.");
        }
        var decision = _authorization.Authorize(actor, CirculationActs.CollectHold);
        if (!decision.Allowed)
        {
            return CollectHoldResponse.Unauthorized(decision.Reason);
        }

        var memberId = new MemberId(request.MemberId);
        var itemId = new ItemId(request.ItemId);
        var memberHasCharge = await _charges.HasOutstandingAsync(memberId, ct);
        var eligible = CirculationEligibility.ForCollection(memberHasCharge);
        if (eligible.IsFailure)
        {
            return CollectHoldResponse.Invalid(eligible.Error.Message);
        }

        // When no hold is found but a loan with the requested SubjectLoanId already exists, a Hold
        // is built from the request's member, item and due date, so the outcome is still built and
        // submitted and the store's failure kind decides the response. When neither a hold nor
        // that loan exists, the result is NotFound.
        var hold = await _holds.GetAsync(memberId, itemId, ct);
        if (hold is null)
        {
            var existing = await _loans.GetAsync(new LoanId(request.SubjectLoanId), ct);
            if (existing is not null)
            {
                hold = new Hold(memberId, itemId, request.DueOn);
            }
            else
            {
                return CollectHoldResponse.NotFound("There is no hold to collect.");
            }
        }

        // The loan id and due date come from the request; nothing read from the hold feeds the new
        // loan.
        var issuing = Loan.Issue(new LoanId(request.SubjectLoanId), memberId, itemId, request.DueOn);
        if (issuing.IsFailure)
        {
            return CollectHoldResponse.Invalid(issuing.Error.Message);
        }
        var loan = issuing.Value;

        var occurrence = Occurrence.Create(
            "HoldCollected", actor.Id, _clock.UtcNow, loan.Id.ToString(),
            $"Hold collected: member {memberId} took possession of item {itemId} under loan {loan.Id}.");
        var outcome = new DurableOutcome(
            new StateEffect[] { new IssueLoanEffect(loan), new ConsumeHoldEffect(hold) }, new[] { occurrence });
        AcceptanceResult result = await _store.AcceptAsync(outcome, ct);

        // DuplicateIdentity maps to Refused and RelationshipConsumptionConflict to its own
        // response kind; anything else, a concurrency conflict included, is Failed.
        return result.Status == AcceptanceStatus.Accepted
            ? CollectHoldResponse.Accepted(View(loan))
            : result.Failure.Kind switch
            {
                GuardFailureKind.DuplicateIdentity => CollectHoldResponse.Refused(result.Failure.Detail),
                GuardFailureKind.RelationshipConsumptionConflict => CollectHoldResponse.RelationshipConflict(result.Failure.Detail),
                _ => CollectHoldResponse.Failed(result.Failure.Detail),
            };
    }

    /// <summary>
    /// Releases a hold by consuming it, with no eligibility step. The store result goes through
    /// Map, so a RelationshipConsumptionConflict is reported on its own and every other failure
    /// kind is Failed.
    /// </summary>
    public async Task<CirculationRelationshipResponse> LapseHoldAsync(
        EstablishedActor establishedActor, LapseHoldRequest request, CancellationToken ct = default)
    {
        var actor = _principals.Resolve(establishedActor.Principal);
        if (actor is null)
        {
            return CirculationRelationshipResponse.Failed("The authenticated principal could not be resolved.");
        }
        var decision = _authorization.Authorize(actor, CirculationActs.LapseHold);
        if (!decision.Allowed)
        {
            return CirculationRelationshipResponse.Unauthorized(decision.Reason);
        }

        var memberId = new MemberId(request.MemberId);
        var itemId = new ItemId(request.ItemId);
        var hold = await _holds.GetAsync(memberId, itemId, ct);
        if (hold is null)
        {
            return CirculationRelationshipResponse.NotFound("There is no hold to lapse.");
        }

        var occurrence = Occurrence.Create(
            "HoldLapsed", actor.Id, _clock.UtcNow, memberId.ToString(),
            $"Hold lapsed: item {itemId} released from commitment to member {memberId}.");
        var outcome = new DurableOutcome(new StateEffect[] { new ConsumeHoldEffect(hold) }, new[] { occurrence });
        return Map(await _store.AcceptAsync(outcome, ct));
    }

    public async Task<IReadOnlyList<ReservationView>> ListReservationsForResourceAsync(
        EstablishedActor establishedActor, Guid resourceId, CancellationToken ct = default)
    {
        RequireAuthorized(establishedActor, CirculationActs.ReadReservation);
        var reservations = await _reservations.ListForResourceAsync(new ResourceId(resourceId), ct);
        // Reservations are projected as stored, with no item or resource name lookups.
        return reservations
            .Select(r => new ReservationView(r.MemberId.Value, r.ResourceId.Value, r.PlacedAt))
            .ToList();
    }

    public async Task<IReadOnlyList<HoldView>> ListHoldsForMemberAsync(
        EstablishedActor establishedActor, Guid memberId, CancellationToken ct = default)
    {
        RequireAuthorized(establishedActor, CirculationActs.ReadHold);
        var holds = await _holds.ListForMemberAsync(new MemberId(memberId), ct);
        var described = new List<HoldView>(holds.Count);
        foreach (var hold in holds)
        {
            // Each hold causes the same item and resource reads as a loan description does; a
            // missing item still yields a view, carrying the placeholder barcode.
            var (barcode, title) = await NameOfAsync(hold.ItemId, ct);
            described.Add(new HoldView(hold.MemberId.Value, hold.ItemId.Value, hold.CollectBy, barcode, title));
        }
        return described;
    }

    /// <summary>
    /// Records a charge for a member and a loan with the amount given in the request, apart from
    /// the fine computed on return. The loan id is used as given; only the member is checked for
    /// existence.
    /// </summary>
    public async Task<CirculationRelationshipResponse> EstablishChargeAsync(
        EstablishedActor establishedActor, EstablishChargeRequest request, CancellationToken ct = default)
    {
        var actor = _principals.Resolve(establishedActor.Principal);
        if (actor is null)
        {
            return CirculationRelationshipResponse.Failed("The authenticated principal could not be resolved.");
        }
        var decision = _authorization.Authorize(actor, CirculationActs.EstablishCharge);
        if (!decision.Allowed)
        {
            return CirculationRelationshipResponse.Unauthorized(decision.Reason);
        }

        var memberId = new MemberId(request.MemberId);
        if (await _members.GetAsync(memberId, ct) is null)
        {
            return CirculationRelationshipResponse.Invalid("The member does not exist.");
        }

        var eligible = CirculationEligibility.ForChargeEstablishment();
        if (eligible.IsFailure)
        {
            return CirculationRelationshipResponse.Invalid(eligible.Error.Message);
        }

        // Charge.Establish applies the domain rules to the requested amount; a refusal is reported
        // as Invalid and nothing is stored.
        var established = Charge.Establish(memberId, new LoanId(request.LoanId), request.Amount);
        if (established.IsFailure)
        {
            return CirculationRelationshipResponse.Invalid(established.Error.Message);
        }

        var occurrence = Occurrence.Create(
            "ChargeEstablished", actor.Id, _clock.UtcNow, request.LoanId.ToString(),
            $"Charge established: member {memberId} owes {request.Amount} arising from loan {request.LoanId}.");
        var outcome = new DurableOutcome(
            new StateEffect[] { new EstablishChargeEffect(established.Value) }, new[] { occurrence });
        AcceptanceResult result = await _store.AcceptAsync(outcome, ct);

        if (result.Status == AcceptanceStatus.Accepted)
        {
            return CirculationRelationshipResponse.Accepted();
        }
        if (result.Failure.Kind != GuardFailureKind.RelationshipAlreadyEstablished)
        {
            return CirculationRelationshipResponse.Failed(result.Failure.Detail);
        }

        // An obligation already establishes this pairing: same amount is the
        // stable re-confirmation outcome; a different amount would overwrite.
        var existing = await _charges.GetAsync(memberId, new LoanId(request.LoanId), ct);
        // A RelationshipAlreadyEstablished failure leads to reading the current charge back; when
        // it cannot be found, the store's original detail is returned as Failed.
        if (existing is null)
        {
            return CirculationRelationshipResponse.Failed(result.Failure.Detail);
        }
        // Resubmitting 5.00 against a charge stored at 5.00 gives Accepted, while 7.00 against
        // that same charge gives Refused.
        return existing.Amount == request.Amount
            ? CirculationRelationshipResponse.Accepted()
            : CirculationRelationshipResponse.Refused(
                "An obligation for this member and loan is already established with a different amount. "
                + "An established relationship is never overwritten or merged.");
    }

    /// <summary>
    /// Terminates an outstanding charge identified by member and loan. The eligibility rule runs
    /// before any read, and the discharge effect carries the charge exactly as it was read.
    /// </summary>
    public async Task<CirculationRelationshipResponse> DischargeChargeAsync(
        EstablishedActor establishedActor, DischargeChargeRequest request, CancellationToken ct = default)
    {
        var actor = _principals.Resolve(establishedActor.Principal);
        if (actor is null)
        {
            return CirculationRelationshipResponse.Failed("The authenticated principal could not be resolved.");
        }
        var decision = _authorization.Authorize(actor, CirculationActs.DischargeCharge);
        if (!decision.Allowed)
        {
            return CirculationRelationshipResponse.Unauthorized(decision.Reason);
        }

        var eligible = CirculationEligibility.ForChargeDischarge();
        if (eligible.IsFailure)
        {
            return CirculationRelationshipResponse.Invalid(eligible.Error.Message);
        }

        var memberId = new MemberId(request.MemberId);
        var loanId = new LoanId(request.LoanId);
        var existing = await _charges.GetAsync(memberId, loanId, ct);
        if (existing is null)
        {
            // With no current charge, the loan's history decides: an earlier ChargeDischarged
            // occurrence in it makes a repeated discharge report Accepted, and without one the
            // result is NotFound. The match is on occurrence type within that loan's history.
            var history = await _loans.GetHistoryAsync(loanId, ct);
            return history.Any(o => o.Type == "ChargeDischarged")
                ? CirculationRelationshipResponse.Accepted()
                : CirculationRelationshipResponse.NotFound("There is no outstanding charge to discharge.");
        }

        var occurrence = Occurrence.Create(
            "ChargeDischarged", actor.Id, _clock.UtcNow, loanId.ToString(),
            $"Charge discharged: member {memberId}'s obligation of {existing.Amount} from loan {request.LoanId} is terminated.");
        var outcome = new DurableOutcome(
            new StateEffect[] { new DischargeChargeEffect(existing) }, new[] { occurrence });
        // Through Map, a RelationshipConsumptionConflict is reported on its own; any other failure
        // kind, a concurrency conflict included, is Failed.
        return Map(await _store.AcceptAsync(outcome, ct));
    }

    /// <summary>
    /// Sums the charges the store lists for the member: charges of 2.50 and 1.00 give a balance of
    /// 3.50, and an empty list gives a total of 0.
    /// </summary>
    public async Task<MemberBalanceView> GetMemberBalanceAsync(
        EstablishedActor establishedActor, Guid memberId, CancellationToken ct = default)
    {
        RequireAuthorized(establishedActor, CirculationActs.ReadCharge);
        var charges = await _charges.ListForMemberAsync(new MemberId(memberId), ct);
        var views = charges.Select(c => new ChargeView(c.MemberId.Value, c.LoanId.Value, c.Amount)).ToList();
        return new MemberBalanceView(memberId, views.Sum(c => c.Amount), views);
    }

    /// <summary>
    /// Collapses every non-accepted result other than RelationshipConsumptionConflict into Failed; callers
    /// needing RelationshipAlreadyEstablished or ConcurrencyConflict handled differently check those before calling
    /// this.
    /// </summary>
    private static CirculationRelationshipResponse Map(AcceptanceResult result) =>
        result.Status == AcceptanceStatus.Accepted
            ? CirculationRelationshipResponse.Accepted()
            : result.Failure.Kind == GuardFailureKind.RelationshipConsumptionConflict
                ? CirculationRelationshipResponse.RelationshipConflict(result.Failure.Detail)
                : CirculationRelationshipResponse.Failed(result.Failure.Detail);

    /// <summary>
    /// Shared guard for queries: an unresolved principal and a denied act both end in the same
    /// AuthorizationDeniedException, which names the act.
    /// </summary>
    private void RequireAuthorized(EstablishedActor establishedActor, OperationName act)
    {
        var actor = _principals.Resolve(establishedActor.Principal);
        if (actor is null || !_authorization.Authorize(actor, act).Allowed)
        {
            throw new AuthorizationDeniedException(act);
        }
    }

    private static MemberView View(Member m) => new(
        m.Id.Value, m.DisplayName, m.Status.ToString(), m.Version.Value,
        m.Phone, m.Email, m.Address, m.ExternalMemberId);

    /// <summary>
    /// Barcode and title are left null here; only DescribeAsync fills them, so GetLoanAsync and
    /// command responses carry no names.
    /// </summary>
    private static LoanView View(Loan l) =>
        new(l.Id.Value, l.MemberId.Value, l.ItemId.Value, l.DueOn, l.Status.ToString(), l.Version.Value, null, null);

    /// <summary>
    /// Project a loan with the circulation name of its copy and title, so a
    /// reader never has to treat an item identifier as a human name.
    /// </summary>
    private async Task<LoanView> DescribeAsync(Loan loan, CancellationToken ct)
    {
        var (barcode, title) = await NameOfAsync(loan.ItemId, ct);
        // The with expression copies the view and sets only the two name fields.
        return View(loan) with { Barcode = barcode, Title = title };
    }

    private async Task<(string? Barcode, string? Title)> NameOfAsync(
        ItemId itemId, CancellationToken ct)
    {
        // Names come from the authoritative store. A missing item gives the placeholder barcode
        // "(item not found)" with no title, and an item without a resource gives its own barcode
        // with a null title.
        var item = await _store.GetItemAsync(itemId, ct);
        if (item is null)
        {
            return ("(item not found)", null);
        }
        string? title = item.ResourceId is { } resourceId
            ? (await _store.GetResourceAsync(resourceId, ct))?.Title
            : null;
        return (item.Barcode, title);
    }
}
