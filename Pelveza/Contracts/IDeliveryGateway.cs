/*
 * Defines the asynchronous contract a client uses to run a library-style institution's operations.
 * These cover locations, resources, items, acquisition orders, members, loans, holds, charges,
 * principals and their standing authority, the reconstitution boundary, human credentials,
 * configuration, and bulk import and export. Every method returns a Task and takes an optional
 * cancellation token that defaults to none, so callers may omit it. Writes take one request record
 * and return a response type. Reads take an identifier, an optional filter, a report request or
 * nothing, and return a view or a read-only list. The two enums supply the migration record
 * families and a shared set of outcome codes.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Pelveza.Contracts;

/// <summary>
/// Methods come in per-entity groups: mutations, a list read, a single read by Guid, and a history
/// read that returns a QualifiedOccurrencesView. An implementation must supply all of them.
/// </summary>
public interface IDeliveryGateway
{
    /// <summary>
    /// Creation has its own response type, while update and deactivate share
    /// LocationOperationResponse, so callers handle those two results the same way.
    /// </summary>
    Task<CreateLocationResponse> CreateLocationAsync(CreateLocationRequest request, CancellationToken ct = default);

    Task<LocationOperationResponse> UpdateLocationAsync(UpdateLocationRequest request, CancellationToken ct = default);

    Task<LocationOperationResponse> DeactivateLocationAsync(DeactivateLocationRequest request, CancellationToken ct = default);

    /// <summary>
    /// Unlike the resource, item, order, member and principal lists, the location list takes no
    /// search argument.
    /// </summary>
    Task<IReadOnlyList<LocationView>> ListLocationsAsync(CancellationToken ct = default);

    Task<LocationView> GetLocationAsync(Guid locationId, CancellationToken ct = default);

    /// <summary>Location-targeted event-chain qualified occurrence view (SecurityOperations.tex).</summary>
    Task<QualifiedOccurrencesView> GetLocationHistoryAsync(Guid locationId, CancellationToken ct = default);

    /// <summary>
    /// Resources use one response type for create, update and retire. Retiring is a separate call
    /// rather than a flag on the update request.
    /// </summary>
    Task<ResourceOperationResponse> CreateResourceAsync(CreateResourceRequest request, CancellationToken ct = default);

    Task<ResourceOperationResponse> UpdateResourceAsync(UpdateResourceRequest request, CancellationToken ct = default);

    Task<ResourceOperationResponse> RetireResourceAsync(RetireResourceRequest request, CancellationToken ct = default);

    /// <summary>
    /// The search argument is nullable and defaults to null, so callers can call this with no
    /// filter argument.
    /// </summary>
    Task<IReadOnlyList<ResourceView>> ListResourcesAsync(string? search = null, CancellationToken ct = default);

    Task<ResourceView> GetResourceAsync(Guid resourceId, CancellationToken ct = default);

    /// <summary>Resource-targeted event-chain qualified occurrence view (SecurityOperations.tex).</summary>
    Task<QualifiedOccurrencesView> GetResourceHistoryAsync(Guid resourceId, CancellationToken ct = default);

    /// <summary>
    /// Each item state change has its own request type but returns the shared
    /// ItemOperationResponse. The call made, not the response type, tells which change was asked
    /// for.
    /// </summary>
    Task<ItemOperationResponse> CreateItemAsync(CreateItemRequest request, CancellationToken ct = default);

    Task<ItemOperationResponse> LinkItemAsync(LinkItemRequest request, CancellationToken ct = default);

    Task<ItemOperationResponse> TransferItemAsync(TransferItemRequest request, CancellationToken ct = default);

    Task<ItemOperationResponse> WithdrawItemAsync(WithdrawItemRequest request, CancellationToken ct = default);

    /// <summary>
    /// MarkItemMissingAsync and MarkItemFoundAsync form a pair of opposite calls, each taking its
    /// own request type.
    /// </summary>
    Task<ItemOperationResponse> MarkItemMissingAsync(MarkItemMissingRequest request, CancellationToken ct = default);

    Task<ItemOperationResponse> MarkItemFoundAsync(MarkItemFoundRequest request, CancellationToken ct = default);

    Task<ItemOperationResponse> WriteOffItemAsync(WriteOffItemRequest request, CancellationToken ct = default);

    Task<IReadOnlyList<ItemView>> ListItemsAsync(string? search = null, CancellationToken ct = default);

    Task<ItemView> GetItemAsync(Guid itemId, CancellationToken ct = default);

    /// <summary>Item-targeted event-chain qualified occurrence view (SecurityOperations.tex).</summary>
    Task<QualifiedOccurrencesView> GetItemHistoryAsync(Guid itemId, CancellationToken ct = default);

    /// <summary>
    /// Placing, receiving and cancelling an order all return AcquisitionOperationResponse. Read
    /// operations address orders by a Guid named orderId.
    /// </summary>
    Task<AcquisitionOperationResponse> PlaceAcquisitionOrderAsync(
        PlaceAcquisitionOrderRequest request,
        CancellationToken ct = default);

    Task<AcquisitionOperationResponse> ReceiveAcquisitionAsync(ReceiveAcquisitionRequest request, CancellationToken ct = default);

    Task<AcquisitionOperationResponse> CancelAcquisitionOrderAsync(
        CancelAcquisitionOrderRequest request,
        CancellationToken ct = default);

    Task<IReadOnlyList<AcquisitionOrderView>> ListAcquisitionOrdersAsync(string? search = null, CancellationToken ct = default);

    Task<AcquisitionOrderView> GetAcquisitionOrderAsync(Guid orderId, CancellationToken ct = default);

    /// <summary>Acquisition-order-targeted event-chain qualified occurrence view (SecurityOperations.tex).</summary>
    Task<QualifiedOccurrencesView> GetAcquisitionOrderHistoryAsync(Guid orderId, CancellationToken ct = default);

    /// <summary>
    /// The parameterless reads here return institution-wide aggregate views rather than a single
    /// entity.
    /// </summary>
    Task<CollectionSummaryView> GetCollectionSummaryAsync(CancellationToken ct = default);

    Task<OutstandingAcquisitionsView> GetOutstandingAcquisitionsAsync(CancellationToken ct = default);

    /// <summary>
    /// Unlike the entity history reads, which take only an id, this occurrence listing is driven by
    /// an OccurrenceReportRequest.
    /// </summary>
    Task<QualifiedOccurrencesView> ListOccurrencesAsync(OccurrenceReportRequest request, CancellationToken ct = default);

    Task<OverdueLoansView> GetOverdueLoansAsync(CancellationToken ct = default);

    /// <summary>
    /// Admission and contact updates each have their own response type rather than a shared member
    /// response.
    /// </summary>
    Task<AdmitMemberResponse> AdmitMemberAsync(AdmitMemberRequest request, CancellationToken ct = default);

    Task<UpdateMemberContactResponse> UpdateMemberContactAsync(
        UpdateMemberContactRequest request,
        CancellationToken ct = default);

    Task<IReadOnlyList<MemberView>> ListMembersAsync(string? search = null, CancellationToken ct = default);

    Task<MemberView> GetMemberAsync(Guid memberId, CancellationToken ct = default);

    /// <summary>Member-targeted event-chain qualified occurrence view (SecurityOperations.tex).</summary>
    Task<QualifiedOccurrencesView> GetMemberHistoryAsync(Guid memberId, CancellationToken ct = default);

    /// <summary>
    /// Issuing returns IssueLoanResponse, while renew and return share LoanLifecycleResponse.
    /// </summary>
    Task<IssueLoanResponse> IssueLoanAsync(IssueLoanRequest request, CancellationToken ct = default);

    Task<LoanLifecycleResponse> RenewLoanAsync(RenewLoanRequest request, CancellationToken ct = default);

    Task<LoanLifecycleResponse> ReturnLoanAsync(ReturnLoanRequest request, CancellationToken ct = default);

    /// <summary>
    /// memberId is nullable and defaults to null, so the member argument may be omitted. A value
    /// narrows the listing to one member.
    /// </summary>
    Task<IReadOnlyList<LoanView>> ListLoansAsync(Guid? memberId = null, CancellationToken ct = default);

    Task<LoanView> GetLoanAsync(Guid loanId, CancellationToken ct = default);

    /// <summary>Loan-targeted event-chain qualified occurrence view (SecurityOperations.tex).</summary>
    Task<QualifiedOccurrencesView> GetLoanHistoryAsync(Guid loanId, CancellationToken ct = default);

    /// <summary>
    /// Placing a reservation, fulfilling it, lapsing a hold and discharging a charge share
    /// CirculationRelationshipResponse. Collecting a hold is the one call in this group with its
    /// own response.
    /// </summary>
    Task<CirculationRelationshipResponse> PlaceReservationAsync(PlaceReservationRequest request, CancellationToken ct = default);

    Task<CirculationRelationshipResponse> FulfillReservationAsync(
        FulfillReservationRequest request,
        CancellationToken ct = default);

    Task<CollectHoldResponse> CollectHoldAsync(CollectHoldRequest request, CancellationToken ct = default);

    Task<CirculationRelationshipResponse> LapseHoldAsync(LapseHoldRequest request, CancellationToken ct = default);

    /// <summary>
    /// Holds and the balance are read per member, so the caller needs the member's Guid first.
    /// </summary>
    Task<IReadOnlyList<HoldView>> ListMemberHoldsAsync(Guid memberId, CancellationToken ct = default);

    Task<MemberBalanceView> GetMemberBalanceAsync(Guid memberId, CancellationToken ct = default);

    Task<CirculationRelationshipResponse> DischargeChargeAsync(DischargeChargeRequest request, CancellationToken ct = default);

    Task<IReadOnlyList<PrincipalRecordView>> ListPrincipalsAsync(string? search = null, CancellationToken ct = default);

    Task<PrincipalRecordView> GetPrincipalAsync(Guid principalId, CancellationToken ct = default);

    /// <summary>Principal-targeted event-chain qualified occurrence view (SecurityOperations.tex).</summary>
    Task<QualifiedOccurrencesView> GetPrincipalHistoryAsync(Guid principalId, CancellationToken ct = default);

    /// <summary>
    /// Establishing a principal returns its own response. Suspend, restore and retire share
    /// PrincipalLifecycleResponse.
    /// </summary>
    Task<EstablishPrincipalResponse> EstablishPrincipalAsync(EstablishPrincipalRequest request, CancellationToken ct = default);

    Task<PrincipalLifecycleResponse> SuspendPrincipalAsync(SuspendPrincipalRequest request, CancellationToken ct = default);

    Task<PrincipalLifecycleResponse> RestorePrincipalAsync(RestorePrincipalRequest request, CancellationToken ct = default);

    Task<PrincipalLifecycleResponse> RetirePrincipalAsync(RetirePrincipalRequest request, CancellationToken ct = default);

    /// <summary>
    /// Standing authority is listed per principal, while ListProtectedActsAsync takes no argument
    /// and lists the acts without regard to any principal.
    /// </summary>
    Task<IReadOnlyList<StandingAuthorityView>> ListStandingAuthorityAsync(
        Guid principalId,
        CancellationToken ct = default);

    Task<IReadOnlyList<ProtectedActView>> ListProtectedActsAsync(CancellationToken ct = default);

    Task<StandingAuthorityResponse> AssignStandingAuthorityAsync(
        AssignStandingAuthorityRequest request,
        CancellationToken ct = default);

    Task<StandingAuthorityResponse> RevokeStandingAuthorityAsync(
        RevokeStandingAuthorityRequest request,
        CancellationToken ct = default);

    /// <summary>
    /// Self-assignment has its own request type, separate from assignment of authority to another
    /// principal, though both return StandingAuthorityResponse.
    /// </summary>
    Task<StandingAuthorityResponse> SelfAssignStandingAuthorityAsync(
        SelfAssignStandingAuthorityRequest request,
        CancellationToken ct = default);

    Task<ReconstitutionBoundaryStatusView> GetReconstitutionBoundaryAsync(CancellationToken ct = default);

    /// <summary>Boundary-scoped event-chain qualified occurrence view (SecurityOperations.tex).</summary>
    Task<QualifiedOccurrencesView> GetReconstitutionBoundaryHistoryAsync(CancellationToken ct = default);

    /// <summary>
    /// The boundary has a status read, a history read and this declaration, and none of them take
    /// an id argument.
    /// </summary>
    Task<DeclareReconstitutionBoundaryResponse> DeclareReconstitutionBoundaryAsync(
        DeclareReconstitutionBoundaryRequest request,
        CancellationToken ct = default);

    Task<IReadOnlyList<RecoveryGroundView>> ListRecoveryGroundsAsync(CancellationToken ct = default);

    /// <summary>
    /// Issue, reset and revoke of human credentials all return CredentialLifecycleResponse.
    /// </summary>
    Task<CredentialLifecycleResponse> IssueHumanCredentialAsync(
        IssueHumanCredentialRequest request,
        CancellationToken ct = default);

    Task<CredentialLifecycleResponse> ResetHumanCredentialAsync(
        ResetHumanCredentialRequest request,
        CancellationToken ct = default);

    Task<CredentialLifecycleResponse> RevokeHumanCredentialAsync(
        RevokeHumanCredentialRequest request,
        CancellationToken ct = default);

    Task<InstitutionalConfigurationView> GetInstitutionalConfigurationAsync(CancellationToken ct = default);

    /// <summary>Read the supervisor-set tenancy-pinned effective circulation policy (SecurityOperations.tex).</summary>
    Task<EffectiveCirculationPolicyView> GetEffectiveCirculationPolicyAsync(CancellationToken ct = default);

    /// <summary>
    /// Configuration is written through this one call and read back through
    /// GetInstitutionalConfigurationAsync.
    /// </summary>
    Task<InstitutionalConfigurationResponse> SetInstitutionalConfigurationAsync(
        SetInstitutionalConfigurationRequest request,
        CancellationToken ct = default);

    /// <summary>
    /// Bulk-admits migrated institutional records into ordinary governed storage via the named
    /// migration ground (InstitutionalData.tex). <see cref="ImportRequest.DryRun"/>=true validates
    /// only and writes nothing.
    /// </summary>
    Task<ImportResponse> ImportInstitutionalRecordsAsync(ImportRequest request, CancellationToken ct = default);

    /// <summary>
    /// Authority-gated read exporting the institution's current authoritative lifecycle record in
    /// a non-proprietary, stable, documented format.
    /// </summary>
    Task<ExportResponse> ExportInstitutionalRecordsAsync(CancellationToken ct = default);
}

/// <summary>The four LiLASh record families the named migration importer may admit (Migrations.tex).</summary>
public enum MigrationFamily
{
    /// <summary>
    /// Numbering starts at 1, so default(MigrationFamily), which is 0, matches no family, and an
    /// unset value can be told apart from Locations.
    /// </summary>
    Locations = 1,
    Resources = 2,
    Items = 3,
    Members = 4
}

/// <summary>
/// Outcome codes for operations. Only Accepted has an explicit value. The rest count up from it, so
/// IdentityUnknown is 1 and Failed is 7. Inserting or reordering members changes the numbers of the
/// members that follow, which matters wherever these values are stored or sent as integers.
/// </summary>
public enum OperationStatus
{
    /// <summary>
    /// Being 0, Accepted is also default(OperationStatus), so a status that was never assigned
    /// reads as Accepted.
    /// </summary>
    Accepted = 0,
    IdentityUnknown,
    Unauthorized,
    InvalidRequest,
    DuplicateCode,
    ConcurrencyConflict,
    NotFound,
    Failed
}
