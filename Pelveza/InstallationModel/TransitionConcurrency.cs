namespace Pelveza.InstallationModel;

/// <summary>
/// Concurrency predicates for coordinated installation transitions (Sections 6.14, F6.2).
/// Serialization lives in the transition record, not in lock habits, and the dirty-write
/// defect (F6.2) must not be repaired by hiding it inside the lock discipline.
/// </summary>
public static class TransitionConcurrency
{
    /// <summary>
    /// At most one coordinated installation transition may be in flight at a time
    /// (M5-R1): two independent checkpoints can each describe a coherent transition
    /// while their composition describes none. Takes the count of transitions currently
    /// in flight as explicit evidence.
    /// </summary>
    public static TransitionDisposition MayBegin(int coordinatedTransitionsInFlight)
    {
        // Any non-zero count, negative values included, is refused, so only an exact zero permits
        // a transition to begin.
        if (coordinatedTransitionsInFlight != 0)
        {
            return TransitionDisposition.Refused(
                "At most one coordinated installation transition may be in flight: two "
                + "independent checkpoints can each describe a coherent transition "
                + "while their composition describes none.",
                RuleId.M5_R1);
        }

        return TransitionDisposition.Permitted(
            "No coordinated transition is in flight; one may begin.",
            RuleId.M5_R1);
    }
}
