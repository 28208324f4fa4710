/*
 * Immutable item snapshot with optional resource and location details and a version number, which
 * renders as comma-separated text.
 */
namespace Pelveza.Contracts;

public sealed record ItemView(
    Guid Id,
    string Barcode,
    Guid? ResourceId,
    string? ResourceTitle,
    Guid? LocationId,
    string? LocationCode,
    string Status,
    long Version)
{
    public override string ToString()
    {
        // With no title the middle field is dropped, so barcode B1 and status S give "B1, S".
        if (ResourceTitle is not null)
        {
            return $"{Barcode}, {ResourceTitle}, {Status}";
        }

        return Barcode + ", " + Status;
    }
}
