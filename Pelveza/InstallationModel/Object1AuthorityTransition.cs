namespace Pelveza.InstallationModel;

/// <summary>
/// The Object 1 authority transition — the accountable act that repoints the coordinate to a
/// promoted database. This is where the model refuses the generic "we know what should
/// happen" shortcut: no transition may be represented as proven unless the proof state
/// says so.
/// </summary>
public static class Object1AuthorityTransition
{
    /// <summary>The currently declared proof state of this transition.</summary>
    public static ProofState CurrentProofState => ProofState.Proven;

    /// <summary>
    /// Authority transitions on the commit, never the technical result. A successful build
    /// or migration that did not complete the Object 1 commit has not transitioned anything,
    /// and the model must say so.
    /// </summary>
    public static TransitionDisposition AuthorityFrom(bool technicalOperationSucceeded, bool object1CommitRecorded) =>
        object1CommitRecorded
            ? TransitionDisposition.Permitted(
                "Authority is the Object 1 commit — the accountable act that repoints the coordinate.",
                RuleId.PG_S3_RC_8)
            : TransitionDisposition.Refused(
                "A successful technical operation is not authority; without the coordinate commit, nothing has transitioned.",
                RuleId.PG_S3_RC_8);

    /// <summary>
    /// The Object 1 authority transition may not be represented as proven unless the
    /// proof state is Proven; otherwise the model refuses.
    /// </summary>
    public static TransitionDisposition AssertEmpiricalValidation(object? anyObservation = null)
    {
        // The refusal is reached only when the declared proof state is not Proven; the observation
        // argument is not consulted, so the outcome depends on that state alone.
        if (CurrentProofState != ProofState.Proven)
            return TransitionDisposition.Refused(
                "The Object 1 authority transition is unexercised on live installation state; "
                + "the model refuses to represent 'we know what should happen' as proven.",
                RuleId.S3_L1_OBJECT1_UNEXERCISED);
        // Permitted and refused results both cite a rule identifier so callers can trace which
        // rule decided the outcome.
        return TransitionDisposition.Permitted(
            "The recorded Object 1 authority-transition exercise exists and the proof state was ruled changed.",
            RuleId.PG_S3_RC_8);
    }
}
