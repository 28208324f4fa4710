using Pelveza.Contracts;
using Pelveza.OperationalHistory;
using Pelveza.ReconstitutionAccountability;

namespace Pelveza.Orchestration;

/// <summary>
/// Presents an ordered set of occurrences together with the qualification of the current
/// reconstitution boundary, where one exists.
/// </summary>
internal static class HistoryQualification
{
    /// <summary>
    /// The boundary is read once per call, so every occurrence in the view is qualified against the
    /// same boundary.
    /// </summary>
    public static async Task<QualifiedOccurrencesView> PresentAsync(
        IReconstitutionBoundaryStore boundaries,
        IEnumerable<Occurrence> occurrences,
        CancellationToken ct)
    {
        // When no boundary exists the view carries a null qualification rather than a default one.
        var boundary = await boundaries.GetCurrentAsync(ct);

        // The occurrences are materialised once with ToList, keeping their given order; a lazy
        // sequence is enumerated here, after the boundary read.
        return new QualifiedOccurrencesView(
            occurrences.Select(o => new OccurrenceView(
                o.Id.Value, o.Type, o.Actor.Value, o.OccurredAt, o.Summary)).ToList(),
            boundary is null
                ? null
                : ReconstitutionQualificationView.For(boundary.Id.Value, boundary.OccurredAt));
    }
}
