using Pelveza.Licensing;

namespace Pelveza.ServiceHost.Licensing;

/// <summary>
/// Answers whether a desk may hold a seat. The local desk edition has no seats to count
/// (<see cref="SeatOutcome.NotLimited"/>), nor has Enterprise under the Development tolerance, which
/// loads no grant; otherwise the seats are the held grant's, and none without a grant.
/// </summary>
public sealed class SeatRegistry(LicenseService license)
{
    /// <param name="deskId">The desk asking for a seat.</param>
    /// <param name="holders">The desks that hold a seat now.</param>
    public SeatOutcome Claim(string deskId, IReadOnlyCollection<string> holders)
    {
        if (license.Edition != LicenseEdition.Enterprise || license.State.DevelopmentTolerance) return SeatOutcome.NotLimited;
        if (holders.Contains(deskId)) return SeatOutcome.Held;
        return holders.Count < license.State.Seats ? SeatOutcome.Held : SeatOutcome.AllSeatsInUse;
    }
}
