using Pelveza.InstallationModel;

namespace Pelveza.InstallationContinuation;

/// <summary>The discovery kinds of a post-commit evidence classification — observed results of
/// reading pre-commit state, never handed back for another component to write against.</summary>
public enum CheckpointAdmissionKind
{
    /// <summary>The live pre-commit checkpoint was admitted as the current same-line active
    /// checkpoint: it was read exactly as written, it named this transaction, and it is the
    /// most recent provisioned record for this target on the transition line.</summary>
    Admitted,

    /// <summary>A checkpoint for this transaction and target is already admitted as active:
    /// the shard is the live checkpoint. No write.</summary>
    AlreadyAdmitted,

    /// <summary>The exact transaction-plus-target key is spent before any name/target equality
    /// check: a prior transition consumed this sequence position, and any occurrence trace at
    /// the same key is forensic, not current (k42 item 3). Outstanding the displaced same-line
    /// checkpoint (which never became current). No write.</summary>
    RefusedTransactionSpent,

    /// <summary>A checkpoint record exists at the exact key but differs from the offered
    /// envelope's own encoding (a byte scan, isomorphic by the write-once record): an edit, a
    /// re-sign, or a different write in transactional clothing. The contradiction is not
    /// narrowed, deleted, or reinterpreted. No write; the altered checkpoint remains evidence.</summary>
    RefusedContradiction,

    /// <summary>Malformed wire or Protected Host channel material. No write.</summary>
    RefusedMalformed,
}

/// <summary>The result of one admission: its kind, the admitted checkpoint as read back (when one
/// reconstructs), and an account of what was found.</summary>
public sealed record CheckpointAdmissionResult(
    CheckpointAdmissionKind Kind,
    TransitionCheckpoint? Checkpoint,
    string Detail);

/// <summary>The file name of a transaction's checkpoint: the hex of its UTF-8 identity and the
/// checkpoint extension, the encoding Object4CheckpointProbe decodes.</summary>
public static class CheckpointFileIdentity
{
    public static string Encode(string transactionId) =>
        Convert.ToHexStringLower(System.Text.Encoding.UTF8.GetBytes(transactionId)) + Pelveza.InstallationProbes.Object4CheckpointProbe.Extension;
}
