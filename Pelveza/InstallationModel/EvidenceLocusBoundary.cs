namespace Pelveza.InstallationModel;

/// <summary>
/// Durable evidence-locus recovery judgments (Section 6.14, M5-R3). Lock identity is
/// authority's location, and the pointer names that locus — the ordering below is the
/// rule, preserving "never both absent" through interruption; <em>moving</em> a
/// lease's locus is a refusal category of its own (M3-R28-3), distinct from the
/// resumable release ordering here. Observation facts are supplied explicitly.
/// </summary>
public static class EvidenceLocusBoundary
{
    /// <summary>
    /// The pointer updates only when the lease is released <em>and</em> its successor is
    /// established; evidence is never deleted to tidy; and at most one coordinated
    /// transition may be in flight.
    /// </summary>
    public static TransitionDisposition DecideUpdateCoordinate(
        bool leaseReleased, bool successorLocusEstablished) =>
        leaseReleased && successorLocusEstablished
            ? TransitionDisposition.Permitted(
                "Release lease → establish successor → update Object 7: the ordering "
                + "makes the dangerous half unreachable.",
                RuleId.M5_R3)
            : TransitionDisposition.Refused(
                "Updating the coordinate before the lease is released and the successor "
                + "established would create the state the ordering exists to prevent.",
                RuleId.M5_R3);

    /// <summary>
    /// An interruption may preserve multiple loci until operator disposition; the kernel
    /// never deletes one merely to tidy (M5-R3, W1-OB-05).
    /// </summary>
    public static TransitionDisposition DecideDeleteResidualLocus() =>
        TransitionDisposition.Refused(
            "An interrupted evidence move may leave multiple preserved loci; neither may "
            + "be deleted merely to restore neatness.",
            RuleId.M5_R3, RuleId.W1_OB_05);
}
