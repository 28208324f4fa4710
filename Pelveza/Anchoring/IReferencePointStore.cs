namespace Pelveza.Anchoring;

/// <summary>
/// The AMI's seam (formation §2), reduced: the dedicated designed locus and
/// the store's reading. The AMI writes through it; no consumer reaches the
/// locus directly (invariants 15b/27c). Its one capability is to append an
/// identity+digest pair, affirmed at its confirmation
/// (<see cref="ReferencePoint.EstablishedAt"/>); it never derives, validates,
/// models, or constrains the reference (formation §3).
/// </summary>
public interface IReferencePointStore
{
    /// <summary>
    /// Establish: append the pair to the ledger, at-least-once and
    /// order-preserving, and confirm it at
    /// <paramref name="establishedAt"/>. The core derives the digest in the
    /// consumer's carriage and passes only that — it never submits the
    /// consumer's material (formation §3). An append the substrate does not
    /// confirm is refused (formation §8).
    /// </summary>
    ReferencePoint Append(AnchorConsumer consumer, Sha256Reference reference, DateTimeOffset establishedAt);

    /// <summary>
    /// The accumulating order, across all consumers: a reference point's
    /// place is its append order (formation §4) — oldest first, unbounded.
    /// </summary>
    IReadOnlyList<ReferencePoint> All();

    /// <summary>
    /// One consumer's accumulating order, appear order preserved (formation
    /// §6, INV-39): the exact subsequence of the one accumulating order
    /// restricted to that consumer — nothing interleaved, collapsed,
    /// deduplicated, or re-keyed. An empty reading is a valid answer, not an
    /// absence of the thing read. The reading is of the order as this store
    /// has <see cref="Append"/>ed it: the per-consumer contract is read from
    /// the one accumulating order, so it presumes a single open accumulating
    /// locus per journal (Formation §8).
    /// </summary>
    IReadOnlyList<ReferencePoint> For(AnchorConsumer consumer);
}
