namespace Pelveza.InstallationModel;

/// <summary>
/// Database-coordinate recovery judgments against Object 1 and a transition checkpoint
/// (Sections 6.14, 8a6–8af). Every decision takes the object's value and the durable
/// checkpoint explicitly, as its primitives have always been specified — no stateful
/// evidence object. Observation (running the server setting query) and checkpoint
/// storage are owned by the adapter.
/// </summary>
public static class DatabaseCoordinateBoundary
{
    /// <summary>
    /// Adoption into the pelveza-owned authoritative coordinate: the committed observable
    /// result decides whether the adoption is complete, legitimately in progress, or
    /// mistaken drift. Incumbent non-pelveza databases are never adoptable direction
    /// (M5-B4).
    /// </summary>
    public static TransitionDisposition DecideAdoption(
        string object1Value,
        string observedCandidateDatabase,
        TransitionCheckpoint? checkpoint)
    {
        // Without a checkpoint nothing is ever resumed; the only permit is the no-op case where
        // the coordinate already names the candidate.
        if (checkpoint is null)
        {
            return observedCandidateDatabase == object1Value
                ? TransitionDisposition.Permitted(
                    "The coordinate already names this database; nothing is being "
                    + "adopted.",
                    RuleId.M5_P1)
                : TransitionDisposition.Refused(
                    "Checkpoint absent and another database observed: refuse to guess. "
                    + "Enumeration invents the authoritative answer — the "
                    + "abandoned-database trap.",
                    RuleId.M5_B4, RuleId.PG_S3_RC_8);
        }

        // A checkpoint does not license any other database than its recorded target, even one
        // equal to the predecessor.
        if (observedCandidateDatabase != checkpoint.TargetValue)
        {
            return TransitionDisposition.Refused(
                "The observed database is not the checkpointed target; the checkpoint "
                + "licenses one known transition only.",
                RuleId.M5_R2, RuleId.M5_B4);
        }

        // An Object 1 value equal to neither the predecessor nor the target is drift and is
        // refused; only the target itself counts as already committed.
        if (object1Value != checkpoint.PredecessorValue && object1Value != checkpoint.TargetValue)
        {
            return TransitionDisposition.Refused(
                "The coordinate names neither the checkpointed predecessor nor the "
                + "target; refuse rather than accept drift.",
                RuleId.M5_R2, RuleId.M5_B4);
        }

        return object1Value == checkpoint.PredecessorValue
            ? TransitionDisposition.Resumable(
                "Checkpointed transition partially realized: completing forward to the "
                + "recorded target is licensed.",
                RuleId.M5_B4)
            : TransitionDisposition.Permitted(
                "The coordinate already committed the target; the transition is "
                + "complete and the checkpoint retirable.",
                RuleId.M3_R13_1);
    }

    /// <summary>
    /// Rollback needs what is recorded: without the checkpoint its predecessor must not
    /// be reconstructed (M5-B4); with it, rollback to the named predecessor is licensed
    /// and that predecessor is rollback material (PG-S3-RC-10).
    /// </summary>
    public static TransitionDisposition DecideRollback(bool checkpointPresent) =>
        checkpointPresent
            ? TransitionDisposition.RollbackEligible(
                "The checkpoint records the predecessor; rolling back to it is licensed, "
                + "and the predecessor remains rollback material.",
                RuleId.M5_B4, RuleId.PG_S3_RC_10)
            : TransitionDisposition.Refused(
                "Without the checkpoint there is no recorded predecessor to roll back "
                + "to; refuse rather than reconstruct one.",
                RuleId.M5_B4);
}
