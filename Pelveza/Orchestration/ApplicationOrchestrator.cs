/*
 * Runs each location, resource and item command and read for an established actor, turning domain
 * results and store outcomes into response objects. Commands resolve the actor's principal,
 * authorize the act and validate through the domain type. They then stamp one occurrence with the
 * clock, wrap it with a state effect in a DurableOutcome and hand both to the store in a single
 * AcceptAsync call. Store failure kinds are mapped to typed responses. Reads authorize through a
 * helper that throws instead of returning a response. History reads pass the store's occurrences
 * through the boundary store for qualification.
 */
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
///     The canonical procedural orchestrator. Every operation follows the same
///     sequence: establish → resolve → authorize → execute domain operation →
///     stage state → stage occurrence → accept → return a value. No layer
///     above this one performs domain, persistence, or state-machine logic.
/// </summary>
public sealed class ApplicationOrchestrator : IApplicationOrchestrator
{
    /// <summary>
    /// Used only when presenting history, never by commands.
    /// </summary>
    private readonly IReconstitutionBoundaryStore _boundaries;
    /// <summary>
    /// Supplies the timestamp for every occurrence staged here.
    /// </summary>
    private readonly IClock _clock;
    /// <summary>
    /// Maps an established actor's principal to a directory entry; a null result ends an operation
    /// before authorization is asked.
    /// </summary>
    private readonly IPrincipalDirectory _principals;
    private readonly IAuthorizationService _authorization;
    /// <summary>
    /// Both the source of current state and the single acceptance point for every change made by
    /// this class.
    /// </summary>
    private readonly IAuthoritativeStore _store;

    /// <summary>
    /// Stores the five dependencies as given, with no null checks; a null dependency surfaces only
    /// when an operation first uses it.
    /// </summary>
    public ApplicationOrchestrator(IPrincipalDirectory principals,
        IAuthorizationService authorization,
        IAuthoritativeStore store,
        IReconstitutionBoundaryStore boundaries,
        IClock clock)
    {
        _principals = principals;
        _authorization = authorization;
        _store = store;
        _boundaries = boundaries;
        _clock = clock;
    }

    // ------------------------------------------------------ Locations
    public async Task<CreateLocationResponse> CreateLocationAsync(EstablishedActor establishedActor,
        CreateLocationRequest request, CancellationToken ct = default)
    {
        // A null principal means the established identity has no directory entry; this is reported
        // as Failed rather than Unauthorized.
        var principal = _principals.Resolve(establishedActor.Principal);
        if (principal is null)
            return CreateLocationResponse.Failed("The authenticated principal could not be resolved.");

        // Authorization runs before the domain factory sees the request, so an unauthorized caller
        // gets Unauthorized even when the code or name is invalid.
        var decision = _authorization.Authorize(principal, LocationActs.Create);
        if (!decision.Allowed) return CreateLocationResponse.Unauthorized(decision.Reason);

        // The factory's validation error is returned as Invalid and nothing is staged with the
        // store.
        var result = Location.Create(request.Code, request.Name);
        if (result.IsFailure) return CreateLocationResponse.Invalid(result.Error.Message);

        var location = result.Value;
        // Arguments are the occurrence name, the acting principal, the clock time, the subject's
        // id as a string and a readable label.
        var occurrence = Occurrence.Create("LocationCreated", principal.Id,
            _clock.UtcNow, location.Id.ToString(),
            $"Location '{location.Code}' ({location.Name}) created.");

        // The state effect and its occurrence travel together in one outcome, so the store decides
        // on both in a single acceptance.
        var outcome = new DurableOutcome(new StateEffect[] { new CreateLocationEffect(location) }, new[] { occurrence });
        // Only AcceptanceStatus.Accepted counts as success; any other status reads
        // accepted.Failure below.
        var accepted = await _store.AcceptAsync(outcome, ct);
        if (accepted.Status == AcceptanceStatus.Accepted)
            return CreateLocationResponse.Accepted(location.Id.Value);

        // A DuplicateIdentity failure is reported as a duplicate code and a ConcurrencyConflict as
        // a conflict; every other kind becomes Failed with the store's detail text.
        return accepted.Failure.Kind switch
        {
            GuardFailureKind.DuplicateIdentity => CreateLocationResponse.DuplicateCode(),
            GuardFailureKind.ConcurrencyConflict => CreateLocationResponse.ConcurrencyConflict(),
            _ => CreateLocationResponse.Failed(accepted.Failure.Detail)
        };
    }

    /// <summary>
    /// Follows the creation sequence but loads current state first and carries the caller's
    /// expected version through both the domain call and the stored effect.
    /// </summary>
    public async Task<LocationOperationResponse> UpdateLocationAsync(EstablishedActor establishedActor,
        UpdateLocationRequest request, CancellationToken ct = default)
    {
        var actor = _principals.Resolve(establishedActor.Principal);
        if (actor is null)
            return LocationOperationResponse.Failed("The authenticated principal could not be resolved.");

        var decision = _authorization.Authorize(actor, LocationActs.Update);
        if (!decision.Allowed) return LocationOperationResponse.Unauthorized(decision.Reason);

        // A missing location returns NotFound before any version or name check runs.
        var current = await _store.GetLocationAsync(new LocationId(request.LocationId), ct);
        if (current is null) return LocationOperationResponse.NotFound();

        // The same token goes to Rename and to AcceptChange, so the domain rule and the store's
        // effect both see the version the caller read.
        var expected = new VersionToken(request.ExpectedVersion);
        var result = current.Rename(request.Name, expected);
        if (result.IsFailure) return LocationOperationResponse.Invalid(result.Error.Message);

        var updated = result.Value;
        var occurrence = Occurrence.Create("LocationRenamed", actor.Id, _clock.UtcNow, updated.Id.ToString(),
            $"Location '{updated.Code}' renamed to '{updated.Name}'.");
        // AcceptChange builds the update effect and maps a conflict or other failure into a
        // LocationOperationResponse.
        return await AcceptChange(updated, expected, occurrence, ct);
    }

    /// <summary>
    /// Same load, check version, stage path as renaming, differing only in the authorized act, the
    /// domain call and the occurrence name.
    /// </summary>
    public async Task<LocationOperationResponse> DeactivateLocationAsync(EstablishedActor establishedActor,
        DeactivateLocationRequest request, CancellationToken ct = default)
    {
        var actor = _principals.Resolve(establishedActor.Principal);
        if (actor is null)
            return LocationOperationResponse.Failed("The authenticated principal could not be resolved.");

        var decision = _authorization.Authorize(actor, LocationActs.Deactivate);
        if (!decision.Allowed) return LocationOperationResponse.Unauthorized(decision.Reason);

        var current = await _store.GetLocationAsync(new LocationId(request.LocationId), ct);
        if (current is null) return LocationOperationResponse.NotFound();

        var expected = new VersionToken(request.ExpectedVersion);
        // Takes only the expected version; a failure from the domain, such as a rejected state
        // change, comes back as Invalid.
        var result = current.Deactivate(expected);
        if (result.IsFailure) return LocationOperationResponse.Invalid(result.Error.Message);

        var updated = result.Value;
        var occurrence = Occurrence.Create("LocationDeactivated", actor.Id, _clock.UtcNow, updated.Id.ToString(),
            $"Location '{updated.Code}' retired.");
        return await AcceptChange(updated, expected, occurrence, ct);
    }

    /// <summary>
    /// Read methods call RequireAuthorized, so an unresolved or unauthorized actor causes
    /// AuthorizationDeniedException instead of an empty list.
    /// </summary>
    public async Task<IReadOnlyList<LocationView>> ListLocationsAsync(EstablishedActor establishedActor,
        CancellationToken ct = default)
    {
        RequireAuthorized(establishedActor, LocationActs.Read);
        // ToView resolves to the static Location overload here, and ToList materializes the
        // projection before returning.
        return (await _store.ListLocationsAsync(ct)).Select(ToView).ToList();
    }

    public async Task<LocationView?> GetLocationAsync(EstablishedActor establishedActor, Guid locationId,
        CancellationToken ct = default)
    {
        RequireAuthorized(establishedActor, LocationActs.Read);
        var location = await _store.GetLocationAsync(new LocationId(locationId), ct);
        // An unknown id yields null rather than NotFound, unlike the command methods.
        return location is null ? null : ToView(location);
    }

    public async Task<QualifiedOccurrencesView> GetLocationHistoryAsync(EstablishedActor establishedActor,
        Guid locationId, CancellationToken ct = default)
    {
        // History uses its own act, so an actor may be allowed to read a location without being
        // allowed to see its history.
        RequireAuthorized(establishedActor, LocationActs.History);
        var occurrences = await _store.GetHistoryAsync(new LocationId(locationId), ct);
        // The raw occurrences are passed with the boundary store to HistoryQualification, which
        // produces the view returned to the caller.
        return await HistoryQualification.PresentAsync(_boundaries, occurrences, ct);
    }

    // ------------------------------------------------------ Resources
    public async Task<ResourceOperationResponse> CreateResourceAsync(EstablishedActor establishedActor,
        CreateResourceRequest request, CancellationToken ct = default)
    {
        var principal = _principals.Resolve(establishedActor.Principal);
        if (principal is null)
            return ResourceOperationResponse.Failed("The authenticated principal could not be resolved.");

        var decision = _authorization.Authorize(principal, ResourceActs.Create);
        if (!decision.Allowed) return ResourceOperationResponse.Unauthorized(decision.Reason);

        // Title and author are validated by the domain factory; a failure message becomes Invalid
        // with nothing staged.
        var result = Resource.Create(request.Title, request.Author);
        if (result.IsFailure) return ResourceOperationResponse.Invalid(result.Error.Message);

        var resource = result.Value;
        var occurrence = Occurrence.Create("ResourceCreated", principal.Id, _clock.UtcNow, resource.Id.ToString(),
            $"Resource '{resource.Title}' created.");
        var outcome = new DurableOutcome(new StateEffect[] { new CreateResourceEffect(resource) }, new[] { occurrence });
        var accepted = await _store.AcceptAsync(outcome, ct);
        // Success returns both the new id and its starting version. Every failure kind, including
        // a duplicate, becomes Failed carrying the store's detail text.
        return accepted.Status == AcceptanceStatus.Accepted
            ? ResourceOperationResponse.Accepted(resource.Id.Value, resource.Version.Value)
            : ResourceOperationResponse.Failed(accepted.Failure.Detail);
    }

    public async Task<ResourceOperationResponse> UpdateResourceAsync(EstablishedActor establishedActor,
        UpdateResourceRequest request, CancellationToken ct = default)
    {
        var actor = _principals.Resolve(establishedActor.Principal);
        if (actor is null)
            return ResourceOperationResponse.Failed("The authenticated principal could not be resolved.");

        var decision = _authorization.Authorize(actor, ResourceActs.Update);
        if (!decision.Allowed) return ResourceOperationResponse.Unauthorized(decision.Reason);

        // The resource must exist before Revise runs; otherwise NotFound is returned.
        var current = await _store.GetResourceAsync(new ResourceId(request.ResourceId), ct);
        if (current is null) return ResourceOperationResponse.NotFound();

        var expected = new VersionToken(request.ExpectedVersion);
        // Revise receives both new fields and the expected version and returns a new Resource
        // value; current is not passed to the store.
        var result = current.Revise(request.Title, request.Author, expected);
        if (result.IsFailure) return ResourceOperationResponse.Invalid(result.Error.Message);

        var updated = result.Value;
        var occurrence = Occurrence.Create("ResourceMetadataRevised", actor.Id, _clock.UtcNow, updated.Id.ToString(),
            $"Resource metadata revised to '{updated.Title}'.");
        // AcceptResourceChange maps a ConcurrencyConflict separately from other failures.
        return await AcceptResourceChange(updated, expected, occurrence, ct);
    }

    public async Task<ResourceOperationResponse> RetireResourceAsync(EstablishedActor establishedActor,
        RetireResourceRequest request, CancellationToken ct = default)
    {
        var actor = _principals.Resolve(establishedActor.Principal);
        if (actor is null)
            return ResourceOperationResponse.Failed("The authenticated principal could not be resolved.");

        var decision = _authorization.Authorize(actor, ResourceActs.Retire);
        if (!decision.Allowed) return ResourceOperationResponse.Unauthorized(decision.Reason);

        var current = await _store.GetResourceAsync(new ResourceId(request.ResourceId), ct);
        if (current is null) return ResourceOperationResponse.NotFound();

        var expected = new VersionToken(request.ExpectedVersion);
        // Retire takes only the version; any rule it enforces surfaces here as Invalid.
        var result = current.Retire(expected);
        if (result.IsFailure) return ResourceOperationResponse.Invalid(result.Error.Message);

        var updated = result.Value;
        var occurrence = Occurrence.Create("ResourceRetired", actor.Id, _clock.UtcNow, updated.Id.ToString(),
            $"Resource '{updated.Title}' retired.");
        return await AcceptResourceChange(updated, expected, occurrence, ct);
    }

    public async Task<IReadOnlyList<ResourceView>> ListResourcesAsync(EstablishedActor establishedActor,
        string? search = null, CancellationToken ct = default)
    {
        RequireAuthorized(establishedActor, ResourceActs.Read);
        // The search text is passed to the store unchanged; null is allowed by the signature.
        return (await _store.ListResourcesAsync(search, ct)).Select(ToView).ToList();
    }

    public async Task<ResourceView?> GetResourceAsync(EstablishedActor establishedActor, Guid resourceId,
        CancellationToken ct = default)
    {
        RequireAuthorized(establishedActor, ResourceActs.Read);
        var resource = await _store.GetResourceAsync(new ResourceId(resourceId), ct);
        return resource is null ? null : ToView(resource);
    }

    public async Task<QualifiedOccurrencesView> GetResourceHistoryAsync(EstablishedActor establishedActor,
        Guid resourceId, CancellationToken ct = default)
    {
        RequireAuthorized(establishedActor, ResourceActs.History);
        var occurrences = await _store.GetHistoryAsync(new ResourceId(resourceId), ct);
        return await HistoryQualification.PresentAsync(_boundaries, occurrences, ct);
    }

    // ------------------------------------------------------ Items
    public async Task<ItemOperationResponse> CreateItemAsync(EstablishedActor establishedActor,
        CreateItemRequest request, CancellationToken ct = default)
    {
        var principal = _principals.Resolve(establishedActor.Principal);
        if (principal is null)
            return ItemOperationResponse.Failed("The authenticated principal could not be resolved.");

        var decision = _authorization.Authorize(principal, ItemActs.Create);
        if (!decision.Allowed) return ItemOperationResponse.Unauthorized(decision.Reason);

        // A request without a resource or location id passes null, so an item can be created
        // unlinked and unplaced.
        var result = Item.Create(request.Barcode,
            request.ResourceId.HasValue ? new ResourceId(request.ResourceId.Value) : null,
            request.LocationId.HasValue ? new LocationId(request.LocationId.Value) : null);
        if (result.IsFailure) return ItemOperationResponse.Invalid(result.Error.Message);

        var item = result.Value;
        var occurrence = Occurrence.Create("ItemCreated", principal.Id, _clock.UtcNow, item.Id.ToString(),
            $"Item '{item.Barcode}' created.");
        var outcome = new DurableOutcome(new StateEffect[] { new CreateItemEffect(item) }, new[] { occurrence });
        var accepted = await _store.AcceptAsync(outcome, ct);
        if (accepted.Status == AcceptanceStatus.Accepted)
            return ItemOperationResponse.Accepted(item.Id.Value, item.Version.Value);

        // Only DuplicateIdentity is singled out, as a duplicate barcode; any other failure kind
        // becomes Failed with the detail.
        return accepted.Failure.Kind == GuardFailureKind.DuplicateIdentity
            ? ItemOperationResponse.DuplicateBarcode()
            : ItemOperationResponse.Failed(accepted.Failure.Detail);
    }

    public async Task<ItemOperationResponse> LinkItemAsync(EstablishedActor establishedActor,
        LinkItemRequest request, CancellationToken ct = default)
    {
        // Resolution, authorization and loading are shared by all six item commands through
        // PrepareItemChange.
        var prepared = await PrepareItemChange(establishedActor, request.ItemId, ItemActs.Link, ct);
        // A non-null Early response means one of the three checks failed and Actor and Item are
        // null.
        if (prepared.Early is not null) return prepared.Early;

        var expected = new VersionToken(request.ExpectedVersion);
        // The null-forgiving operators rely on Early being null, which PrepareItemChange returns
        // only together with a non-null actor and item.
        var result = prepared.Item!.LinkToResource(
            request.ResourceId.HasValue ? new ResourceId(request.ResourceId.Value) : null, expected);
        if (result.IsFailure) return ItemOperationResponse.Invalid(result.Error.Message);

        // A null ResourceId means detach; the label wording follows that choice while the
        // occurrence name stays ItemLinked in both cases.
        var label = request.ResourceId.HasValue
            ? $"Item '{prepared.Item!.Barcode}' linked to a resource."
            : $"Item '{prepared.Item!.Barcode}' detached from its resource.";
        var occurrence = Occurrence.Create("ItemLinked", prepared.Actor!.Id, _clock.UtcNow, prepared.Item!.Id.ToString(), label);
        // result.Value is the changed item; its new version is what the accepted response reports.
        return await AcceptItemChange(result.Value, expected, occurrence, ct);
    }

    public async Task<ItemOperationResponse> TransferItemAsync(EstablishedActor establishedActor,
        TransferItemRequest request, CancellationToken ct = default)
    {
        var prepared = await PrepareItemChange(establishedActor, request.ItemId, ItemActs.Transfer, ct);
        if (prepared.Early is not null) return prepared.Early;

        var expected = new VersionToken(request.ExpectedVersion);
        // A null LocationId removes the item from its location instead of moving it.
        var result = prepared.Item!.TransferTo(
            request.LocationId.HasValue ? new LocationId(request.LocationId.Value) : null, expected);
        if (result.IsFailure) return ItemOperationResponse.Invalid(result.Error.Message);

        var label = request.LocationId.HasValue
            ? $"Item '{prepared.Item!.Barcode}' transferred to a location."
            : $"Item '{prepared.Item!.Barcode}' removed from its location.";
        var occurrence = Occurrence.Create("ItemTransferred", prepared.Actor!.Id, _clock.UtcNow, prepared.Item!.Id.ToString(), label);
        return await AcceptItemChange(result.Value, expected, occurrence, ct);
    }

    public async Task<ItemOperationResponse> WithdrawItemAsync(EstablishedActor establishedActor,
        WithdrawItemRequest request, CancellationToken ct = default)
    {
        var prepared = await PrepareItemChange(establishedActor, request.ItemId, ItemActs.Withdraw, ct);
        if (prepared.Early is not null) return prepared.Early;

        var expected = new VersionToken(request.ExpectedVersion);
        // Withdraw receives only the expected version; rules about which statuses may be withdrawn
        // live in the domain type.
        var result = prepared.Item!.Withdraw(expected);
        if (result.IsFailure) return ItemOperationResponse.Invalid(result.Error.Message);

        var occurrence = Occurrence.Create("ItemWithdrawn", prepared.Actor!.Id, _clock.UtcNow, prepared.Item!.Id.ToString(),
            $"Item '{prepared.Item!.Barcode}' withdrawn.");
        return await AcceptItemChange(result.Value, expected, occurrence, ct);
    }

    public async Task<ItemOperationResponse> MarkItemMissingAsync(EstablishedActor establishedActor,
        MarkItemMissingRequest request, CancellationToken ct = default)
    {
        var prepared = await PrepareItemChange(establishedActor, request.ItemId, ItemActs.MarkMissing, ct);
        if (prepared.Early is not null) return prepared.Early;

        var expected = new VersionToken(request.ExpectedVersion);
        // Marking missing, marking found and writing off share the same prepare, change, stage
        // path, each with its own act and occurrence name.
        var result = prepared.Item!.MarkMissing(expected);
        if (result.IsFailure) return ItemOperationResponse.Invalid(result.Error.Message);

        var occurrence = Occurrence.Create("ItemMarkedMissing", prepared.Actor!.Id, _clock.UtcNow, prepared.Item!.Id.ToString(),
            $"Item '{prepared.Item!.Barcode}' not found during stock-take.");
        return await AcceptItemChange(result.Value, expected, occurrence, ct);
    }

    public async Task<ItemOperationResponse> MarkItemFoundAsync(EstablishedActor establishedActor,
        MarkItemFoundRequest request, CancellationToken ct = default)
    {
        var prepared = await PrepareItemChange(establishedActor, request.ItemId, ItemActs.MarkFound, ct);
        if (prepared.Early is not null) return prepared.Early;

        var expected = new VersionToken(request.ExpectedVersion);
        var result = prepared.Item!.MarkFound(expected);
        if (result.IsFailure) return ItemOperationResponse.Invalid(result.Error.Message);

        var occurrence = Occurrence.Create("ItemFound", prepared.Actor!.Id, _clock.UtcNow, prepared.Item!.Id.ToString(),
            $"Item '{prepared.Item!.Barcode}' found and returned to service.");
        return await AcceptItemChange(result.Value, expected, occurrence, ct);
    }

    public async Task<ItemOperationResponse> WriteOffItemAsync(EstablishedActor establishedActor,
        WriteOffItemRequest request, CancellationToken ct = default)
    {
        var prepared = await PrepareItemChange(establishedActor, request.ItemId, ItemActs.WriteOff, ct);
        if (prepared.Early is not null) return prepared.Early;

        var expected = new VersionToken(request.ExpectedVersion);
        // Any domain refusal of the write-off comes back as Invalid before anything is staged.
        var result = prepared.Item!.WriteOff(expected);
        if (result.IsFailure) return ItemOperationResponse.Invalid(result.Error.Message);

        var occurrence = Occurrence.Create("ItemWrittenOff", prepared.Actor!.Id, _clock.UtcNow, prepared.Item!.Id.ToString(),
            $"Missing item '{prepared.Item!.Barcode}' written off.");
        return await AcceptItemChange(result.Value, expected, occurrence, ct);
    }

    public async Task<IReadOnlyList<ItemView>> ListItemsAsync(EstablishedActor establishedActor,
        string? search = null, CancellationToken ct = default)
    {
        RequireAuthorized(establishedActor, ItemActs.Read);
        var items = await _store.ListItemsAsync(search, ct);
        // Capacity is set to the item count since exactly one view is added per item.
        var views = new List<ItemView>(items.Count);
        // Views are built one at a time; each item can cost up to two more store reads, so 50
        // items may mean up to 100 lookups.
        foreach (var item in items) views.Add(await ToViewAsync(item, ct));
        return views;
    }

    public async Task<ItemView?> GetItemAsync(EstablishedActor establishedActor, Guid itemId,
        CancellationToken ct = default)
    {
        RequireAuthorized(establishedActor, ItemActs.Read);
        var item = await _store.GetItemAsync(new ItemId(itemId), ct);
        // An unknown id returns null; a found item is enriched with its resource title and
        // location code.
        return item is null ? null : await ToViewAsync(item, ct);
    }

    public async Task<QualifiedOccurrencesView> GetItemHistoryAsync(EstablishedActor establishedActor,
        Guid itemId, CancellationToken ct = default)
    {
        RequireAuthorized(establishedActor, ItemActs.History);
        var occurrences = await _store.GetHistoryAsync(new ItemId(itemId), ct);
        // Uses the same qualification path as location and resource history, keyed by the item's
        // id type.
        return await HistoryQualification.PresentAsync(_boundaries, occurrences, ct);
    }

    // ------------------------------------------------------ Helpers
    private sealed record PreparedItemChange(Principal? Actor, Item? Item, ItemOperationResponse? Early);

    /// <summary>
    /// Bundles the three checks every item command needs; Early is non-null exactly when a check
    /// fails, in the order resolve, authorize, load.
    /// </summary>
    private async Task<PreparedItemChange> PrepareItemChange(EstablishedActor establishedActor, Guid itemId,
        OperationName operation, CancellationToken ct)
    {
        var actor = _principals.Resolve(establishedActor.Principal);
        // An unresolved principal yields Failed, matching the message used by the non-item
        // commands.
        if (actor is null)
            return new PreparedItemChange(null, null, ItemOperationResponse.Failed("The authenticated principal could not be resolved."));
        var decision = _authorization.Authorize(actor, operation);
        if (!decision.Allowed) return new PreparedItemChange(null, null, ItemOperationResponse.Unauthorized(decision.Reason));
        var item = await _store.GetItemAsync(new ItemId(itemId), ct);
        // NotFound is reached only after authorization succeeds, so an unauthorized caller cannot
        // tell whether the item exists.
        if (item is null) return new PreparedItemChange(null, null, ItemOperationResponse.NotFound());
        return new PreparedItemChange(actor, item, null);
    }

    /// <summary>
    /// Used by read methods only; it throws instead of returning a response.
    /// </summary>
    private void RequireAuthorized(EstablishedActor establishedActor, OperationName act)
    {
        var principal = _principals.Resolve(establishedActor.Principal);
        // The null check short-circuits, so Authorize is never called with a null principal;
        // either failure throws the same exception naming the act.
        if (principal is null || !_authorization.Authorize(principal, act).Allowed)
            throw new AuthorizationDeniedException(act);
    }

    /// <summary>
    /// Stages the changed item with the expected version it was derived from, so the store's
    /// acceptance can be checked against the version the caller read.
    /// </summary>
    private async Task<ItemOperationResponse> AcceptItemChange(Item updated, VersionToken expected,
        Occurrence occurrence, CancellationToken ct)
    {
        var outcome = new DurableOutcome(new StateEffect[] { new UpdateItemEffect(updated, expected) }, new[] { occurrence });
        var accepted = await _store.AcceptAsync(outcome, ct);
        if (accepted.Status == AcceptanceStatus.Accepted)
            return ItemOperationResponse.Accepted(updated.Id.Value, updated.Version.Value);
        // A ConcurrencyConflict means the stored item moved on since the caller's read; any other
        // failure kind becomes Failed with detail.
        return accepted.Failure.Kind == GuardFailureKind.ConcurrencyConflict
            ? ItemOperationResponse.ConcurrencyConflict()
            : ItemOperationResponse.Failed(accepted.Failure.Detail);
    }

    /// <summary>
    /// Builds an item view with display names for its links. For an item linked to resource R and
    /// no location, one resource read fills the title and the location code stays null.
    /// </summary>
    private async Task<ItemView> ToViewAsync(Item i, CancellationToken ct)
    {
        string? resourceTitle = null;
        // If the linked resource is not found, the title is null while the resource id is still
        // shown.
        if (i.ResourceId is { } rid) resourceTitle = (await _store.GetResourceAsync(rid, ct))?.Title;
        string? locationCode = null;
        if (i.LocationId is { } lid) locationCode = (await _store.GetLocationAsync(lid, ct))?.Code;
        // Status is rendered with ToString, so the view shows the enum member's name.
        return new ItemView(i.Id.Value, i.Barcode, i.ResourceId?.Value, resourceTitle, i.LocationId?.Value, locationCode,
            i.Status.ToString(), i.Version.Value);
    }

    /// <summary>
    /// Same staging and mapping as AcceptItemChange, applied to a revised or retired resource.
    /// </summary>
    private async Task<ResourceOperationResponse> AcceptResourceChange(Resource updated, VersionToken expected,
        Occurrence occurrence, CancellationToken ct)
    {
        var outcome = new DurableOutcome(new StateEffect[] { new UpdateResourceEffect(updated, expected) }, new[] { occurrence });
        var accepted = await _store.AcceptAsync(outcome, ct);
        if (accepted.Status == AcceptanceStatus.Accepted)
            return ResourceOperationResponse.Accepted(updated.Id.Value, updated.Version.Value);
        return accepted.Failure.Kind == GuardFailureKind.ConcurrencyConflict
            ? ResourceOperationResponse.ConcurrencyConflict()
            : ResourceOperationResponse.Failed(accepted.Failure.Detail);
    }

    /// <summary>
    /// Projects a resource directly; unlike items, no further store reads are needed.
    /// </summary>
    private static ResourceView ToView(Resource r)
        => new(r.Id.Value, r.Title, r.Author, r.Status.ToString(), r.Version.Value);

    /// <summary>
    /// Stages a renamed or deactivated location with the expected version and maps the store's
    /// answer.
    /// </summary>
    private async Task<LocationOperationResponse> AcceptChange(Location updated, VersionToken expected,
        Occurrence occurrence, CancellationToken ct)
    {
        var outcome = new DurableOutcome(new StateEffect[] { new UpdateLocationEffect(updated, expected) }, new[] { occurrence });
        var accepted = await _store.AcceptAsync(outcome, ct);
        if (accepted.Status == AcceptanceStatus.Accepted)
            return LocationOperationResponse.Accepted(updated.Id.Value, updated.Version.Value);
        // Only ConcurrencyConflict is distinguished; every other failure kind falls through to
        // Failed with the store's detail.
        return accepted.Failure.Kind switch
        {
            GuardFailureKind.ConcurrencyConflict => LocationOperationResponse.ConcurrencyConflict(),
            _ => LocationOperationResponse.Failed(accepted.Failure.Detail)
        };
    }

    /// <summary>
    /// Overload picked by ListLocationsAsync and GetLocationAsync; status is shown by its enum
    /// name.
    /// </summary>
    private static LocationView ToView(Location l)
        => new(l.Id.Value, l.Code, l.Name, l.Status.ToString(), l.Version.Value);
}
