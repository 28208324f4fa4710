using System;
using System.Linq;
using Pelveza.PrincipalCore;

namespace Pelveza.Persistence;

/// <summary>
/// The global filtered occurrence view filter [gap 4]: merges the
/// occurrence kinds with AND-composed criteria — From/To bound Timestamp
/// inclusively, Type matches the occurrence kind, Actor matches the
/// acting Principal — ordered by Timestamp ascending and capped at Limit.
/// Ownership per the store-interface revision (deltas/deltas-1.md §1.4).
/// </summary>
public sealed record OccurrenceFilter(
    DateTimeOffset? From = null,
    DateTimeOffset? To = null,
    string? Type = null,
    PrincipalId? Actor = null,
    int Limit = 200);

/// <summary>
/// Item counts for one Location, separated by service status [gap 5].
/// LocationId is null for the bucket of Items with no Location yet
/// (pending a Lookup). Ownership per the store-interface revision
/// (deltas/deltas-1.md §1.4).
/// </summary>
public sealed record LocationItemCount(
    Guid? LocationId,
    int Active,
    int Missing,
    int Withdrawn);
