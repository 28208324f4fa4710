/*
 * Serves four read-only reports: a collection summary, open acquisition orders, overdue loans and
 * a page of history occurrences. Every public method first calls RequireAuthorized with its own
 * act name, so a caller who can't be resolved or is refused gets an exception before any store is
 * read. Each report then reads whole lists or counts from the stores, joins them in memory through
 * dictionaries keyed by id, and shapes the result into view records. Missing related data becomes
 * placeholder text or a null title instead of dropping the row.
 */
using Pelveza.Authentication;
using Pelveza.Authorization;
using Pelveza.Contracts;
using Pelveza.PrincipalCore;
using Pelveza.ReconstitutionAccountability;
using Pelveza.Circulation;
using Pelveza.DomainCore;
using Pelveza.Acquisitions;
using Pelveza.InstitutionalConfiguration;
using Pelveza.Kernel;
using Pelveza.Persistence;

namespace Pelveza.Orchestration;

/// <summary>
/// Read-side orchestration: authorization then a store read. No occurrence, no write.
/// </summary>
public sealed class ReportingOrchestrator : IReportingOrchestrator
{
    /// <summary>
    /// Upper bound on occurrences a report returns in one page. A library's lifetime occurrence
    /// count is unbounded; an uncapped page lets a caller force an unbounded qualification pass.
    /// </summary>
    private const int MaxOccurrences = 500;

    private readonly IAuthoritativeStore _store;
    private readonly IAcquisitionOrderStore _orders;
    private readonly IPrincipalDirectory _principals;
    private readonly IAuthorizationService _authorization;
    private readonly IReconstitutionBoundaryStore _boundaries;
    private readonly ILoanStore _loans;
    private readonly IMemberStore _members;
    private readonly IInstitutionalConfigurationStore _configuration;
    /// <summary>
    /// Read only by the overdue report, once per call, so every loan in that report is judged
    /// against the same instant.
    /// </summary>
    private readonly IClock _clock;

    public ReportingOrchestrator(
        IAuthoritativeStore store, IAcquisitionOrderStore orders,
        IPrincipalDirectory principals, IAuthorizationService authorization,
        IReconstitutionBoundaryStore boundaries,
        ILoanStore loans, IMemberStore members, IInstitutionalConfigurationStore configuration,
        IClock clock)
    {
        _store = store;
        _orders = orders;
        _principals = principals;
        _authorization = authorization;
        _boundaries = boundaries;
        _loans = loans;
        _members = members;
        _configuration = configuration;
        _clock = clock;
    }

    /// <summary>
    /// The principal is resolved again on every call. An unknown principal is denied exactly like a
    /// refused act, by throwing instead of returning an outcome.
    /// </summary>
    private void RequireAuthorized(EstablishedActor establishedActor, OperationName act)
    {
        var principal = _principals.Resolve(establishedActor.Principal);
        if (principal is null || !_authorization.Authorize(principal, act).Allowed)
            throw new AuthorizationDeniedException(act);
    }

    /// <inheritdoc />
    public async Task<CollectionSummaryView> GetCollectionSummaryAsync(
        EstablishedActor establishedActor, CancellationToken ct = default)
    {
        RequireAuthorized(establishedActor, ReportingActs.CollectionSummary);

        var byStatus = await _store.CountItemsByStatusAsync(ct);
        var byLocation = await _store.CountItemsByLocationAsync(ct);
        var locations = await _store.ListLocationsAsync(ct);
        var resources = await _store.CountResourcesAsync(ct);

        // ToDictionary throws if two locations share an id value. A count row whose id is null, or
        // is not among the listed locations, gets the unplaced label.
        var codes = locations.ToDictionary(l => l.Id.Value, l => l.Code);
        var holdings = byLocation
            .Select(c => new LocationHoldingsView(
                c.LocationId,
                c.LocationId is { } id && codes.TryGetValue(id, out var code) ? code : "— unplaced —",
                c.Active, c.Missing, c.Withdrawn))
            // Unplaced last, locations by code: deterministic, stable across runs.
            .OrderBy(h => h.LocationId is null)
            .ThenBy(h => h.LocationCode)
            .ToList();

        // Status counts the store didn't return become zero; for example, no Missing items gives
        // Missing 0. The location total counts listed locations, not holdings rows.
        return new CollectionSummaryView(
            resources,
            locations.Count,
            byStatus.GetValueOrDefault("Active"),
            byStatus.GetValueOrDefault("Missing"),
            byStatus.GetValueOrDefault("Withdrawn"),
            holdings);
    }

    /// <inheritdoc />
    public async Task<OutstandingAcquisitionsView> GetOutstandingAcquisitionsAsync(
        EstablishedActor establishedActor, CancellationToken ct = default)
    {
        RequireAuthorized(establishedActor, ReportingActs.OutstandingAcquisitions);

        // Only Ordered and PartiallyReceived orders are open; every order is listed and filtered in
        // memory.
        var open = (await _orders.ListAsync(ct: ct))
            .Where(o => o.Status is AcquisitionOrderStatus.Ordered or AcquisitionOrderStatus.PartiallyReceived)
            .ToList();

        var views = new List<AcquisitionOrderView>(open.Count);
        // Titles are fetched one order at a time, so a report over N open orders makes N resource
        // reads.
        foreach (var order in open)
        {
            // Title is enrichment, not identity: a deleted resource leaves the order reportable
            // with a null title rather than hiding it.
            var title = (await _store.GetResourceAsync(order.ResourceId, ct))?.Title;
            views.Add(new AcquisitionOrderView(
                order.Id.Value, order.Reference, order.Supplier, order.ResourceId.Value, title,
                order.QuantityOrdered, order.QuantityReceived, order.QuantityOutstanding,
                order.Status.ToString(), order.Version.Value));
        }

        // The total sums outstanding quantities across open orders; for example, orders with 3 and
        // 5 outstanding give 8.
        return new OutstandingAcquisitionsView(
            views.Count,
            views.Sum(v => v.QuantityOutstanding),
            views.OrderBy(v => v.Reference).ToList());
    }

    /// <inheritdoc />
    public async Task<OverdueLoansView> GetOverdueLoansAsync(
        EstablishedActor establishedActor, CancellationToken ct = default)
    {
        RequireAuthorized(establishedActor, ReportingActs.OverdueLoans);
        var asAt = _clock.UtcNow;

        // The configured policy supplies the per-day fine, the grace days and the per-loan cap
        // used for every row.
        var policy = await _configuration.GetAsync(ct);

        var loans = await _loans.ListAsync(ct: ct);
        // Both maps throw on a duplicate id, unlike the resource map below.
        var members = (await _members.ListAsync(ct: ct)).ToDictionary(m => m.Id, m => m.DisplayName);
        var items = (await _store.ListItemsAsync(ct: ct)).ToDictionary(i => i.Id, i => i);

        var resources = new Dictionary<ResourceId, string>();
        // TryAdd keeps the first title for a repeated resource id instead of throwing.
        foreach (var resource in await _store.ListResourcesAsync(ct: ct))
            resources.TryAdd(resource.Id, resource.Title);

        // The comparison is strict, so a loan due exactly at asAt is not yet overdue. Rows come
        // out oldest due date first.
        var overdue = loans
            .Where(l => l.Status == LoanStatus.Active && l.DueOn < asAt)
            .OrderBy(l => l.DueOn)
            .Select(l =>
            {
                // An unknown item leaves item null, which yields the placeholder barcode and a
                // null title.
                items.TryGetValue(l.ItemId, out var item);
                string? title = item?.ResourceId is { } rid && resources.TryGetValue(rid, out var t) ? t : null;
                // Days overdue are floored: a loan due 2.5 days before asAt reports 2, and one
                // late by under a day reports 0.
                return new OverdueLoanView(
                    l.Id.Value, l.MemberId.Value,
                    members.TryGetValue(l.MemberId, out var name) ? name : "(unknown member)",
                    l.ItemId.Value, item?.Barcode ?? "(unknown item)", title,
                    l.DueOn, (int)Math.Floor((asAt - l.DueOn).TotalDays),
                    Circulation.OverdueFine.Compute(
                        l.DueOn, asAt, policy.FinePerDay, policy.FineGraceDays, policy.FineMaximumPerLoan));
            })
            .ToList();

        // The evaluation instant is returned with the rows so a reader knows when "overdue" was
        // judged.
        return new OverdueLoansView(asAt, overdue.Count, overdue);
    }

    /// <inheritdoc />
    public async Task<QualifiedOccurrencesView> ListOccurrencesAsync(
        EstablishedActor establishedActor, OccurrenceReportRequest request, CancellationToken ct = default)
    {
        RequireAuthorized(establishedActor, ReportingActs.Occurrences);

        // The read never trusts the caller's limit: clamp into [1, MaxOccurrences].
        var limit = Math.Clamp(request.Limit, 1, MaxOccurrences);

        // A blank or whitespace type and a null actor each mean no filter on that field. The
        // clamped limit travels with the filter; for example, a request of 0 becomes 1 and 10000
        // becomes 500.
        var filter = new OccurrenceFilter(
            request.From, request.To,
            string.IsNullOrWhiteSpace(request.Type) ? null : request.Type,
            request.Actor is { } actor ? new PrincipalCore.PrincipalId(actor) : null,
            limit);

        // Qualification is presentation: the oldest occurrence, scoped to this report's bounds,
        // may be QualifiedByBoundary while the same occurrence on an unscoped view may still be
        // Observed. Nothing about the occurrence itself changed.
        return await HistoryQualification.PresentAsync(_boundaries, await _store.ListOccurrencesAsync(filter, ct), ct);
    }
}
