namespace Pelveza.Anchoring;

/// <summary>
/// AMI-TC INV-16b/§2.2: this node's one derived reading — how long a
/// datum's posture has been exposed, measured from the most recent
/// reference point this node has read. A readable claim standing entirely
/// on store-stamped evidence — the exact subsequence of the one
/// accumulating order restricted to this node's own consumer name, the most
/// recent of which is named (outcome R7), never a node-internal timestamp
/// (§2.2.2). No threshold is set or applied here by design (§2.2.4).
/// </summary>
public static class ExposureWindow
{
    /// <summary>
    /// Identify the most recent reference point this node has read, reduce
    /// its <see cref="ReferencePoint.EstablishedAt"/> against the caller's
    /// claimed current instant. With no points (restricted to this node's
    /// own consumer name), there is no claim to make: named as a reading
    /// in its own right, never an absent answer (invariant 16b).
    /// </summary>
    public static ExposureWindowReading Read(
        IReferencePointStore store, AnchorConsumer consumer, DateTimeOffset nowClaim)
    {
        ArgumentNullException.ThrowIfNull(store);
        // For keeps append order, so the last element is the most recently appended point for this
        // consumer, which need not hold the latest EstablishedAt when callers pass timestamps out
        // of order.
        var points = store.For(consumer);
        return points.Count == 0
            ? ExposureWindowReading.NoClaim()
            : ExposureWindowReading.Since(points[^1], nowClaim);
    }
}
