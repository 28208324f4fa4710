namespace Pelveza.Contracts;

/// <summary>Current holdings grouped by Location (OPS-001 §2.2 Query D).</summary>
public sealed record LocationHoldingsView(
    Guid? LocationId, string? LocationCode, int Active, int Missing, int Withdrawn)
{
    /// <summary>Total physical holdings at this Location.</summary>
    public int Total => Active + Missing + Withdrawn;

    /// <inheritdoc />
    public override string ToString() =>
        $"{LocationCode}, {Active} in service, {Missing} missing, {Withdrawn} withdrawn";
}
