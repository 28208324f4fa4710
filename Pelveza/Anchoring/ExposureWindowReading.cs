namespace Pelveza.Anchoring;

/// <summary>
/// AMI-TC INV-16b/§2.2: what the exposure-window reading returns — the
/// carried-forward core ("13bb") term, carried forward under its own
/// current architecture and representation (the read operation's
/// underlying shape, returned read-only; apparatus terminology §E).
/// </summary>
public sealed record ExposureWindowReading
{
    /// <summary>
    /// Both values are null together or set together; the two factories are the only callers.
    /// </summary>
    private ExposureWindowReading(ReferencePoint? mostRecent, TimeSpan? window)
    {
        MostRecent = mostRecent;
        Window = window;
    }

    /// <summary>
    /// The most recent reference point read — null in the no-point-yet
    /// state (invariant 16b). Never the node's own timestamp (Formation
    /// §2.2.2): the store's one stamp is the pair's own
    /// <see cref="ReferencePoint.EstablishedAt"/>.
    /// </summary>
    public ReferencePoint? MostRecent { get; }

    /// <summary>
    /// The interval between the caller's claimed current instant and the
    /// store-stamped reference point (Formation §4) — null exactly when
    /// no point exists yet (invariant 16b). The instant being compared
    /// against is caller-supplied, never read from any clock here
    /// (Formation D6).
    /// </summary>
    public TimeSpan? Window { get; }

    /// <summary>True exactly when a reference point exists (invariant 16b).</summary>
    public bool HasClaim => MostRecent is not null;

    /// <summary>AMI-TC INV-16b: the no-reference-point-yet state — never a zero/now answer.</summary>
    internal static ExposureWindowReading NoClaim() => new(mostRecent: null, window: null);

    /// <summary>INV-16b: a point exists; the window is claim-minus-established, same axis.</summary>
    internal static ExposureWindowReading Since(ReferencePoint mostRecent, DateTimeOffset nowClaim) =>
        new(mostRecent, nowClaim - mostRecent.EstablishedAt);
}
