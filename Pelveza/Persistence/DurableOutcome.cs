using System.Collections.Generic;
using Pelveza.OperationalHistory;

namespace Pelveza.Persistence;

/// <summary>
/// The durable outcome the arbitrator compiles and accepts as one unit
/// (state-store.md §2.1, CT-2): the accepted state effects plus the
/// occurrences derived within them. Value type, language-internal, not
/// serialized.
/// </summary>
public sealed record DurableOutcome(
    IReadOnlyList<StateEffect> StateEffects,
    IReadOnlyList<Occurrence> Occurrences);
