using Pelveza.DomainCore;
using Pelveza.Kernel;

namespace Pelveza.Circulation;

/// <summary>
/// A caller's place in line for a loan in effect — distinct from a
/// <see cref="Hold"/>, which reserves the item itself; a reservation is upstream
/// of a hold.
/// </summary>
/// <param name="MemberId">The caller holding the place in line.</param>
/// <param name="ResourceId">The resource reserved.</param>
/// <param name="PlacedAt">The moment the place in line was taken up.</param>
public sealed record Reservation(MemberId MemberId, ResourceId ResourceId, DateTimeOffset PlacedAt)
{
    /// <summary>
    /// Take up a place in line on <paramref name="resourceId"/> for
    /// <paramref name="memberId"/>.
    ///
    /// <para>
    /// This behaviour checks only the inputs it owns — that the placement
    /// moment is real — whether the caller may reserve, or whether the resource
    /// is one the catalogue lends on, is settled upstream of this record.
    /// </para>
    /// </summary>
    public static Result<Reservation> Place(
        MemberId memberId,
        ResourceId resourceId,
        DateTimeOffset placedAt)
    {
        // A default DateTimeOffset is treated as "not given"; any other moment, even one far in
        // the past or future, is accepted here.
        if (placedAt == default)
            return Result.Failure<Reservation>(CirculationRelationshipErrors.PlacementTimeRequired);

        // Member and resource identities are taken as given; whether either exists is not checked
        // by this record.
        return Result.Success(new Reservation(memberId, resourceId, placedAt));
    }
}
