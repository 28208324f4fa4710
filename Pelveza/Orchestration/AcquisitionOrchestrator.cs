/*
 * Turns authenticated requests about acquisition orders into accepted outcomes or typed responses.
 * Each change resolves the actor and authorizes a named act. Where the act needs it, the order is
 * read. The order's own methods then produce the new state against the caller's expected version.
 * That state and its occurrences go to the authoritative store in a single call. Store failures
 * are mapped by kind to responses such as duplicate reference, duplicate barcode or concurrency
 * conflict. Reads instead throw when the actor is unknown or refused, and add the resource's title
 * to each order.
 */
using Pelveza.Acquisitions;
using Pelveza.Authentication;
using Pelveza.Authorization;
using Pelveza.Contracts;
using Pelveza.DomainCore;
using Pelveza.Kernel;
using Pelveza.OperationalHistory;
using Pelveza.Persistence;
using Pelveza.PrincipalCore;
using Pelveza.ReconstitutionAccountability;

namespace Pelveza.Orchestration;

/// <summary>
/// Application orchestration for acquisitions: each act is resolved, authorized, decided by the
/// order's own rules and accepted as one outcome with its occurrences. A receipt takes in one
/// Item per barcode, at the given location, in the same outcome as the order's update.
/// </summary>
public sealed class AcquisitionOrchestrator : IAcquisitionOrchestrator
{
    private readonly IPrincipalDirectory _principals;
    private readonly IAuthorizationService _authorization;
    /// <summary>
    /// Order reads and history come from here, while every write goes through _store.
    /// </summary>
    private readonly IAcquisitionOrderStore _orders;
    /// <summary>
    /// Receives every durable outcome and also serves the resource lookups that give views their
    /// titles.
    /// </summary>
    private readonly IAuthoritativeStore _store;
    /// <summary>
    /// Used only when presenting an order's history.
    /// </summary>
    private readonly IReconstitutionBoundaryStore _boundaries;
    /// <summary>
    /// Supplies one timestamp per act, shared by all of that act's occurrences.
    /// </summary>
    private readonly IClock _clock;

    public AcquisitionOrchestrator(
        IPrincipalDirectory principals, IAuthorizationService authorization,
        IAcquisitionOrderStore orders, IAuthoritativeStore store,
        IReconstitutionBoundaryStore boundaries, IClock clock)
    {
        _principals = principals;
        _authorization = authorization;
        _orders = orders;
        _store = store;
        _boundaries = boundaries;
        _clock = clock;
    }

    public async Task<AcquisitionOperationResponse> PlaceOrderAsync(
        EstablishedActor establishedActor, PlaceAcquisitionOrderRequest request, CancellationToken ct = default)
    {
        var actor = _principals.Resolve(establishedActor.Principal);
        // Changes report an unknown identity as a response rather than an exception, unlike the
        // reads below.
        if (actor is null) return AcquisitionOperationResponse.IdentityUnknown();

        var decision = _authorization.Authorize(actor, AcquisitionActs.Place);
        if (!decision.Allowed) return AcquisitionOperationResponse.Unauthorized(decision.Reason!);

        // A missing supplier is passed as an empty string, so the order's rules decide whether
        // that is acceptable.
        var placed = AcquisitionOrder.Place(request.Reference, request.Supplier ?? string.Empty,
            new ResourceId(request.ResourceId), request.QuantityOrdered);
        // Nothing has been stored yet, so a rule failure leaves no trace.
        if (placed.IsFailure) return AcquisitionOperationResponse.Invalid(placed.Error.Message);

        var order = placed.Value;
        var occurrence = Occurrence.Create("AcquisitionOrderPlaced", actor.Id, _clock.UtcNow, order.Id.ToString(),
            $"Order '{order.Reference}' placed with {order.Supplier} for {order.QuantityOrdered} copies.");
        // The new order and its "placed" occurrence are accepted together or not at all.
        var accepted = await _store.AcceptAsync(
            new DurableOutcome(new StateEffect[] { new CreateAcquisitionOrderEffect(order) }, new[] { occurrence }), ct);

        // The order's reference is its unique business key, so a duplicate identity is a
        // reference that is already in use.
        return accepted.Status == AcceptanceStatus.Accepted
            ? AcquisitionOperationResponse.Accepted(order.Id.Value, order.Version.Value)
            : accepted.Failure!.Kind == GuardFailureKind.DuplicateIdentity
                ? AcquisitionOperationResponse.DuplicateReference()
                : AcquisitionOperationResponse.Failed(accepted.Failure.Detail);
    }

    public async Task<AcquisitionOperationResponse> ReceiveAsync(
        EstablishedActor establishedActor, ReceiveAcquisitionRequest request, CancellationToken ct = default)
    {
        var actor = _principals.Resolve(establishedActor.Principal);
        if (actor is null) return AcquisitionOperationResponse.IdentityUnknown();

        var decision = _authorization.Authorize(actor, AcquisitionActs.Receive);
        if (!decision.Allowed) return AcquisitionOperationResponse.Unauthorized(decision.Reason!);

        var order = await _orders.GetAsync(new AcquisitionOrderId(request.OrderId), ct);
        if (order is null) return AcquisitionOperationResponse.NotFound();

        // Each barcode is one copy received.
        var expected = new VersionToken(request.ExpectedVersion);
        // The caller's expected version is checked by the order itself here, and again by the
        // store on acceptance.
        var received = order.Receive(request.Barcodes?.Count ?? 0, expected);
        if (received.IsFailure) return AcquisitionOperationResponse.Invalid(received.Error.Message);

        // Without a location id, each new Item is created with a null location.
        var location = request.LocationId.HasValue ? new LocationId(request.LocationId.Value) : (LocationId?)null;
        var now = _clock.UtcNow;
        // The order update comes first, followed by one CreateItemEffect per barcode. For 4
        // barcodes that gives 5 effects and 5 occurrences: one receipt and four ItemCreated.
        var effects = new List<StateEffect> { new UpdateAcquisitionOrderEffect(received.Value, expected) };
        var occurrences = new List<Occurrence>
        {
            Occurrence.Create("AcquisitionReceived", actor.Id, now, order.Id.ToString(),
                $"{request.Barcodes.Count} copies received on order '{order.Reference}'; " +
                $"{received.Value.QuantityOutstanding} outstanding."),
        };
        // Items are built before anything is accepted. One invalid barcode therefore returns
        // Invalid with no order update and no Items stored.
        foreach (var barcode in request.Barcodes)
        {
            var item = Item.Create(barcode, order.ResourceId, location);
            if (item.IsFailure) return AcquisitionOperationResponse.Invalid(item.Error.Message);
            effects.Add(new CreateItemEffect(item.Value));
            occurrences.Add(Occurrence.Create("ItemCreated", actor.Id, now, item.Value.Id.ToString(),
                $"Item '{item.Value.Barcode}' created on receipt of order '{order.Reference}'."));
        }

        // The order and every new Item are one outcome: a barcode already in use leaves nothing
        // received, and a changed order leaves no Item behind.
        var accepted = await _store.AcceptAsync(new DurableOutcome(effects, occurrences), ct);
        if (accepted.Status == AcceptanceStatus.Accepted)
            return AcquisitionOperationResponse.Accepted(order.Id.Value, received.Value.Version.Value);
        // A duplicate identity here is taken to be a barcode already in use, because the Items are
        // the only new identities in this outcome.
        return accepted.Failure!.Kind switch
        {
            GuardFailureKind.DuplicateIdentity => AcquisitionOperationResponse.DuplicateBarcode(),
            GuardFailureKind.ConcurrencyConflict => AcquisitionOperationResponse.ConcurrencyConflict(),
            _ => AcquisitionOperationResponse.Failed(accepted.Failure.Detail),
        };
    }

    public async Task<AcquisitionOperationResponse> CancelOrderAsync(
        EstablishedActor establishedActor, CancelAcquisitionOrderRequest request, CancellationToken ct = default)
    {
        var actor = _principals.Resolve(establishedActor.Principal);
        if (actor is null) return AcquisitionOperationResponse.IdentityUnknown();

        var decision = _authorization.Authorize(actor, AcquisitionActs.Cancel);
        if (!decision.Allowed) return AcquisitionOperationResponse.Unauthorized(decision.Reason!);

        var order = await _orders.GetAsync(new AcquisitionOrderId(request.OrderId), ct);
        if (order is null) return AcquisitionOperationResponse.NotFound();

        var expected = new VersionToken(request.ExpectedVersion);
        var cancelled = order.Cancel(expected);
        if (cancelled.IsFailure) return AcquisitionOperationResponse.Invalid(cancelled.Error.Message);

        // The summary reads the order as it was before cancelling, so it reports the copies still
        // unreceived at that moment.
        var occurrence = Occurrence.Create("AcquisitionOrderCancelled", actor.Id, _clock.UtcNow, order.Id.ToString(),
            $"Order '{order.Reference}' cancelled with {order.QuantityOutstanding} copies outstanding.");
        var accepted = await _store.AcceptAsync(
            new DurableOutcome(new StateEffect[] { new UpdateAcquisitionOrderEffect(cancelled.Value, expected) }, new[] { occurrence }), ct);

        // Cancelling creates nothing new, so only a concurrency conflict gets its own response and
        // every other failure is reported as Failed.
        return accepted.Status == AcceptanceStatus.Accepted
            ? AcquisitionOperationResponse.Accepted(order.Id.Value, cancelled.Value.Version.Value)
            : accepted.Failure!.Kind == GuardFailureKind.ConcurrencyConflict
                ? AcquisitionOperationResponse.ConcurrencyConflict()
                : AcquisitionOperationResponse.Failed(accepted.Failure.Detail);
    }

    public async Task<IReadOnlyList<AcquisitionOrderView>> ListOrdersAsync(
        EstablishedActor establishedActor, string? search = null, CancellationToken ct = default)
    {
        RequireAuthorized(establishedActor, AcquisitionActs.Read);
        var views = new List<AcquisitionOrderView>();
        // Views are built one after another, each with its own resource read.
        foreach (var order in await _orders.ListAsync(search, ct))
        {
            views.Add(await ViewAsync(order, ct));
        }
        return views;
    }

    /// <summary>Null when no order has the id.</summary>
    public async Task<AcquisitionOrderView?> GetOrderAsync(
        EstablishedActor establishedActor, Guid orderId, CancellationToken ct = default)
    {
        RequireAuthorized(establishedActor, AcquisitionActs.Read);
        var order = await _orders.GetAsync(new AcquisitionOrderId(orderId), ct);
        // An order that does not exist gives null rather than an exception, once the actor is
        // authorized.
        return order is null ? null : await ViewAsync(order, ct);
    }

    public async Task<QualifiedOccurrencesView> GetOrderHistoryAsync(
        EstablishedActor establishedActor, Guid orderId, CancellationToken ct = default)
    {
        // History needs its own act, separate from reading orders.
        RequireAuthorized(establishedActor, AcquisitionActs.History);
        var occurrences = await _orders.GetHistoryAsync(new AcquisitionOrderId(orderId), ct);
        // The raw occurrences and the boundary store go to HistoryQualification, which builds the
        // presented view.
        return await HistoryQualification.PresentAsync(_boundaries, occurrences, ct);
    }

    /// <summary>The resource's title is enrichment: a resource that no longer reads leaves it null.</summary>
    private async Task<AcquisitionOrderView> ViewAsync(AcquisitionOrder order, CancellationToken ct)
    {
        // A resource that is not found gives a null title, and the view is still built.
        var title = (await _store.GetResourceAsync(order.ResourceId, ct))?.Title;
        return new AcquisitionOrderView(
            order.Id.Value, order.Reference, order.Supplier, order.ResourceId.Value, title!,
            order.QuantityOrdered, order.QuantityReceived, order.QuantityOutstanding,
            order.Status.ToString(), order.Version.Value);
    }

    private void RequireAuthorized(EstablishedActor establishedActor, OperationName act)
    {
        var actor = _principals.Resolve(establishedActor.Principal);
        // An unknown identity and a refusal both end in the same exception. The refusal's reason
        // is not carried, so callers cannot tell the two apart.
        if (actor is null || !_authorization.Authorize(actor, act).Allowed)
        {
            throw new AuthorizationDeniedException(act);
        }
    }
}
