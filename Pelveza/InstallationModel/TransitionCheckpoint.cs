namespace Pelveza.InstallationModel;

/// <summary>
/// The dependency-neutral transition-checkpoint record (Section 6.14): identity, the
/// predecessor value, the authorized target value, and the list of
/// affected objects. The record is agnostic about <em>what</em> its values denote — the
/// checkpointed transition kind (Message Binding vs. hostname coupling) supplies that
/// meaning, and consumers must not infer objects outside the list. The architecture
/// deliberately fixes no on-disk or in-database serialization, so the durable checkpoint
/// encoding is an owned extension boundary, not frozen semantics.
/// </summary>
public sealed record TransitionCheckpoint(
    string TransactionId,
    string PredecessorValue,
    string TargetValue,
    IReadOnlyList<InstallationObjectId> AffectedObjects);
