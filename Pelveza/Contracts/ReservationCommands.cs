using System;

namespace Pelveza.Contracts;

/// <summary>A member placing a hold on a resource.</summary>
public sealed record PlaceReservationRequest(
    Guid MemberId,
    Guid ResourceId);

/// <summary>A hold a member has placed on a resource, and when it was placed.</summary>
public sealed record ReservationView(Guid MemberId, Guid ResourceId, DateTimeOffset PlacedAt);

/// <summary>Staff fulfilling a member's reservation on a resource with a given item, which the
/// member must collect by the given date.</summary>
public sealed record FulfillReservationRequest(
    Guid MemberId,
    Guid ResourceId,
    Guid ItemId,
    DateTimeOffset CollectBy);

/// <summary>One of a member's holds on an item and when it must be collected. Barcode and Title
/// are optional; when they are missing they stay null.</summary>
public sealed record HoldView(
    Guid MemberId,
    Guid ItemId,
    DateTimeOffset CollectBy,
    string? Barcode = null,
    string? Title = null)
{
    /// <summary>Names the item by its title, its barcode or 'an item', followed by the
    /// collect-by date, e.g. 'Dune, collect by 22 Jul 2059'.</summary>
    public override string ToString() =>
        $"{Title ?? Barcode ?? "an item"}, collect by {CollectBy:d MMM yyyy}";
}
