/*
 * Forwards each application call to one of nine orchestrators, always passing along the single
 * actor fixed at construction, so callers never supply an identity per call. The constructor
 * stores every orchestrator and the actor in readonly fields, and no member changes them
 * afterward. Almost every method is an expression-bodied forward that returns the orchestrator's
 * own task, cancellation token included. Because none of the methods is async, an exception an
 * orchestrator throws before handing back a task reaches the caller directly rather than as a
 * faulted task. Two credential members are exceptions: recovery grounds are fetched synchronously
 * and wrapped in a completed task, and first-credential issuance never reaches an orchestrator.
 */
using Pelveza.Authentication;
using Pelveza.Contracts;
using Pelveza.Orchestration;

namespace Pelveza.Delivery;

/// <summary>
/// The bound, calls-only application surface for the installed serving topology.
/// </summary>
/// <remarks>
/// Implements <see cref="IDeliveryGateway"/> in-process and stays fully async-shaped
/// at the boundary. This gateway holds no authorization logic; it delegates every
/// call to the corresponding orchestrator operation on behalf of the bound actor.
/// </remarks>
public sealed class InProcessDeliveryGateway : IDeliveryGateway
{
    /// <summary>
    /// Serves every location, resource and item operation under the collection shape heading,
    /// including their list, lookup and history reads.
    /// </summary>
    private readonly IApplicationOrchestrator _orchestrator;
    /// <summary>
    /// Receives order placement, receipt, cancellation and the order reads; each method renames the
    /// call, for example PlaceAcquisitionOrderAsync forwards to PlaceOrderAsync.
    /// </summary>
    private readonly IAcquisitionOrchestrator _acquisitions;
    /// <summary>
    /// Backs the four report methods; only the occurrence report takes a request argument.
    /// </summary>
    private readonly IReportingOrchestrator _reporting;
    /// <summary>
    /// Serves members, loans, reservations, holds, member balances, charge discharge and the
    /// effective circulation policy, even though those methods sit under the collection shape
    /// heading.
    /// </summary>
    private readonly ICirculationOrchestrator _circulation;
    /// <summary>
    /// Answers principal listing, lookup, history and the establish, suspend, restore and retire
    /// lifecycle calls.
    /// </summary>
    private readonly IPrincipalAdministrationOrchestrator _principals;
    /// <summary>
    /// Handles standing authority reads, assignment, revocation and self-assignment, plus the
    /// protected-act listing.
    /// </summary>
    private readonly IAuthorizationPolicyAdministrationOrchestrator _policy;
    private readonly IReconstitutionAccountabilityOrchestrator _reconstitution;
    /// <summary>
    /// The only dependency reached through a synchronous member: ListRecoveryGroundsAsync calls
    /// RecoveryGrounds and wraps the result in Task.FromResult, so that call ignores its
    /// cancellation token and any exception it throws escapes at once. First-credential issuance
    /// does not use this field at all.
    /// </summary>
    private readonly ICredentialLifecycleAdministrationOrchestrator _credentials;
    private readonly IInstitutionalConfigurationOrchestrator _configuration;
    private readonly IMigrationOrchestrator _migration;
    /// <summary>
    /// Fixed for the gateway's lifetime; every forwarded call passes this same actor as its first
    /// argument, so acting for a different actor needs a new gateway instance.
    /// </summary>
    private readonly EstablishedActor _actor;

    /// <summary>
    /// Positional callers must follow this parameter order, which differs from the field order:
    /// circulation comes second to last here. Arguments are stored without checks, so a null
    /// dependency only fails when a method routed to it is called.
    /// </summary>
    public InProcessDeliveryGateway(
        IApplicationOrchestrator orchestrator,
        IAcquisitionOrchestrator acquisitions,
        IReportingOrchestrator reporting,
        IPrincipalAdministrationOrchestrator principals,
        IAuthorizationPolicyAdministrationOrchestrator policy,
        IReconstitutionAccountabilityOrchestrator reconstitution,
        ICredentialLifecycleAdministrationOrchestrator credentials,
        IInstitutionalConfigurationOrchestrator configuration,
        IMigrationOrchestrator migration,
        ICirculationOrchestrator circulation,
        EstablishedActor actor)
    {
        // The assignments have no dependencies between them, so their order does not matter; each
        // only copies a parameter into its matching field.
        _principals = principals;
        _policy = policy;
        _reconstitution = reconstitution;
        _credentials = credentials;
        _configuration = configuration;
        _migration = migration;
        _circulation = circulation;
        _orchestrator = orchestrator;
        _acquisitions = acquisitions;
        _reporting = reporting;
        _actor = actor;
    }

    // --- Reports ---

    public Task<CollectionSummaryView> GetCollectionSummaryAsync(CancellationToken ct = default)
        => _reporting.GetCollectionSummaryAsync(_actor, ct);

    /// <summary>
    /// Takes no filter, so whatever limits the result is decided by the reporting orchestrator for
    /// the bound actor.
    /// </summary>
    public Task<OutstandingAcquisitionsView> GetOutstandingAcquisitionsAsync(CancellationToken ct = default)
        => _reporting.GetOutstandingAcquisitionsAsync(_actor, ct);

    /// <summary>
    /// The request is passed on unmodified, and the returned view is declared non-nullable, unlike
    /// the per-record history reads further down.
    /// </summary>
    public Task<QualifiedOccurrencesView> ListOccurrencesAsync(OccurrenceReportRequest request, CancellationToken ct = default)
     => _reporting.ListOccurrencesAsync(_actor, request, ct);

    /// <summary>
    /// Takes no date or member argument, so any cut-off that makes a loan overdue is chosen inside
    /// the reporting orchestrator.
    /// </summary>
    public Task<OverdueLoansView> GetOverdueLoansAsync(CancellationToken ct = default)
        => _reporting.GetOverdueLoansAsync(_actor, ct);

    // --- Acquisitions ---

    public Task<AcquisitionOperationResponse> PlaceAcquisitionOrderAsync(PlaceAcquisitionOrderRequest request, CancellationToken ct = default)
        => _acquisitions.PlaceOrderAsync(_actor, request, ct);

    /// <summary>
    /// Receipt, placement and cancellation all share AcquisitionOperationResponse, so callers tell
    /// the outcomes apart by the call they made rather than by the response type.
    /// </summary>
    public Task<AcquisitionOperationResponse> ReceiveAcquisitionAsync(ReceiveAcquisitionRequest request, CancellationToken ct = default)
        => _acquisitions.ReceiveAsync(_actor, request, ct);

    public Task<AcquisitionOperationResponse> CancelAcquisitionOrderAsync(CancelAcquisitionOrderRequest request, CancellationToken ct = default)
        => _acquisitions.CancelOrderAsync(_actor, request, ct);

    /// <summary>
    /// A null search is the default and is forwarded as null; how null or empty text filters the
    /// list is decided by the orchestrator.
    /// </summary>
    public Task<IReadOnlyList<AcquisitionOrderView>> ListAcquisitionOrdersAsync(string? search = null, CancellationToken ct = default)
        => _acquisitions.ListOrdersAsync(_actor, search, ct);

    /// <summary>
    /// The nullable result comes straight from the orchestrator; this gateway adds no not-found
    /// handling or exception of its own.
    /// </summary>
    public Task<AcquisitionOrderView?> GetAcquisitionOrderAsync(Guid orderId, CancellationToken ct = default)
        => _acquisitions.GetOrderAsync(_actor, orderId, ct);

    /// <summary>
    /// Answers with the same occurrence view type as the occurrence report, but nullable because it
    /// is keyed by a single order id.
    /// </summary>
    public Task<QualifiedOccurrencesView?> GetAcquisitionOrderHistoryAsync(Guid orderId, CancellationToken ct = default)
        => _acquisitions.GetOrderHistoryAsync(_actor, orderId, ct);

    // --- Collection shape ---

    public Task<CreateLocationResponse> CreateLocationAsync(CreateLocationRequest request, CancellationToken ct = default)
        => _orchestrator.CreateLocationAsync(_actor, request, ct);

    /// <summary>
    /// Updating and deactivating share LocationOperationResponse, while creation above has its own
    /// CreateLocationResponse.
    /// </summary>
    public Task<LocationOperationResponse> UpdateLocationAsync(UpdateLocationRequest request, CancellationToken ct = default)
        => _orchestrator.UpdateLocationAsync(_actor, request, ct);

    public Task<LocationOperationResponse> DeactivateLocationAsync(DeactivateLocationRequest request, CancellationToken ct = default)
        => _orchestrator.DeactivateLocationAsync(_actor, request, ct);

    public Task<IReadOnlyList<LocationView>> ListLocationsAsync(CancellationToken ct = default)
        => _orchestrator.ListLocationsAsync(_actor, ct);

    public Task<LocationView?> GetLocationAsync(Guid locationId, CancellationToken ct = default)
        => _orchestrator.GetLocationAsync(_actor, locationId, ct);

    /// <summary>
    /// Follows the same list, get and history pattern as resources, items, members, loans and
    /// principals, each keyed by its own Guid.
    /// </summary>
    public Task<QualifiedOccurrencesView?> GetLocationHistoryAsync(Guid locationId, CancellationToken ct = default)
        => _orchestrator.GetLocationHistoryAsync(_actor, locationId, ct);

    public Task<ResourceOperationResponse> CreateResourceAsync(CreateResourceRequest request, CancellationToken ct = default)
        => _orchestrator.CreateResourceAsync(_actor, request, ct);

    public Task<ResourceOperationResponse> UpdateResourceAsync(UpdateResourceRequest request, CancellationToken ct = default)
        => _orchestrator.UpdateResourceAsync(_actor, request, ct);

    public Task<ResourceOperationResponse> RetireResourceAsync(RetireResourceRequest request, CancellationToken ct = default)
        => _orchestrator.RetireResourceAsync(_actor, request, ct);

    /// <summary>
    /// Search handling matches ListItemsAsync, ListMembersAsync and ListPrincipalsAsync: an
    /// optional string, null by default, forwarded as is.
    /// </summary>
    public Task<IReadOnlyList<ResourceView>> ListResourcesAsync(string? search = null, CancellationToken ct = default)
        => _orchestrator.ListResourcesAsync(_actor, search, ct);

    public Task<ResourceView?> GetResourceAsync(Guid resourceId, CancellationToken ct = default)
        => _orchestrator.GetResourceAsync(_actor, resourceId, ct);

    public Task<QualifiedOccurrencesView?> GetResourceHistoryAsync(Guid resourceId, CancellationToken ct = default)
        => _orchestrator.GetResourceHistoryAsync(_actor, resourceId, ct);

    public Task<ItemOperationResponse> CreateItemAsync(CreateItemRequest request, CancellationToken ct = default)
        => _orchestrator.CreateItemAsync(_actor, request, ct);

    /// <summary>
    /// Every item state change from creation to write-off returns ItemOperationResponse and goes to
    /// the same orchestrator, so whether a transition such as found after missing is allowed is
    /// decided there.
    /// </summary>
    public Task<ItemOperationResponse> LinkItemAsync(LinkItemRequest request, CancellationToken ct = default)
        => _orchestrator.LinkItemAsync(_actor, request, ct);

    public Task<ItemOperationResponse> TransferItemAsync(TransferItemRequest request, CancellationToken ct = default)
        => _orchestrator.TransferItemAsync(_actor, request, ct);

    public Task<ItemOperationResponse> WithdrawItemAsync(WithdrawItemRequest request, CancellationToken ct = default)
        => _orchestrator.WithdrawItemAsync(_actor, request, ct);

    public Task<ItemOperationResponse> MarkItemMissingAsync(MarkItemMissingRequest request, CancellationToken ct = default)
        => _orchestrator.MarkItemMissingAsync(_actor, request, ct);

    public Task<ItemOperationResponse> MarkItemFoundAsync(MarkItemFoundRequest request, CancellationToken ct = default)
        => _orchestrator.MarkItemFoundAsync(_actor, request, ct);

    public Task<ItemOperationResponse> WriteOffItemAsync(WriteOffItemRequest request, CancellationToken ct = default)
        => _orchestrator.WriteOffItemAsync(_actor, request, ct);

    public Task<IReadOnlyList<ItemView>> ListItemsAsync(string? search = null, CancellationToken ct = default)
        => _orchestrator.ListItemsAsync(_actor, search, ct);

    public Task<ItemView?> GetItemAsync(Guid itemId, CancellationToken ct = default)
        => _orchestrator.GetItemAsync(_actor, itemId, ct);

    public Task<QualifiedOccurrencesView?> GetItemHistoryAsync(Guid itemId, CancellationToken ct = default)
        => _orchestrator.GetItemHistoryAsync(_actor, itemId, ct);

    /// <summary>
    /// The member methods are routed to the circulation orchestrator, not the general one, despite
    /// their place in this section.
    /// </summary>
    public Task<AdmitMemberResponse> AdmitMemberAsync(AdmitMemberRequest request, CancellationToken ct = default)
        => _circulation.AdmitMemberAsync(_actor, request, ct);

    public Task<UpdateMemberContactResponse> UpdateMemberContactAsync(UpdateMemberContactRequest request, CancellationToken ct = default)
        => _circulation.UpdateMemberContactAsync(_actor, request, ct);

    public Task<IReadOnlyList<MemberView>> ListMembersAsync(string? search = null, CancellationToken ct = default)
        => _circulation.ListMembersAsync(_actor, search, ct);

    public Task<MemberView?> GetMemberAsync(Guid memberId, CancellationToken ct = default)
        => _circulation.GetMemberAsync(_actor, memberId, ct);

    public Task<QualifiedOccurrencesView?> GetMemberHistoryAsync(Guid memberId, CancellationToken ct = default)
        => _circulation.GetMemberHistoryAsync(_actor, memberId, ct);

    public Task<IssueLoanResponse> IssueLoanAsync(IssueLoanRequest request, CancellationToken ct = default)
        => _circulation.IssueLoanAsync(_actor, request, ct);

    public Task<LoanLifecycleResponse> RenewLoanAsync(RenewLoanRequest request, CancellationToken ct = default)
        => _circulation.RenewLoanAsync(_actor, request, ct);

    public Task<LoanLifecycleResponse> ReturnLoanAsync(ReturnLoanRequest request, CancellationToken ct = default)
        => _circulation.ReturnLoanAsync(_actor, request, ct);

    /// <summary>
    /// A null member id is the default and is forwarded as null; whether that widens the list is
    /// decided by the circulation orchestrator.
    /// </summary>
    public Task<IReadOnlyList<LoanView>> ListLoansAsync(Guid? memberId = null, CancellationToken ct = default)
        => _circulation.ListLoansAsync(_actor, memberId, ct);

    public Task<LoanView?> GetLoanAsync(Guid loanId, CancellationToken ct = default)
        => _circulation.GetLoanAsync(_actor, loanId, ct);

    public Task<QualifiedOccurrencesView?> GetLoanHistoryAsync(Guid loanId, CancellationToken ct = default)
        => _circulation.GetLoanHistoryAsync(_actor, loanId, ct);

    public Task<CirculationRelationshipResponse> PlaceReservationAsync(PlaceReservationRequest request, CancellationToken ct = default)
        => _circulation.PlaceReservationAsync(_actor, request, ct);

    public Task<CirculationRelationshipResponse> FulfillReservationAsync(FulfillReservationRequest request, CancellationToken ct = default)
        => _circulation.FulfillReservationAsync(_actor, request, ct);

    /// <summary>
    /// Collecting a hold has its own CollectHoldResponse, while placing, fulfilling and lapsing
    /// share CirculationRelationshipResponse.
    /// </summary>
    public Task<CollectHoldResponse> CollectHoldAsync(CollectHoldRequest request, CancellationToken ct = default)
        => _circulation.CollectHoldAsync(_actor, request, ct);

    public Task<CirculationRelationshipResponse> LapseHoldAsync(LapseHoldRequest request, CancellationToken ct = default)
        => _circulation.LapseHoldAsync(_actor, request, ct);

    /// <summary>
    /// The gateway name differs from the orchestrator member, which is ListHoldsForMemberAsync; the
    /// member id is required here, unlike the optional filter on ListLoansAsync.
    /// </summary>
    public Task<IReadOnlyList<HoldView>> ListMemberHoldsAsync(Guid memberId, CancellationToken ct = default)
        => _circulation.ListHoldsForMemberAsync(_actor, memberId, ct);

    public Task<MemberBalanceView?> GetMemberBalanceAsync(Guid memberId, CancellationToken ct = default)
        => _circulation.GetMemberBalanceAsync(_actor, memberId, ct);

    public Task<CirculationRelationshipResponse> DischargeChargeAsync(DischargeChargeRequest request, CancellationToken ct = default)
        => _circulation.DischargeChargeAsync(_actor, request, ct);

    /// <summary>
    /// Forwards to GetEffectivePolicyAsync and takes no member or item argument, so the view
    /// depends only on the bound actor.
    /// </summary>
    public Task<EffectiveCirculationPolicyView> GetEffectiveCirculationPolicyAsync(CancellationToken ct = default)
        => _circulation.GetEffectivePolicyAsync(_actor, ct);

    // --- Governed principals ---

    public Task<IReadOnlyList<PrincipalRecordView>> ListPrincipalsAsync(string? search = null, CancellationToken ct = default)
        => _principals.ListPrincipalsAsync(_actor, search, ct);

    public Task<PrincipalRecordView?> GetPrincipalAsync(Guid principalId, CancellationToken ct = default)
        => _principals.GetPrincipalAsync(_actor, principalId, ct);

    /// <summary>
    /// Principal history uses the same occurrence view as the collection records, but it comes from
    /// the principal administration orchestrator.
    /// </summary>
    public Task<QualifiedOccurrencesView?> GetPrincipalHistoryAsync(Guid principalId, CancellationToken ct = default)
        => _principals.GetPrincipalHistoryAsync(_actor, principalId, ct);

    public Task<EstablishPrincipalResponse> EstablishPrincipalAsync(EstablishPrincipalRequest request, CancellationToken ct = default)
        => _principals.EstablishPrincipalAsync(_actor, request, ct);

    public Task<PrincipalLifecycleResponse> SuspendPrincipalAsync(SuspendPrincipalRequest request, CancellationToken ct = default)
        => _principals.SuspendPrincipalAsync(_actor, request, ct);

    public Task<PrincipalLifecycleResponse> RestorePrincipalAsync(RestorePrincipalRequest request, CancellationToken ct = default)
        => _principals.RestorePrincipalAsync(_actor, request, ct);

    public Task<PrincipalLifecycleResponse> RetirePrincipalAsync(RetirePrincipalRequest request, CancellationToken ct = default)
        => _principals.RetirePrincipalAsync(_actor, request, ct);

    /// <summary>
    /// Standing authority reads and changes use the policy orchestrator, although the principal
    /// reads above use a different one.
    /// </summary>
    public Task<IReadOnlyList<StandingAuthorityView>> ListStandingAuthorityAsync(Guid principalId, CancellationToken ct = default)
        => _policy.ListStandingAuthorityAsync(_actor, principalId, ct);

    public Task<IReadOnlyList<ProtectedActView>> ListProtectedActsAsync(CancellationToken ct = default)
        => _policy.ListProtectedActsAsync(_actor, ct);

    public Task<StandingAuthorityResponse> AssignStandingAuthorityAsync(AssignStandingAuthorityRequest request, CancellationToken ct = default)
        => _policy.AssignStandingAuthorityAsync(_actor, request, ct);

    public Task<StandingAuthorityResponse> RevokeStandingAuthorityAsync(RevokeStandingAuthorityRequest request, CancellationToken ct = default)
        => _policy.RevokeStandingAuthorityAsync(_actor, request, ct);

    /// <summary>
    /// Self-assignment passes the same bound actor as any other call, so whether an actor may grant
    /// itself authority is decided entirely by the policy orchestrator.
    /// </summary>
    public Task<StandingAuthorityResponse> SelfAssignStandingAuthorityAsync(SelfAssignStandingAuthorityRequest request, CancellationToken ct = default)
        => _policy.SelfAssignStandingAuthorityAsync(_actor, request, ct);

    // --- Reconstitution and accountability ---

    public Task<ReconstitutionBoundaryStatusView> GetReconstitutionBoundaryAsync(CancellationToken ct = default)
        => _reconstitution.GetCurrentBoundaryAsync(_actor, ct);

    public Task<QualifiedOccurrencesView> GetReconstitutionBoundaryHistoryAsync(CancellationToken ct = default)
        => _reconstitution.GetBoundaryHistoryAsync(_actor, ct);

    /// <summary>
    /// Declaration forwards to DeclareAsync with the request unmodified; any preconditions on
    /// declaring a boundary belong to the reconstitution orchestrator.
    /// </summary>
    public Task<DeclareReconstitutionBoundaryResponse> DeclareReconstitutionBoundaryAsync(DeclareReconstitutionBoundaryRequest request, CancellationToken ct = default)
        => _reconstitution.DeclareAsync(_actor, request, ct);

    // --- Managed credential lifecycle ---

    public Task<IReadOnlyList<RecoveryGroundView>> ListRecoveryGroundsAsync(CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<RecoveryGroundView>>(_credentials.RecoveryGrounds(_actor));

    /// <summary>
    /// First-credential issuance is not offered by this gateway; the call always
    /// answers with a failed response.
    /// </summary>
    public Task<CredentialLifecycleResponse> IssueHumanCredentialAsync(IssueHumanCredentialRequest request, CancellationToken ct = default)
        => Task.FromResult(CredentialLifecycleResponse.Failed(
            "First-credential issuance is available only on the installed serving topology."));

    /// <summary>
    /// Unlike first-credential issuance just above, reset and revoke go through the credential
    /// orchestrator with the bound actor and the caller's cancellation token.
    /// </summary>
    public Task<CredentialLifecycleResponse> ResetHumanCredentialAsync(ResetHumanCredentialRequest request, CancellationToken ct = default)
        => _credentials.ResetHumanCredentialAsync(_actor, request, ct);

    public Task<CredentialLifecycleResponse> RevokeHumanCredentialAsync(RevokeHumanCredentialRequest request, CancellationToken ct = default)
        => _credentials.RevokeHumanCredentialAsync(_actor, request, ct);

    // --- Institutional configuration ---

    public Task<InstitutionalConfigurationView> GetInstitutionalConfigurationAsync(CancellationToken ct = default)
        => _configuration.GetAsync(_actor, ct);

    public Task<InstitutionalConfigurationResponse> SetInstitutionalConfigurationAsync(SetInstitutionalConfigurationRequest request, CancellationToken ct = default)
        => _configuration.SetAsync(_actor, request, ct);

    // --- Migration ---

    public Task<ImportResponse> ImportInstitutionalRecordsAsync(ImportRequest request, CancellationToken ct = default)
        => _migration.ImportAsync(_actor, request, ct);

    /// <summary>
    /// Export takes no request, so what is exported for the bound actor is decided by the migration
    /// orchestrator.
    /// </summary>
    public Task<ExportResponse> ExportInstitutionalRecordsAsync(CancellationToken ct = default)
        => _migration.ExportAsync(_actor, ct);
}
