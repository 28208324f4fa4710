using Pelveza.OperationalHistory;

namespace Pelveza.Orchestration;

/// <summary>
/// The result of a system key establishment: the kind, the recording occurrence when established,
/// and the refusal's detail otherwise.
/// </summary>
public sealed record SystemKeyOutcome(SystemKeyOutcomeKind Kind, OccurrenceId? Establishment, string? Detail)
{
    /// <summary>
    /// An established outcome carries the occurrence id and no detail.
    /// </summary>
    internal static SystemKeyOutcome Established(OccurrenceId establishment) =>
        new(SystemKeyOutcomeKind.Established, establishment, null);

    /// <summary>
    /// A refusal carries detail and never an occurrence id.
    /// </summary>
    internal static SystemKeyOutcome Refused(SystemKeyOutcomeKind kind, string detail) =>
        new(kind, null, detail);
}
