/*
 * Holds the error values, keyed by code, for a missing reservation placement time and a missing
 * hold collection deadline.
 */
using Pelveza.Kernel;

namespace Pelveza.Circulation;

public static class CirculationRelationshipErrors
{
    public static readonly Pelveza.Kernel.Error PlacementTimeRequired = new("reservation.placement_time_required", "A reservation placement time is required.");
    public static readonly Pelveza.Kernel.Error CollectByRequired = new("hold.collect_by_required", "A hold collection deadline is required.");
}
