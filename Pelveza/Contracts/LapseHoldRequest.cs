namespace Pelveza.Contracts;

/// <summary>
/// Member-forwarding request for the wire `library.holds.lapse` operation.
/// Service-owned lifecycle progression exposed under its own wire operation
/// name. The serve-process member binding is not here (same rule as
/// <see cref="CollectHoldRequest" />).
/// </summary>
public sealed record LapseHoldRequest(
    Guid MemberId,
    Guid ItemId);
