namespace Pelveza.InstallationModel;

/// <summary>
/// Bind-coordinate recovery-boundary primitives (Section 6.14): classify the endpoint
/// across content-addressed reality and a transition checkpoint, and decide whether a
/// proposed resolution is licensed by the frozen rules. No I/O, database, or transaction
/// dependency — the consuming actor supplies the observed value(s) and the durable
/// checkpoint, and host hostname construction (the canonical host-form introducer with
/// configuration) and durable checkpoint storage live outside this kernel.
/// </summary>
public static class EndpointBoundary
{
    /// <summary>
    /// Classifies the endpoint. Every listed object value must be observed; the
    /// orientation is reality-backwards (M5-R2): mixed reality is
    /// <see cref="InterruptionFinding.DriftWithoutCheckpoint"/> with no checkpoint, or
    /// the two finding families with one — <em>reality</em>, never the checkpoint and
    /// never reachability, determines the direction.
    /// </summary>
    public static InterruptionFinding Classify(
        string bindValue,
        IReadOnlyList<string> reachabilityValues,
        TransitionCheckpoint? checkpoint)
    {
        // The bind value is appended last and takes part in the equality checks like any
        // reachability value; with no reachability values the result is always consistent.
        var all = new List<string>(reachabilityValues) { bindValue };
        // all[0] is the first reachability value, or the bind value when the list is empty;
        // equality is ordinal string equality.
        bool consistent = all.All(v => v == all[0]);

        if (checkpoint is null)
        {
            return consistent
                ? InterruptionFinding.ConsistentNoTransition
                : InterruptionFinding.DriftWithoutCheckpoint;
        }

        // Any value off the checkpoint's two values is refused before consistency is tested, so a
        // state that is consistent but foreign is never taken for predecessor.
        bool matchesNeither = all.Any(
            v => v != checkpoint.PredecessorValue && v != checkpoint.TargetValue);
        if (matchesNeither)
        {
            return InterruptionFinding.RealityMatchesNeither;
        }

        if (consistent)
        {
            // This uses all[0] where every value is equal, so when predecessor equals target the
            // result is ConsistentAtTarget.
            return all[0] == checkpoint.TargetValue
                ? InterruptionFinding.ConsistentAtTarget
                : InterruptionFinding.ConsistentAtPredecessor;
        }

        // In mixed reality only the bind value sets the direction; for example bind at target with
        // one follower at predecessor gives PartiallyRealizedForward.
        return bindValue == checkpoint.TargetValue
            ? InterruptionFinding.PartiallyRealizedForward
            : InterruptionFinding.PartiallyRealizedBackward;
    }

    /// <summary>
    /// The stated-risk decision (M5-R2). Permitted resolutions follow authoritative
    /// reality exactly: only committed-forward completes forward, only
    /// uncommitted-backward rolls back; consistent-at-target is retirable;
    /// never-happened is resumable; anything else is refused.
    /// </summary>
    public static TransitionDisposition Decide(
        InterruptionFinding finding, ProposedResolution proposal) =>
        (finding, proposal) switch
        {
            (InterruptionFinding.PartiallyRealizedForward, ProposedResolution.CompleteForward) =>
                TransitionDisposition.Permitted(
                    "Object 6 committed the target; followers complete forward — rolling "
                    + "clients back to a value the server no longer binds guarantees "
                    + "failure.",
                    RuleId.M5_R2),

            (InterruptionFinding.PartiallyRealizedForward, ProposedResolution.RollBack) =>
                TransitionDisposition.Refused(
                    "Resume follows authoritative reality, never checkpoint preference: "
                    + "the committed bind value governs.",
                    RuleId.M5_R2),

            (InterruptionFinding.PartiallyRealizedBackward, ProposedResolution.RollBack) =>
                TransitionDisposition.Permitted(
                    "Object 6 has not committed the target; interruption returns the "
                    + "followers to the predecessor.",
                    RuleId.M5_R2),

            (InterruptionFinding.PartiallyRealizedBackward, ProposedResolution.CompleteForward) =>
                TransitionDisposition.Refused(
                    "Completing forward against an uncommitted authoritative side does "
                    + "not follow reality.",
                    RuleId.M5_R2),

            (InterruptionFinding.ConsistentAtTarget, ProposedResolution.RetireCheckpoint) =>
                TransitionDisposition.Permitted(
                    "The transaction committed; the checkpoint's rollback obligation has "
                    + "ended and it must be retired.",
                    RuleId.M3_R13_1),

            (InterruptionFinding.ConsistentNoTransition, ProposedResolution.ContinueWithoutResolution) =>
                TransitionDisposition.Permitted(
                    "Never-happened and fully-committed are the same observable state "
                    + "here, and that is safe; no intent record is owed.",
                    RuleId.M5_P1),

            (InterruptionFinding.DriftWithoutCheckpoint, _) =>
                TransitionDisposition.Refused(
                    "Checkpoint absent and reality mixed: interrupted transition and "
                    + "manual drift are indistinguishable — refuse and report the "
                    + "divergence.",
                    RuleId.M5_R2, RuleId.M5_P1),

            (InterruptionFinding.RealityMatchesNeither, _) =>
                TransitionDisposition.Refused(
                    "Reality matches neither predecessor nor target: the checkpoint "
                    + "licenses one known transition, not arbitrary reconciliation.",
                    RuleId.M5_R2),

            _ => TransitionDisposition.Refused(
                "No frozen rule permits this resolution for this finding; the default is "
                + "refusal, not improvisation.",
                RuleId.M5_R2),
        };
}
