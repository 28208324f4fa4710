/*
 * Exercises the installation subsystems against a temporary directory that each test instance
 * creates and Dispose deletes: the provenance ledger's append steps and derived history, disposal
 * planning and execution, checkpoint admission, reference-point anchoring, and the disposal
 * bridge's exit codes. Ledger and Checkpoints fall back to building their stores over hand-made
 * namespaces when Establish throws, so the tests also run off NTFS. Append drives one attempt
 * through every step in the order the ledger accepts. The two ledger tests and the bridge test
 * write record files, checkpoint files and a manifest straight to disk, so what they check is read
 * back from the files.
 */
using System.Reflection;
using Pelveza.Anchoring;
using Pelveza.Establishment;
using Pelveza.Establishment.MachineObservation;
using Pelveza.InstallationContinuation;
using Pelveza.InstallationModel;
using Pelveza.InstallationProbes;
using Pelveza.ProvenanceStore;
using Xunit;

namespace Pelveza.Tests;

public sealed class InstallationTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets its own root and sees no
    /// other test's records.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("installation-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    // Establish is NTFS work. Elsewhere the store is opened for append over the two namespaces
    // Establish would create.
    private Object8Store Ledger()
    {
        try { return Object8Store.Establish(_root, []); }
        catch (ProvenanceStoreException)
        {
            Directory.CreateDirectory(Path.Combine(_root, "attempts"));
            Directory.CreateDirectory(Path.Combine(_root, "committed"));
            return Object8Store.OpenForAppend(_root, []);
        }
    }

    /// <summary>
    /// The order is required: the second test shows that Seal and Commit throw on an attempt whose
    /// record has not yet been written and finalized.
    /// </summary>
    private static void Append(Object8Store store, ProvenanceAppend append)
    {
        var attempt = store.BeginAppend(append);
        attempt.WriteAndFinalize();
        attempt.Seal();
        attempt.Commit();
    }

    /// <summary>
    /// Every intent names the same artifact, category, disposition and transaction; only the append
    /// identity and the entry identity vary, and a completion finds its intent through the entry
    /// identity.
    /// </summary>
    private static ProvenanceAppend Intent(string appendId, string entry) => ProvenanceAppend.Intent(
        appendId, entry, "machine-trust:LocalMachine/My/AB12", ProvenanceCategory.PelvezaCreated,
        RecordedDisposition.InstallationOwned, "tx-1", LineageAssociation.Establishment("tx-1"));

    [Fact]
    public void The_ledger_reads_an_appended_intent_and_its_completion_back_as_committed_history()
    {
        var store = Ledger();
        Append(store, Intent("i-1", "e-1"));
        Append(store, ProvenanceAppend.Completion("c-1", "e-1"));

        // History is read through a fresh observation opening of the same root, so it is derived
        // from the committed files and not from the append handle.
        var history = Object8Store.OpenForObservation(_root).ReadCommittedHistory();
        var entry = Assert.Single(history.Entries);
        // Intent i-1 and completion c-1 both name entry e-1, so they fold into one entry in the
        // Completed state.
        Assert.Equal(("e-1", DerivedEntryState.Completed), (entry.EntryIdentity, entry.State));
        Assert.Equal("machine-trust:LocalMachine/My/AB12", entry.ArtifactRef);
        Assert.Empty(history.Violations);
    }

    [Fact]
    public void The_ledger_refuses_out_of_order_steps_a_spent_identity_and_damaged_records()
    {
        var store = Ledger();
        var attempt = store.BeginAppend(Intent("i-1", "e-1"));
        Assert.Throws<ProvenanceStoreException>(attempt.Seal);
        Assert.Throws<ProvenanceStoreException>(attempt.Commit);
        // Identity i-1 counts as spent although its attempt was never committed, so beginning it
        // again throws.
        Assert.Throws<ProvenanceStoreException>(() => store.BeginAppend(Intent("i-1", "e-1")));

        // A record whose bytes are damaged, one that names another identity, and a completion
        // without its intent derive nothing.
        var committed = Path.Combine(_root, "committed");
        // Only the first 20 bytes of a serialized record are kept, so this file cannot be parsed
        // as a whole record.
        File.WriteAllBytes(Path.Combine(committed, "i-2.record"), RecordGrammar.Serialize(Intent("i-2", "e-2"))[..20]);
        // The file is named i-3 but holds a well-formed record whose append identity is i-9.
        File.WriteAllBytes(Path.Combine(committed, "i-3.record"), RecordGrammar.Serialize(Intent("i-9", "e-3")));
        Append(store, ProvenanceAppend.Completion("c-4", "e-4"));

        var observation = store.Observe();
        // Only the two hand-written files count as malformed; the completion c-4 went through
        // Append and is well formed.
        Assert.Equal(2, observation.CommittedChildren.Count(c => c.Outcome == ObservationOutcome.Malformed));
        var history = store.ReadCommittedHistory();
        // Nothing derives an entry: both hand-written records are malformed, c-4 has no intent,
        // and the i-1 attempt never committed.
        Assert.Empty(history.Entries);
        Assert.Contains(history.Violations, v => v.Description.Contains("'c-4' references no committed intent"));
    }

    /// <summary>
    /// Every artifact handed to the planner is present and ordinary, so the planner's choices rest
    /// on the provenance entries alone.
    /// </summary>
    private static ObservedArtifact File_(string path) => new(path, Present: true, ArtifactClass.Ordinary);

    [Fact]
    public void Disposal_removes_what_the_authority_permits_and_keeps_what_it_refuses()
    {
        var scope = Directory.CreateDirectory(Path.Combine(_root, "app")).FullName;
        string owned = Path.Combine(scope, "owned.dll"), supplied = Path.Combine(scope, "supplied.pfx"),
            preserved = Path.Combine(scope, "preserved.db"), unknown = Path.Combine(scope, "unknown.txt"),
            stale = Path.Combine(scope, "stale.dll"), container = Path.Combine(scope, "runtimes"),
            member = Path.Combine(container, "member.dll");
        Directory.CreateDirectory(container);
        foreach (var path in new[] { owned, supplied, preserved, unknown, stale, member }) File.WriteAllText(path, "x");
        // Every entry is Completed, so only the category and the disposition differ between
        // artifacts.
        ProvenanceEntry Entry(string path, ProvenanceCategory category, RecordedDisposition disposition) =>
            new(path, category, ProvenanceEntryState.Completed, disposition);

        // The container's owned member comes first in plan order; the container follows it.
        var plan = DisposalPlanner.Plan(scope, [File_(owned), File_(supplied), File_(preserved), File_(unknown), File_(stale),
                File_(member), File_(container)],
            [
                Entry(member, ProvenanceCategory.PelvezaCreated, RecordedDisposition.InstallationOwned),
                Entry(container, ProvenanceCategory.PelvezaCreated, RecordedDisposition.InstallationOwned),
                Entry(owned, ProvenanceCategory.PelvezaCreated, RecordedDisposition.InstallationOwned),
                Entry(supplied, ProvenanceCategory.ExternallySupplied, RecordedDisposition.InstallationOwned),
                Entry(preserved, ProvenanceCategory.PelvezaCreated, RecordedDisposition.Preserve),
                Entry(stale, ProvenanceCategory.PelvezaCreated, RecordedDisposition.InstallationOwned),
            ], transitionInFlight: false);
        // The authorization is taken over the plan before stale.dll is changed, so the later
        // change makes it out of date for that path.
        var authorization = DisposalPlanner.Authorize(plan);
        // Changed after it was authorized: a stale authorization is no permission.
        File.AppendAllText(stale, "changed");
        // Keying by path assumes one result per artifact; a second result for the same path would
        // make ToDictionary throw.
        var results = DisposalExecutor.Execute(plan, authorization).ToDictionary(r => r.Path, r => r.Kind);

        Assert.Equal(DisposalResultKind.RemovedAsAuthorized, results[owned]);
        Assert.False(File.Exists(owned));
        Assert.Equal(DisposalResultKind.RemovedAsAuthorized, results[container]);
        // The directory can only be gone if member.dll was removed before it, which the plan order
        // allows.
        Assert.False(Directory.Exists(container));
        Assert.Equal(DisposalResultKind.RefusedBeforeMutation, results[stale]);
        Assert.All(new[] { supplied, preserved, unknown, stale }, path => Assert.True(File.Exists(path)));
        // supplied.pfx is externally supplied, preserved.db is marked Preserve and unknown.txt has
        // no entry, so none of them may be removed.
        Assert.DoesNotContain(DisposalResultKind.RemovedAsAuthorized, new[] { results[supplied], results[preserved], results[unknown] });
    }

    // Establish admits only a fixed NTFS volume; elsewhere the store is made over the two
    // namespaces Establish would create, through its own constructor.
    private CheckpointAdmissionStore Checkpoints()
    {
        var root = Path.Combine(_root, "checkpoints");
        try { return CheckpointAdmissionStore.Establish(root); }
        catch (InvalidOperationException)
        {
            Directory.CreateDirectory(Path.Combine(root, "attempts"));
            Directory.CreateDirectory(Path.Combine(root, "active"));
            // The non-public instance constructor taking the root path is found by reflection; if
            // its signature changes, the null-forgiving operator lets this fail with a
            // NullReferenceException.
            return (CheckpointAdmissionStore)typeof(CheckpointAdmissionStore)
                .GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance, [typeof(string)])!.Invoke([root]);
        }
    }

    [Fact]
    public void A_checkpoint_admitted_once_is_found_again_and_never_replaced()
    {
        var store = Checkpoints();
        var checkpoint = new TransitionCheckpoint("tx-7", "Host=a;Database=one", "Host=a;Database=two",
            [InstallationObjectId.DatabaseCoordinates]);

        // The first admission for tx-7 is stored, and an identical second one returns
        // AlreadyAdmitted with the stored checkpoint and no new write.
        Assert.Equal(CheckpointAdmissionKind.Admitted, store.Admit(checkpoint).Kind);
        var again = store.Admit(checkpoint);
        Assert.Equal(CheckpointAdmissionKind.AlreadyAdmitted, again.Kind);
        Assert.Equal(checkpoint.TargetValue, again.Checkpoint!.TargetValue);
        Assert.Equal(checkpoint.PredecessorValue, store.Read("tx-7")!.PredecessorValue);
        Assert.Equal(CheckpointAdmissionKind.RefusedContradiction,
            store.Admit(checkpoint with { TargetValue = "Host=b;Database=three" }).Kind);
        Assert.Equal("Host=a;Database=two", store.Read("tx-7")!.TargetValue);

        // The establishment reads it as in flight, also beside a checkpoint whose id is no text.
        var root = Path.Combine(_root, "checkpoints");
        // The file name is the lowercase hex of the identifier's UTF-8 bytes plus the probe's
        // extension, while its content carries a number where a text id would be.
        File.WriteAllText(Path.Combine(root, "active", Convert.ToHexStringLower("tx-8"u8) + Object4CheckpointProbe.Extension),
            """{"transactionId": 8}""");
        Assert.Equal(TransitionInFlightFinding.InFlight, new CheckpointTransitionView(root).Observe());
    }

    [Fact]
    public void Anchoring_records_a_reference_point_that_reads_back_after_reopening()
    {
        var journal = Path.Combine(_root, "anchors.jsonl");
        var consumer = AnchorConsumer.Of("evidence-ledger");
        var at = new DateTimeOffset(2030, 5, 1, 12, 0, 0, TimeSpan.Zero);
        // The first store is disposed at the end of this block, before the journal is opened a
        // second time.
        using (var store = FileReferencePointStore.Open(journal))
        {
            var outcome = new AnchoringOperation(store).Perform(consumer, "record 1"u8, at);
            Assert.Null(outcome.Failure);
        }

        using var reopened = FileReferencePointStore.Open(journal);
        var point = Assert.Single(reopened.For(consumer));
        // The first point recorded for a consumer carries sequence 1 and the exact time passed to
        // Perform.
        Assert.Equal((1L, at), (point.Sequence, point.EstablishedAt));
        Assert.True(point.Reference.Equals(Sha256Reference.Over("record 1"u8)));
        // Points are kept per consumer, so a consumer that never anchored reads back none.
        Assert.Empty(reopened.For(AnchorConsumer.Of("other")));
    }

    /// <summary>
    /// The bridge assembly is loaded by name and its entry point invoked with the argument array as
    /// its one parameter; the cast needs an entry point that returns int.
    /// </summary>
    private static int DisposalBridge(params string[] args) =>
        (int)Assembly.Load("Pelveza.DisposalBridge").EntryPoint!.Invoke(null, [args])!;

    [Fact]
    public void The_disposal_bridge_removes_owned_entries_and_stops_with_2_or_3()
    {
        var scope = Directory.CreateDirectory(Path.Combine(_root, "scope")).FullName;
        // The provenance directory is created first; its parent is the machine-state root handed
        // to the bridge.
        var state = Directory.CreateDirectory(Path.Combine(_root, "state", "provenance")).Parent!.FullName;
        File.WriteAllText(Path.Combine(scope, "created.dll"), "x");
        File.WriteAllText(Path.Combine(scope, "notes.txt"), "x");
        // Only created.dll is listed, as PelvezaCreated; notes.txt has no manifest line.
        File.WriteAllText(Path.Combine(state, "provenance", "installation-manifest.tsv"), "created.dll\tPelvezaCreated\n");

        // With only a scope and no machine state, the bridge stops with 3.
        Assert.Equal(3, DisposalBridge("--scope", scope));
        var active = Directory.CreateDirectory(Path.Combine(state, "checkpoints", "active")).FullName;
        File.WriteAllText(Path.Combine(active, "live.checkpoint.json"), "{}");
        // A checkpoint file in the active namespace makes the bridge stop with 2, and created.dll
        // is left in place.
        Assert.Equal(2, DisposalBridge("--scope", scope, "--machine-state", state));
        Assert.True(File.Exists(Path.Combine(scope, "created.dll")));

        File.Delete(Path.Combine(active, "live.checkpoint.json"));
        // Once the checkpoint is gone it exits 0, removing the listed file and keeping the
        // unlisted one.
        Assert.Equal(0, DisposalBridge("--scope", scope, "--machine-state", state));
        Assert.False(File.Exists(Path.Combine(scope, "created.dll")));
        Assert.True(File.Exists(Path.Combine(scope, "notes.txt")));
    }
}
