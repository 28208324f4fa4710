using System.Linq;

namespace Pelveza.InstallationModel;

/// <summary>
/// Read-only checks over the Object 4 adaptation. Artifact presence is reported, never deleted
/// or resolved as success as a side effect (ISM-N2). A newly discovered transition is
/// never turned into a "discard and proceed" decision; none of these queries prompt or decide
/// on behalf of the operator.
/// </summary>
public static class Object4Queries
{
    /// <summary>
    /// The committed context of a named active transaction, when one was admitted —
    /// the read the ceremony query layer resolves a DecisionRequired for prior
    /// state against, via the stage's observed transactionId and the admitted
    /// AdmittedContext-class set, and nothing else. Knowing "A transaction is in
    /// progress" is not the same as knowing its target value, trigger announcement id,
    /// or operator attribution — that detail is the latest checkpoint's. Null means
    /// the identity is not admitted (NoArtifact, NotObservable, Malformed or another
    /// transaction's id): never the nearest checkpoint or the resume-likely one
    /// (ISM-W1, ISM-W4).
    /// </summary>
    public static TransitionCheckpoint? TransitionContextFor(
        Object4Adaptation adaptation, string transactionId) =>
        adaptation.AdmittedContext.TryGetValue(transactionId, out var content) ? content : null;

    /// <summary>
    /// True when some transaction has left a checkpoint artifact visible and therefore
    /// may still be paused (Transition-Checkpoint-Protocol §3.8.1, ISM-W3). Non-emptiness of
    /// AdmittedContext-class — admitted observations whose content decoded and whose identity
    /// the artifact confirmed (§1.12.4) — is the in-flight rule, not stage state alone.
    /// </summary>
    public static bool AnyTransitionInFlight(Object4Adaptation adaptation) =>
        adaptation.AdmittedContext.Count > 0;

    /// <summary>
    /// True when any observation at the checkpoint loci carries an observation-incomplete
    /// acquisition status (AccessDenied / NotObservable) — the distinction ISM-W2 guards:
    /// such an observation establishes nothing about whether a checkpoint exists.
    /// </summary>
    public static bool ObservationIncomplete(Object4Adaptation adaptation) =>
        adaptation.Admitted.Concat(adaptation.Attempts).Concat(adaptation.UnmarkedResidue)
            .Any(o => o.Outcome is ObservationOutcome.Refused);
}
