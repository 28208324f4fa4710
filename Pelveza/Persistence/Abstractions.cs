using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pelveza.DomainCore;
using Pelveza.Kernel;
using Pelveza.OperationalHistory;
using Pelveza.PrincipalCore;

namespace Pelveza.Persistence;

/// <summary>
/// Outer Persistence surface of the Authoritative Store: the one write
/// path and the read paths the operator surface queries. The arbitrator's
/// internal reads and the seed load's begin-empty check live on the
/// internal leaf-store contracts (state-store.md §2.5, §4.14), not here.
/// </summary>
public interface IAuthoritativeStore
{
    /// <summary>
    /// The single write path: arbitrate the whole durable outcome and, on
    /// acceptance, persist it atomically. A guard failure persists nothing.
    /// </summary>
    Task<AcceptanceResult> AcceptAsync(DurableOutcome outcome, CancellationToken ct = default);

    /// <summary>Location messages (domain-core.md §4.6).</summary>
    Task<Location> GetLocationAsync(LocationId id, CancellationToken ct = default);
    /// <summary>
    /// Lookup by the Location's code rather than its LocationId; a separate name because the
    /// argument is a string, not an identity type.
    /// </summary>
    Task<Location> GetLocationByCodeAsync(string code, CancellationToken ct = default);
    /// <summary>
    /// Returns every Location with no filter or search argument, unlike the Resource and Item lists
    /// below.
    /// </summary>
    Task<IReadOnlyList<Location>> ListLocationsAsync(CancellationToken ct = default);
    /// <summary>
    /// One of four GetHistoryAsync overloads; the identity type of the argument alone selects
    /// whether Location, Resource, Item or Principal history is read.
    /// </summary>
    Task<IReadOnlyList<Occurrence>> GetHistoryAsync(LocationId id, CancellationToken ct = default);

    /// <summary>Resource messages, <c>search</c>-only <c>list</c>
    /// (domain-core.md §7.6).</summary>
    Task<Resource> GetResourceAsync(ResourceId id, CancellationToken ct = default);
    /// <summary>
    /// A null search leaves the list unfiltered; search is the only criterion this list accepts.
    /// </summary>
    Task<IReadOnlyList<Resource>> ListResourcesAsync(string? search = null, CancellationToken ct = default);
    /// <summary>
    /// Resolved by ResourceId, so passing a LocationId or ItemId picks a different overload and a
    /// different history.
    /// </summary>
    Task<IReadOnlyList<Occurrence>> GetHistoryAsync(ResourceId id, CancellationToken ct = default);

    /// <summary>Item messages, <c>search</c>-only <c>list</c>
    /// (domain-core.md §8.6).</summary>
    Task<Item> GetItemAsync(ItemId id, CancellationToken ct = default);
    /// <summary>
    /// As with Resources, search is the only list criterion and null applies no filter.
    /// </summary>
    Task<IReadOnlyList<Item>> ListItemsAsync(string? search = null, CancellationToken ct = default);
    /// <summary>
    /// Overload chosen by ItemId; keep the identity types distinct or these calls become ambiguous.
    /// </summary>
    Task<IReadOnlyList<Occurrence>> GetHistoryAsync(ItemId id, CancellationToken ct = default);

    /// <summary>
    /// Principal Class 2 (principal-core.md §11.2): a Human Principal's
    /// history, queried by the principal's own identity.
    /// </summary>
    Task<IReadOnlyList<Occurrence>> GetHistoryAsync(PrincipalId id, CancellationToken ct = default);

    /// <summary>
    /// Class 3, global filtered view (operational-history.md §2.4): the
    /// occurrence logs merged, filtered by From/To/Type/Actor, ordered by
    /// Timestamp (ties by OccurrenceId), capped at Limit.
    /// </summary>
    Task<IReadOnlyList<Occurrence>> ListOccurrencesAsync(
        OccurrenceFilter filter,
        CancellationToken ct = default);

    /// <summary>
    /// Class 4, current-state (operational-history.md §3.2): Item counts by
    /// service status, resolved at query time; keys are the service-status
    /// wire values, absent statuses count zero (the dashboard alert signals,
    /// validated set [gap 5], are the missing/withdrawn counts). Ownership
    /// per the store-interface revision (deltas/deltas-1.md §1.4): the
    /// store computes this now and the surface binds to the contract.
    /// </summary>
    Task<IReadOnlyDictionary<string, int>> CountItemsByStatusAsync(
        CancellationToken ct = default);

    /// <summary>
    /// Item counts per Location, one entry per Location that currently
    /// holds at least one Item, ordered by LocationId; Items with no
    /// Location (pending a Lookup) group under a null LocationId.
    /// Separated by service status [gap 5].
    /// </summary>
    Task<IReadOnlyList<LocationItemCount>> CountItemsByLocationAsync(
        CancellationToken ct = default);

    /// <summary>Total Resource count [gap 5].</summary>
    Task<int> CountResourcesAsync(CancellationToken ct = default);
}

/// <summary>
/// Class 5, credential substitution (principal-core.md §10, [DC-49][DC-50])
/// — the store's capability contract per revised
/// state-store.md §3.1: replace a credential's secret material without
/// new-version (not a register change), version-guarded over the
/// credential record's Version (the ExpectedVersion carried).
/// </summary>
public interface ICredentialMaterialSubstitution
{
    /// <summary>
    /// The Principal whose credential material is replaced, held as a raw Guid rather than a
    /// PrincipalId.
    /// </summary>
    Guid PrincipalId { get; }
    /// <summary>
    /// Substitution applies only when the credential record still carries this Version; otherwise
    /// it is refused as a concurrency conflict.
    /// </summary>
    VersionToken ExpectedVersion { get; }
}
