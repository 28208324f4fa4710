using System.Text;
using System.Text.Json;
using Pelveza.InstallationModel;
using Pelveza.ProvenanceStore;
using System.Text.Json.Nodes;

namespace Pelveza.InstallationContinuation;

/// <summary>Length-prefixed provenance record identities for one transition's intent
/// and completion phases.</summary>
public static class Object1TransitionIdentity
{
    public const string IntentPhase = "intent";
    public const string CompletionPhase = "completion";

    private const string Prefix = "object1.";

    /// <summary>
    /// The phase is restricted to the two constants, and the id to ASCII letters, digits, '-', '.'
    /// and '_'. Otherwise encoding fails instead of producing an identity that might not decode.
    /// </summary>
    public static bool TryEncode(string transactionId, string phase, out string identity)
    {
        identity = string.Empty;
        if (phase is not (IntentPhase or CompletionPhase))
        {
            return false;
        }
        if (transactionId.Length == 0
            || !transactionId.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_'))
        {
            return false;
        }
        // For example, "tx-1" with phase "intent" gives "object1.6.intent.4.tx-1". Length prefixes
        // let the id itself contain dots without confusing the decoder.
        identity = $"{Prefix}{phase.Length}.{phase}.{transactionId.Length}.{transactionId}";
        return true;
    }

    public static bool TryDecode(string identity, out string transactionId, out string phase)
    {
        transactionId = phase = string.Empty;
        var rest = identity.AsSpan();
        if (!rest.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return false;
        }
        rest = rest[Prefix.Length..];
        if (!TakeLengthPrefixed(ref rest, out phase)
            || !rest.StartsWith(".", StringComparison.Ordinal))
        {
            return false;
        }
        rest = rest[1..];
        // Trailing characters after the declared id length make decoding fail, so each identity
        // decodes to exactly one pair.
        return TakeLengthPrefixed(ref rest, out transactionId) && rest.IsEmpty;
    }

    private static bool TakeLengthPrefixed(ref ReadOnlySpan<char> span, out string part)
    {
        part = string.Empty;
        var dot = span.IndexOf('.');
        // A zero, negative or non-numeric length, or a missing leading length, is rejected, so
        // empty parts never decode.
        if (dot <= 0 || !int.TryParse(span[..dot], out var length) || length <= 0)
        {
            return false;
        }
        span = span[(dot + 1)..];
        if (span.Length < length)
        {
            return false;
        }
        part = span[..length].ToString();
        span = span[length..];
        return true;
    }
}

/// <summary>Reads and replaces the carrier's ConnectionStrings:Authoritative coordinate.
/// The write goes to a sibling candidate, is flushed to disk, and then replaces the
/// carrier.</summary>
internal static class Object1CarrierWriter
{
    internal static string Commit(string carrierPath, TransitionCheckpoint checkpoint)
    {
        // Parsing fails on a carrier that is not JSON, and the operation throws before any file is
        // written.
        var root = JsonNode.Parse(File.ReadAllText(carrierPath))!.AsObject();
        var connectionStrings = root["ConnectionStrings"]?.AsObject()
            ?? throw new InvalidOperationException(
                "The carrier holds no ConnectionStrings section; it is not a carrier this transition may commit over.");
        connectionStrings["Authoritative"] = checkpoint.TargetValue;

        // The candidate sits beside the carrier so File.Replace stays on one volume. The disk
        // flush comes before the replace, so a crash leaves either the old carrier or the complete
        // new one.
        var candidatePath = carrierPath + ".candidate";
        using (var stream = new FileStream(candidatePath, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            var bytes = Encoding.UTF8.GetBytes(root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush(true);
        }
        // A null backup path means no copy of the prior carrier is kept; the admitted predecessor
        // lives in the checkpoint.
        File.Replace(candidatePath, carrierPath, null);
        // The returned coordinate is re-read from disk, so callers compare against what actually
        // landed.
        return ReadCoordinate(carrierPath);
    }

    internal static string ReadCoordinate(string carrierPath)
    {
        return JsonNode.Parse(File.ReadAllText(carrierPath))?["ConnectionStrings"]?["Authoritative"]?.GetValue<string>()
            ?? throw new InvalidOperationException("The carrier names no authoritative coordinate.");
    }
}

public sealed record Object1TransitionOutcome(
    Object1TransitionOutcomeKind Kind,
    string Detail);

/// <summary>
/// MA-E, slice 1: one committed object A→B authority transition that the checkpoint
/// ADMITTED. Every authority condition and every provenance record in this operation
/// descends from a checkpoint the store admitted.
///
/// <para>Preconditions: no environment bypass of the authoritative coordinate is set in
/// any scope, and the carrier still holds the admitted predecessor.</para>
///
/// <para>Continuation: the intent is recorded through the resumable attempt protocol
/// before the carrier is touched; the carrier's authoritative coordinate is then
/// replaced with the admitted target through a sibling candidate and a file replace,
/// and the completion is recorded the same way. Post-commit classification is total:
/// B with current provenance → committed; B without it, or A → resumable continuation
/// outstanding; anything else → requires recovery.</para>
/// </summary>
public sealed class Object1AuthorityTransitionOperation
{
    /// <summary>The resolution-source environment binding that must be absent: it is not
    /// cleared by this operation, and while it is set agreement with either coordinate is
    /// agreement with a source that will not be read.</summary>
    public const string EnvironmentBypass = "ConnectionStrings__Authoritative";

    /// <summary>The admitted transition's own provenance handle.</summary>
    public const string ArtifactRef = "object1/authoritative-coordinate";

    private readonly Pelveza.ProvenanceStore.Object8Store _store;
    private readonly CheckpointAdmissionStore _admissions;
    private readonly string _carrierPath;
    private readonly string _canonicalBindingReference;

    public Object1AuthorityTransitionOperation(
        string carrierPath,
        Pelveza.ProvenanceStore.Object8Store store,
        CheckpointAdmissionStore admissions,
        string canonicalBindingReference)
    {
        _carrierPath = carrierPath;
        _store = store;
        _admissions = admissions;
        _canonicalBindingReference = canonicalBindingReference;
    }

    public Object1TransitionOutcome Execute(string transactionId)
    {
        var checkpoint = _admissions.Read(transactionId);
        if (checkpoint is null)
        {
            return new(Object1TransitionOutcomeKind.RefusedPrecondition,
                $"no admitted checkpoint reconstructs for transaction '{transactionId}'; there is no remembered predecessor or target to fall back on.");
        }
        return ExecuteAdmitted(checkpoint);
    }

    /// <summary>One read pass over the options carrier + object provenance, classifying
    /// the transition's CURRENT state without mutation.</summary>
    public Object1TransitionOutcome Classify(string transactionId)
    {
        var checkpoint = _admissions.Read(transactionId);
        if (checkpoint is null)
        {
            return new(Object1TransitionOutcomeKind.RefusedPrecondition,
                $"no admitted checkpoint reconstructs for transaction '{transactionId}'.");
        }
        var coordinate = Object1CarrierWriter.ReadCoordinate(_carrierPath);
        // The transition is looked up by the raw transaction id as entry identity, not by the
        // encoded intent or completion identity.
        var transition = _store.ReadCommittedHistory().Entries.FirstOrDefault(
            e => e.EntryIdentity == transactionId);
        // Target is checked before predecessor, so if both values are equal the state classifies
        // by provenance alone.
        if (string.Equals(coordinate, checkpoint.TargetValue, StringComparison.Ordinal))
        {
            return transition is not null && transition.State == DerivedEntryState.Completed
                ? new(Object1TransitionOutcomeKind.Committed,
                    "the carrier holds the admitted target and the transition's provenance is complete.")
                : new(Object1TransitionOutcomeKind.ResumableContinuationOutstanding,
                    "authority is committed to the admitted target; the provenance continuation remains outstanding.");
        }
        if (string.Equals(coordinate, checkpoint.PredecessorValue, StringComparison.Ordinal))
        {
            return new(Object1TransitionOutcomeKind.ResumableContinuationOutstanding,
                "the carrier still holds the admitted predecessor; the transition has not committed authority.");
        }
        // Any third value is never resumed over, because overwriting it would discard a change
        // this checkpoint did not admit.
        return new(Object1TransitionOutcomeKind.RequiresRecovery,
            "the carrier holds a coordinate that is neither the admitted predecessor nor the admitted target while "
            + "this transition remains live; no resumption may overwrite or reinterpret it.");
    }

    private Object1TransitionOutcome ExecuteAdmitted(TransitionCheckpoint checkpoint)
    {
        // An environment bypass is refused before ANY write — the bypass would silently
        // resolve around whichever coordinate this transition commits.
        foreach (var scope in new[]
            { EnvironmentVariableTarget.Process, EnvironmentVariableTarget.User, EnvironmentVariableTarget.Machine })
        {
            string? bypass;
            // A scope that cannot be read, for example Machine without permission, is skipped
            // rather than refusing the transition.
            try { bypass = Environment.GetEnvironmentVariable(EnvironmentBypass, scope); }
            catch (Exception) { continue; }
            if (!string.IsNullOrWhiteSpace(bypass))
            {
                return new(Object1TransitionOutcomeKind.RefusedBypassPresent,
                    $"'{EnvironmentBypass}' is set in the {scope} scope. It is not cleared by this transition: "
                    + "the environment is corrected outside it, and agreement with either coordinate is not permission.");
            }
        }

        // The carrier must still hold the admitted predecessor before anything is recorded.
        if (!string.Equals(
                Object1CarrierWriter.ReadCoordinate(_carrierPath), checkpoint.PredecessorValue,
                StringComparison.Ordinal))
        {
            return new(Object1TransitionOutcomeKind.RefusedPrecondition,
                "the carrier holds a coordinate this checkpoint does not admit as its predecessor; the checkpoint "
                + "licenses one known transition, not arbitrary reconciliation.");
        }

        // Both identities are encoded up front, so an unrepresentable id is refused before the
        // intent or carrier is touched.
        if (!Object1TransitionIdentity.TryEncode(checkpoint.TransactionId, Object1TransitionIdentity.IntentPhase, out var intentIdentity)
            || !Object1TransitionIdentity.TryEncode(checkpoint.TransactionId, Object1TransitionIdentity.CompletionPhase, out var completionIdentity))
        {
            return new(Object1TransitionOutcomeKind.RefusedPrecondition,
                "the transition identity is not representable as provenance record identities.");
        }

        var intent = ProvenanceAppend.Intent(
            appendId: intentIdentity,
            entryIdentity: checkpoint.TransactionId,
            artifactRef: Object1AuthorityTransitionOperation.ArtifactRef,
            category: ProvenanceCategory.PelvezaCreated,
            disposition: RecordedDisposition.InstallationOwned,
            admittedTransitionId: checkpoint.TransactionId,
            lineage: LineageAssociation.Binding(_canonicalBindingReference),
            commitment: EntryCommitment.InterruptedTail);

        // Phase 1: record the intent through the resumable attempt protocol.
        var attempt = _store.ResumeAttempt(intent);
        // Only NeverClaimed needs a fresh append. AlreadyCommitted and CommittedByResume
        // mean an earlier run already recorded the intent, which makes re-running after a crash
        // safe.
        switch (attempt.Kind)
        {
            case AttemptResumptionKind.NeverClaimed:
                CommitAppend(intent);
                break;
            case AttemptResumptionKind.AlreadyCommitted:
            case AttemptResumptionKind.CommittedByResume:
                break;
            default:
                return new(Object1TransitionOutcomeKind.RequiresRecovery,
                    $"the transition's provenance intent cannot be continued: {attempt.Kind} — {attempt.Detail}");
        }

        // Phase 2: authority mutation — the coordinate replace in the carrier.
        var written = Object1CarrierWriter.Commit(_carrierPath, checkpoint);
        if (!string.Equals(written, checkpoint.TargetValue, StringComparison.Ordinal))
        {
            return new(Object1TransitionOutcomeKind.RequiresRecovery,
                "the carrier does not read as the admitted target after the commit; authority is not claimed from a return value.");
        }

        // Phase 3: provenance completion; authority is already committed.
        var completionAppend = ProvenanceAppend.Completion(
            completionIdentity, checkpoint.TransactionId, EntryCommitment.InterruptedTail);
        var completion = _store.ResumeAttempt(completionAppend);
        switch (completion.Kind)
        {
            case AttemptResumptionKind.NeverClaimed:
                CommitAppend(completionAppend);
                break;
            case AttemptResumptionKind.AlreadyCommitted:
            case AttemptResumptionKind.CommittedByResume:
                break;
            default:
                // A failure after the carrier write is reported as resumable, not recovery,
                // because authority already moved and the predecessor is not restored.
                return new(Object1TransitionOutcomeKind.ResumableContinuationOutstanding,
                    $"authority is committed to the target; the provenance completion remains outstanding ({completion.Kind}). A is not restored.");
        }

        // The final outcome comes from a fresh read pass, not from the steps above, so it matches
        // what a later Classify call would report.
        return Classify(checkpoint.TransactionId);
    }

    private void CommitAppend(ProvenanceAppend append)
    {
        // The append runs in a fixed order: write and finalize, then seal, then commit.
        var attempt = _store.BeginAppend(append);
        attempt.WriteAndFinalize();
        attempt.Seal();
        attempt.Commit();
    }
}
