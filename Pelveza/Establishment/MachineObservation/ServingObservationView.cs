namespace Pelveza.Establishment.MachineObservation;

/// <summary>
/// Supplies <see cref="IEstablishmentObservation.Serving"/> from the Pelveza
/// host's own statement of its serving readiness, asked over the serving-state
/// pipe.
///
/// <para>
/// Where the host never answers — absent, stopped, hung — the observation is
/// <i>not observed</i>.
/// </para>
/// </summary>
public sealed class ServingObservationView : IServingObservationView
{
    private readonly Pelveza.MachineTrustGate.ServingStatePipeClient _client;
    private readonly System.TimeSpan _timeout;

    /// <param name="timeout">How long the probe will wait before the host is not
    /// observed; defaults to three seconds.</param>
    public ServingObservationView(
        Pelveza.MachineTrustGate.ServingStatePipeClient client,
        System.TimeSpan? timeout = null)
    {
        _client = client;
        _timeout = timeout ?? System.TimeSpan.FromSeconds(3);
    }

    public async System.Threading.Tasks.Task<ServingObservation> ObserveAsync(
        System.Threading.CancellationToken ct = default)
    {
        // A null report covers an absent, stopped or hung host; the timeout bounds how long the
        // probe waits before giving up.
        var report = await _client.ReadAsync(_timeout, ct);
        if (report is null)
            return new ServingObservation(
                ServingObservationFinding.Unobservable, null,
                "The Pelveza host could not be observed; it is not serving.");

        // Only Refused carries a reason; Starting is Starting, and any state not listed here is
        // Unobservable rather than assumed serving.
        return report.State switch
        {
            Pelveza.MachineTrustGate.HostServingState.Ready =>
                new ServingObservation(
                    ServingObservationFinding.Serving, null,
                    "The Pelveza host reports it passed its own serving gate and is serving."),
            Pelveza.MachineTrustGate.HostServingState.Starting =>
                new ServingObservation(
                    ServingObservationFinding.Starting, null,
                    "The Pelveza host is starting and has not yet passed its serving gate."),
            Pelveza.MachineTrustGate.HostServingState.Refused =>
                new ServingObservation(
                    ServingObservationFinding.Refused, Bound(report.Reason),
                    "The Pelveza host reached a serving gate it did not pass."),
            _ => new ServingObservation(
                ServingObservationFinding.Unobservable, null,
                "The Pelveza host reported an unrecognized serving state."),
        };
    }

    /// <summary>
    /// The reason is bounded to a single line of at most 120 characters before
    /// it crosses the surface.
    /// </summary>
    private static string? Bound(string? reason)
    {
        // Blank or whitespace-only reasons become null rather than an empty string.
        if (string.IsNullOrWhiteSpace(reason)) return null;
        var line = reason.ReplaceLineEndings(" ").Trim();
        // Line endings are replaced before trimming, so a multi-line reason of 300 characters
        // becomes one line cut to its first 120.
        return line.Length <= 120 ? line : line[..120];
    }
}
