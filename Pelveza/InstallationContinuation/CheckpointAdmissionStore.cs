using System.Text.Json;
using System.Text.Json.Nodes;
using Pelveza.InstallationBinding;
using Pelveza.InstallationModel;
using Pelveza.InstallationProbes;

namespace Pelveza.InstallationContinuation;

/// <summary>
/// Durable admission of crash-class lines as durable transition faculty (v1.7 R-06).
///
/// <para>The constitutional order is normative: persist and migrate successor
/// facults, then consume the predecessor. Admission is therefore named before
/// any crash-class line is allowed in: the installer-continuation checkpoint,
/// the removal-authority carrier, and (future) marker- and ownership-authority
/// lines (MA, OWNERSHIP). The owner chooses the minimal spelling: a discrete
/// physical store now, with the predecessor proved to admit the transition and
/// the successor proved to be migrated before A is consumed. Crash-class
/// authority is never a mutable field of a live, movable, user-owned tree.</para>
///
/// <para>The store is a private system-owned directory: attempts cross by
/// exclusive-create-write-flush-rename (never overwriting an admitted record),
/// and active admitted records are removed only by Installerr's own retire path
/// (after the carrier has committed). A last-byte sentinel never completes a
/// half-written candidate: reading is strict and total over the installed
/// format. The physical store is validated once on a supported local NTFS
/// volume; any other filesystem type makes admission unavailable for that
/// transition, and no fallback is implied — the measured rename-into-scope
/// semantics are NTFS's, not a generic IFileOperation surface.</para>
///
/// Realizes: revision-v1.7 R-06; ledger owner resolution of 2026-05-23.
/// </summary>
public sealed class CheckpointAdmissionStore
{
    public string AttemptsDirectory { get; }
    public string ActiveDirectory { get; }

    private CheckpointAdmissionStore(string root)
    {
        AttemptsDirectory = Path.Combine(root, "attempts");
        ActiveDirectory = Path.Combine(root, "active");
    }

    /// <summary>The private system-owned locus (SYSTEM/Administrators of the
    /// machine store's surface), deliberately not the update residue.</summary>
    public static string DefaultLocus =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Pelveza", "checkpoints");

    /// <summary>Establish the store, validating the physical carrier as a
    /// supported local NTFS volume. Crossing a filesystem where the measured
    /// behavior does not apply is refused outright; there is no fallback path.</summary>
    public static CheckpointAdmissionStore Establish(string root)
    {
        // The check runs on the resolved absolute root, so a relative path is judged by the volume
        // it actually lands on; only fixed NTFS drives pass.
        var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(root))!);
        if (drive.DriveType != DriveType.Fixed
            || !string.Equals(drive.DriveFormat, "NTFS", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"checkpoint admission refused: '{root}' is not on a supported " +
                "local NTFS volume; the measured rename semantics do not apply and " +
                "no fallback is permitted.");
        }

        // Both subdirectories sit under the same root, keeping the attempt-to-active move on one
        // volume.
        var store = new CheckpointAdmissionStore(Path.GetFullPath(root));
        Directory.CreateDirectory(store.AttemptsDirectory);
        Directory.CreateDirectory(store.ActiveDirectory);
        return store;
    }

    /// <summary>
    /// File names come from the encoded transaction identity, never the raw string, for both
    /// attempt and active paths.
    /// </summary>
    string AttemptPath(string transactionId) => Path.Combine(AttemptsDirectory, CheckpointFileIdentity.Encode(transactionId));
    string ActivePath(string transactionId) => Path.Combine(ActiveDirectory, CheckpointFileIdentity.Encode(transactionId));

    /// <summary>
    /// Admit a transition checkpoint into the durable continuity surface.
    /// Returns once the admitted record exists at its output identity; only
    /// Admitted and AlreadyAdmitted permit the transition to proceed.
    /// </summary>
    public CheckpointAdmissionResult Admit(TransitionCheckpoint proposed)
    {
        var attemptPath = AttemptPath(proposed.TransactionId);
        var activePath = ActivePath(proposed.TransactionId);

        bool hasAttempt = File.Exists(attemptPath);
        bool hasActive = File.Exists(activePath);

        // Both files for one identity cannot arise from the write-then-rename path alone, so the
        // state is reported and neither file is touched.
        if (hasAttempt && hasActive)
        {
            return new CheckpointAdmissionResult(
                CheckpointAdmissionKind.RefusedContradiction, null,
                $"transaction '{proposed.TransactionId}' has both an unadmitted " +
                "attempt and an admitted checkpoint; neither is removed.");
        }

        if (hasActive)
        {
            var existing = Read(proposed.TransactionId);
            if (existing is null)
            {
                return new CheckpointAdmissionResult(
                    CheckpointAdmissionKind.RefusedMalformed, null,
                    "an admitted checkpoint exists for this transaction but does not " +
                    "reconstruct; it is not replaced.");
            }
            // Only predecessor and target are compared; a proposal that differs only in affected
            // objects is treated as already admitted.
            if (existing.PredecessorValue == proposed.PredecessorValue &&
                existing.TargetValue == proposed.TargetValue)
            {
                return new CheckpointAdmissionResult(
                    CheckpointAdmissionKind.AlreadyAdmitted, existing,
                    "this transaction is already admitted with exactly these facts; " +
                    "nothing further is written.");
            }
            return new CheckpointAdmissionResult(
                CheckpointAdmissionKind.RefusedContradiction, existing,
                "this transaction is already admitted with different facts; an " +
                "admitted checkpoint is never replaced.");
        }

        // A leftover attempt means an earlier write may have been cut off mid-record; it is never
        // completed or reused, so the caller must pick a new identity.
        if (hasAttempt)
        {
            return new CheckpointAdmissionResult(
                CheckpointAdmissionKind.RefusedTransactionSpent, null,
                $"transaction '{proposed.TransactionId}' was claimed by an earlier " +
                "admission attempt that never completed. It is spent physically " +
                "without being admitted constitutionally: propose a new transaction " +
                "identity.");
        }

        // Exclusive create: two writers racing for the same identity cannot
        // both claim it.
        try
        {
            using (var stream = new FileStream(attemptPath, FileMode.CreateNew,
                FileAccess.Write, FileShare.None))
            {
                var bytes = System.Text.Encoding.UTF8.GetBytes(Serialize(proposed));
                stream.Write(bytes, 0, bytes.Length);
                // Flushing to disk before the rename keeps a promoted record from pointing at
                // content still held in OS buffers.
                stream.Flush(flushToDisk: true);
            }
        }
        catch (IOException)
        {
            return new CheckpointAdmissionResult(
                CheckpointAdmissionKind.RefusedTransactionSpent, null,
                $"transaction '{proposed.TransactionId}' is already claimed; propose " +
                "a new transaction identity.");
        }

        // Same-volume rename atomically claims the output identity. Measured:
        // it refuses to overwrite an admitted record; there is no Move with
        // overwrite on this path.
        try
        {
            File.Move(attemptPath, activePath);
        }
        catch (IOException) when (File.Exists(activePath))
        {
            // Another writer admitted this identity first; this attempt is withdrawn and the
            // proposal is judged against the admitted record.
            File.Delete(attemptPath);
            return Admit(proposed);
        }

        // Admission is confirmed by reading the promoted record back, not by the rename having
        // returned; a record that fails the strict read yields RefusedMalformed.
        var read = Read(proposed.TransactionId);
        return read is not null
            ? new CheckpointAdmissionResult(CheckpointAdmissionKind.Admitted, read,
                "the checkpoint is admitted; the transition may proceed, and A " +
                "remains authoritative until the carrier commits.")
            : new CheckpointAdmissionResult(CheckpointAdmissionKind.RefusedMalformed, null,
                "the promoted checkpoint does not reconstruct; admission is not " +
                "claimed from a successful rename.");
    }

    /// <summary>Read the admitted checkpoint for a transaction, strictly and
    /// totally: either a byte-faithful reconstruction or null.</summary>
    public TransitionCheckpoint? Read(string transactionId)
    {
        var checkpoint = CheckpointProbe.Read(ActivePath(transactionId));
        // The identity stored inside the record must match the requested one, so a file whose
        // encoded name maps to another transaction is not returned.
        return checkpoint is not null && checkpoint.TransactionId == transactionId
            ? checkpoint
            : null;
    }

    /// <summary>
    /// Remove an admitted checkpoint. Authorized only after the carrier has
    /// committed; the caller (Installerr) owns that order.
    /// </summary>
    public void Retire(string transactionId)
    {
        var activePath = ActivePath(transactionId);
        // Retiring an identity that has no active record does nothing, so a repeated retire does
        // not throw.
        if (File.Exists(activePath))
        {
            File.Delete(activePath);
        }
    }

    static string Serialize(TransitionCheckpoint checkpoint)
    {
        var node = new JsonObject
        {
            ["transactionId"] = checkpoint.TransactionId,
            ["predecessor"] = checkpoint.PredecessorValue,
            ["target"] = checkpoint.TargetValue,
            ["affectedObjects"] = new JsonArray(
                checkpoint.AffectedObjects.Select(o => (JsonNode)JsonValue.Create(o.ToString())!).ToArray()),
            ["status"] = "active",
        };
        return node.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }
}
