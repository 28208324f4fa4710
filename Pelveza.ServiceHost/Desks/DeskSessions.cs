using Pelveza.Kernel;
using Pelveza.ServiceHost.Licensing;

namespace Pelveza.ServiceHost.Desks;

/// <summary>
/// The pool of live desk sessions, process state: an approved desk is online, and holds its seat,
/// while its last heartbeat (or request) is within <see cref="Freshness"/>.
/// </summary>
public sealed class DeskSessions(SeatRegistry seats, IClock clock)
{
    public static readonly TimeSpan Freshness = TimeSpan.FromMinutes(2);

    readonly Dictionary<string, DateTimeOffset> _lastSeen = new(StringComparer.Ordinal);

    /// <summary>Renews the desk's session if a seat is there for it; the seat's answer.</summary>
    public SeatOutcome Heartbeat(string deskId)
    {
        var now = clock.UtcNow;
        lock (_lastSeen)
        {
            var live = _lastSeen.Where(s => now - s.Value < Freshness).Select(s => s.Key).ToList();
            var outcome = seats.Claim(deskId, live);
            if (outcome != SeatOutcome.AllSeatsInUse) _lastSeen[deskId] = now;
            return outcome;
        }
    }

    public bool IsOnline(string deskId)
    {
        lock (_lastSeen)
        {
            return _lastSeen.TryGetValue(deskId, out var seen) && clock.UtcNow - seen < Freshness;
        }
    }

    /// <summary>Ends the desk's session, freeing its seat (a blocked desk).</summary>
    public void End(string deskId)
    {
        lock (_lastSeen)
        {
            _lastSeen.Remove(deskId);
        }
    }
}
