/*
 * Declares the circulation contract in groups: members, loans, reservations and holds, charges,
 * and one effective-policy read. Each call takes an EstablishedActor first and a cancellation
 * token that defaults to none, and each write takes its own request record. Reservation, hold and
 * charge writes return CirculationRelationshipResponse, except hold collection, which returns
 * CollectHoldResponse.
 */
using Pelveza.Authentication;
using Pelveza.Contracts;

namespace Pelveza.Orchestration;

/// <summary>
/// Application orchestration behavior for the circulation family: members,
/// loans, reservations, holds, charges, and the effective policy.
/// </summary>
public interface ICirculationOrchestrator
{
    Task<AdmitMemberResponse> AdmitMemberAsync(
        EstablishedActor establishedActor, AdmitMemberRequest request, CancellationToken ct = default);

    Task<UpdateMemberContactResponse> UpdateMemberContactAsync(
        EstablishedActor establishedActor, UpdateMemberContactRequest request, CancellationToken ct = default);

    Task<MemberView> GetMemberAsync(
        EstablishedActor establishedActor, Guid memberId, CancellationToken ct = default);

    /// <summary>
    /// search defaults to null, so the member list can be requested without a filter.
    /// </summary>
    Task<IReadOnlyList<MemberView>> ListMembersAsync(
        EstablishedActor establishedActor, string? search = null, CancellationToken ct = default);

    Task<QualifiedOccurrencesView> GetMemberHistoryAsync(
        EstablishedActor establishedActor, Guid memberId, CancellationToken ct = default);

    Task<IssueLoanResponse> IssueLoanAsync(
        EstablishedActor establishedActor, IssueLoanRequest request, CancellationToken ct = default);

    /// <summary>
    /// Renewal and return share LoanLifecycleResponse, while issuing a loan has its own
    /// IssueLoanResponse.
    /// </summary>
    Task<LoanLifecycleResponse> RenewLoanAsync(
        EstablishedActor establishedActor, RenewLoanRequest request, CancellationToken ct = default);

    Task<LoanLifecycleResponse> ReturnLoanAsync(
        EstablishedActor establishedActor, ReturnLoanRequest request, CancellationToken ct = default);

    Task<LoanView> GetLoanAsync(
        EstablishedActor establishedActor, Guid loanId, CancellationToken ct = default);

    /// <summary>
    /// memberId defaults to null, so callers can ask for loans without naming a member.
    /// </summary>
    Task<IReadOnlyList<LoanView>> ListLoansAsync(
        EstablishedActor establishedActor, Guid? memberId = null, CancellationToken ct = default);

    Task<QualifiedOccurrencesView> GetLoanHistoryAsync(
        EstablishedActor establishedActor, Guid loanId, CancellationToken ct = default);

    // ----- Apparatus relationships (Reservation / Hold) -----

    Task<CirculationRelationshipResponse> PlaceReservationAsync(
        EstablishedActor establishedActor, PlaceReservationRequest request, CancellationToken ct = default);

    Task<CirculationRelationshipResponse> FulfillReservationAsync(
        EstablishedActor establishedActor, FulfillReservationRequest request, CancellationToken ct = default);

    Task<CollectHoldResponse> CollectHoldAsync(
        EstablishedActor establishedActor, CollectHoldRequest request, CancellationToken ct = default);

    Task<CirculationRelationshipResponse> LapseHoldAsync(
        EstablishedActor establishedActor, LapseHoldRequest request, CancellationToken ct = default);

    /// <summary>
    /// Reservations held against one Resource.
    /// </summary>
    Task<IReadOnlyList<ReservationView>> ListReservationsForResourceAsync(
        EstablishedActor establishedActor, Guid resourceId, CancellationToken ct = default);

    /// <summary>
    /// Reservations are listed per resource and holds per member, so these two lists are keyed by
    /// different ids.
    /// </summary>
    Task<IReadOnlyList<HoldView>> ListHoldsForMemberAsync(
        EstablishedActor establishedActor, Guid memberId, CancellationToken ct = default);

    // ----- Charge -----

    Task<CirculationRelationshipResponse> EstablishChargeAsync(
        EstablishedActor establishedActor, EstablishChargeRequest request, CancellationToken ct = default);

    Task<CirculationRelationshipResponse> DischargeChargeAsync(
        EstablishedActor establishedActor, DischargeChargeRequest request, CancellationToken ct = default);

    /// <summary>
    /// The balance is read per member through its own view, separately from the charge write
    /// responses.
    /// </summary>
    Task<MemberBalanceView> GetMemberBalanceAsync(
        EstablishedActor establishedActor, Guid memberId, CancellationToken ct = default);

    // ----- Effective policy -----

    Task<EffectiveCirculationPolicyView> GetEffectivePolicyAsync(
        EstablishedActor establishedActor, CancellationToken ct = default);
}
