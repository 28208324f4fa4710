/*
 * Immutable record of collection counts with a per-location holdings breakdown.
 */
namespace Pelveza.Contracts;

public sealed record CollectionSummaryView(
    int Resources,
    int Locations,
    int ItemsActive,
    int ItemsMissing,
    int ItemsWithdrawn,
    IReadOnlyList<LocationHoldingsView> ByLocation)
{
    /// <summary>
    /// Summed from the three status counts on every read, not stored.
    /// </summary>
    public int ItemsTotal => ItemsActive + ItemsMissing + ItemsWithdrawn;
}
