using System;

namespace Pelveza.Anchoring;

/// <summary>
/// What a declared tier's verification outcome actually supports, carried alongside the locally recorded
/// outcome rather than in place of it. This says how far that recording extends once an independent
/// reference is consulted, without ever contradicting it. A use with no declared tier, or no independent
/// reference available, is not lumped in with a genuine disagreement with one.
/// </summary>
public sealed record StrengthenedDeterminationOutcome
{
    /// <summary>
    /// Private, with Of as the only factory, so every outcome comes out of
    /// DeclaredTierDetermination.Determine.
    /// </summary>
    private StrengthenedDeterminationOutcome(bool localDetermination, DeterminationConfidence confidence)
    {
        // Kept apart from Confidence, so a disagreeing reference never flips the local result;
        // both travel together.
        LocalDetermination = localDetermination;
        Confidence = confidence;
    }

    /// <summary>
    /// Pelveza's own determination, carried as given rather than asserted independently here.
    /// </summary>
    public bool LocalDetermination { get; }

    /// <summary>
    /// How far this determination actually extends; see <see cref="DeterminationConfidence"/>.
    /// </summary>
    public DeterminationConfidence Confidence { get; }

    /// <summary>
    /// Only for <see cref="DeclaredTierDetermination"/>.
    /// </summary>
    internal static StrengthenedDeterminationOutcome Of(bool local, DeterminationConfidence confidence) =>
        new(local, confidence);
}

/// <summary>
/// How far Pelveza's own determination extends once an independent reference was consulted.
/// </summary>
public enum DeterminationConfidence
{
    /// <summary>
    /// No declared and qualified tier, or no independent reference was available to consult; the
    /// determination is exactly as strong as the local guarantees Pelveza can make for itself.
    /// </summary>
    LocalHonestExtent = 1,

    /// <summary>
    /// The independent reference material matches the reference of the local reference point.
    /// </summary>
    StrengthenedByIndependentReference = 2,

    /// <summary>
    /// The independent reference material does not match the reference of the local reference point.
    /// That disagreement is named explicitly here rather than resolved silently in either direction.
    /// </summary>
    IndependentReferenceDisagrees = 3,
}

/// <summary>
/// Determines what an independent reference, when a declared and qualified tier applies, strengthens and
/// what it names rather than resolves.
/// </summary>
public static class DeclaredTierDetermination
{
    /// <summary>
    /// Crosses the local determination against an independent reference, only where the posture is
    /// declared and qualified and independent material is actually available to check against; in every
    /// other state the determination is exactly as strong as Pelveza's own local guarantees.
    /// </summary>
    /// <param name="posture">The posture this use of Pelveza was gated on.</param>
    /// <param name="localDetermination">
    /// Pelveza's own determination, carried through as-is rather than asserted independently here.
    /// </param>
    /// <param name="localReferencePoint">
    /// The reference point this verification's own outcome was bound to. Never null.
    /// </param>
    /// <param name="independentReferenceMaterial">
    /// A fingerprint held independently, or null where none is available; see <see cref="Sha256Reference"/>.
    /// </param>
    public static StrengthenedDeterminationOutcome Determine(
        AnchorTierPosture posture, bool localDetermination, ReferencePoint localReferencePoint,
        Sha256Reference? independentReferenceMaterial)
    {
        // A null posture or reference point throws; only the independent material may be null,
        // which means none is available.
        ArgumentNullException.ThrowIfNull(posture);
        ArgumentNullException.ThrowIfNull(localReferencePoint);

        // Either missing condition gives LocalHonestExtent rather than
        // IndependentReferenceDisagrees, so having nothing to check against is never reported as a
        // mismatch.
        if (!posture.IsDeclaredAndQualified || independentReferenceMaterial is null)
            return StrengthenedDeterminationOutcome.Of(localDetermination,
                DeterminationConfidence.LocalHonestExtent);

        // Compares whole digests through Sha256Reference.Equals, a plain sequence comparison of
        // the two stored fingerprints, not CorrespondsTo, which would hash candidate material. A
        // mismatch is named as a disagreement; the local determination still passes through
        // unchanged.
        if (!independentReferenceMaterial.Equals(localReferencePoint.Reference))
            return StrengthenedDeterminationOutcome.Of(localDetermination,
                DeterminationConfidence.IndependentReferenceDisagrees);

        // Reached only when the tier is declared and qualified, material is present and both
        // digests are equal; even then the local determination is carried as given.
        return StrengthenedDeterminationOutcome.Of(localDetermination,
            DeterminationConfidence.StrengthenedByIndependentReference);
    }
}
