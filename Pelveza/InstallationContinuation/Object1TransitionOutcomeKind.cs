namespace Pelveza.InstallationContinuation;

/// <summary>The closed outcome kinds of an Object 1 transition.</summary>
public enum Object1TransitionOutcomeKind
{
    /// <summary>
    /// Only Committed means the transition took effect. The refusals make no change, while the last
    /// two leave work for continuation or recovery.
    /// </summary>
    Committed,
    RefusedPrecondition,
    RefusedBypassPresent,
    ResumableContinuationOutstanding,
    RequiresRecovery,
}
