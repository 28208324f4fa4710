/*
 * Keeps provenance records as files under one root with two namespaces, "attempts" and
 * "committed". An append claims its identity by creating an attempt file exclusively, writes and
 * flushes the serialized record into it, seals it with deny rules (or by clearing write bits off
 * Windows), and then renames it into the committed namespace, where an existing record is never
 * replaced. ResumeAttempt carries an interrupted attempt through the same seal-and-move steps
 * under the same identity. Observe classifies everything under the root, and ReadCommittedHistory
 * derives history only from committed children that parse. Retire removes the deny rules and
 * deletes the root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Pelveza.InstallationModel;


namespace Pelveza.ProvenanceStore;

/// <summary>
/// An instance holds only its root and its seal principals; those principals feed both the
/// committed-directory delete deny and the per-file seal denies, so Retire must run on an instance
/// carrying the same principals to undo them.
/// </summary>
public sealed class Object8Store
{
    /// <summary>
    /// An identity must start with a letter or digit and then use only letters, digits, '.', '_' or
    /// '-'; "a-1.b" matches, while ".x", "a/b" and the empty string do not, so an identity never
    /// carries a path separator into Path.Combine.
    /// </summary>
    static readonly Regex SafeIdentity = new("^[A-Za-z0-9][A-Za-z0-9._-]*$",
        RegexOptions.Compiled);
    /// <summary>
    /// CreateFiles has the same value as WriteData, so this set denies writing the file's data;
    /// IsSealed recognises a seal by a Deny rule containing that bit.
    /// </summary>
    static readonly FileSystemRights SealDenied =
        FileSystemRights.CreateFiles | FileSystemRights.AppendData |
        FileSystemRights.WriteExtendedAttributes | FileSystemRights.WriteAttributes |
        FileSystemRights.Delete;
    /// <summary>
    /// Empty for observation instances, so on Windows Seal, WithholdCommittedDeleteChild and Retire
    /// add or remove no rules through such an instance.
    /// </summary>
    readonly IReadOnlyList<string> _sealPrincipals;

    static readonly UnixFileMode UnixWriteBits = UnixFileMode.UserWrite | UnixFileMode.GroupWrite | UnixFileMode.OtherWrite;
    /// <summary>
    /// The default EnumerationOptions skip inaccessible entries; turning that off makes an
    /// unreadable directory throw UnauthorizedAccessException, which Observe reports as Refused
    /// instead of a silently shorter listing.
    /// </summary>
    static readonly EnumerationOptions Observable =
        new() { IgnoreInaccessible = false };

    public string Root { get; }
    /// <summary>
    /// Observe compares enumerated root entries against these strings, which works because Root is
    /// a full path and enumeration returns entries combined from that same Root.
    /// </summary>
    public string AttemptsDirectory => Path.Combine(Root, "attempts");
    public string CommittedDirectory => Path.Combine(Root, "committed");

    private Object8Store(string root, IReadOnlyList<string> sealPrincipals)
    {
        Root = root;
        _sealPrincipals = sealPrincipals;
    }

    public static string DefaultLocus => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Pelveza", "provenance");

    /// <summary>
    /// Observation needs no seal principals: Observe and ReadCommittedHistory only read.
    /// </summary>
    public static Object8Store OpenForObservation(string root) =>
        new(Path.GetFullPath(root), Array.Empty<string>());

    /// <summary>
    /// Creates no directories and sets no rules; BeginAppend relies on an earlier Establish or
    /// EstablishProtected having created the namespaces.
    /// </summary>
    public static Object8Store OpenForAppend(string root,
        IReadOnlyList<string> sealPrincipals) =>
        new(Path.GetFullPath(root), sealPrincipals);

    /// <summary>
    /// Establishes the store at <paramref name="root"/>, approving ONLY local
    /// fixed NTFS storage. It then creates the attempts and committed
    /// namespaces and denies child deletion in the committed namespace to the
    /// seal principals. Returns the opened instance.
    /// </summary>
    public static Object8Store Establish(string root,
        IReadOnlyList<string>? sealPrincipals = null)
    {
        // The volume is taken from the root of the full path, so a relative root is judged by the
        // drive it resolves to; anything but a fixed NTFS volume throws before any directory is
        // created.
        var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(root))!);
        if (drive.DriveType != DriveType.Fixed ||
            !string.Equals(drive.DriveFormat, "NTFS", StringComparison.OrdinalIgnoreCase))
            throw new ProvenanceStoreException(
                $"Object 8 establishment refused: '{root}' is not on a supported local " +
                $"NTFS volume ({drive.DriveType}/{drive.DriveFormat}). The measured rename and " +
                "ACL protocol applies to that topology only; no fallback is permitted.");

        // With no principals given, the current Windows account becomes the sole seal principal.
        var instance = new Object8Store(Path.GetFullPath(root),
            sealPrincipals ?? new[] { WindowsIdentity.GetCurrent().Name! });
        Directory.CreateDirectory(instance.AttemptsDirectory);
        Directory.CreateDirectory(instance.CommittedDirectory);
        // Runs after both directories exist, because it reads and rewrites the committed
        // directory's access list.
        instance.WithholdCommittedDeleteChild();
        return instance;
    }

    /// <summary>
    /// Establishes the container with protected access rules: LocalSystem and
    /// Administrators hold full control, the writer principals hold the rights
    /// granted for each namespace, and the optional reader principals may read
    /// and execute.
    /// </summary>
    public static Object8Store EstablishProtected(
        string root,
        IReadOnlyList<string> writerPrincipals,
        IReadOnlyList<string>? readerPrincipals = null)
    {
        ArgumentNullException.ThrowIfNull(writerPrincipals);
        IReadOnlyList<string> readers = readerPrincipals ?? Array.Empty<string>();
        var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(root))!);
        if (drive.DriveType != DriveType.Fixed ||
            !string.Equals(drive.DriveFormat, "NTFS", StringComparison.OrdinalIgnoreCase))
            throw new ProvenanceStoreException(
                $"Object 8 protected establishment refused: '{root}' is not on a supported local NTFS volume " +
                $"({drive.DriveType}/{drive.DriveFormat}).");

        // The writer principals double as the seal principals, so the accounts that create records
        // are the ones denied changing them after sealing.
        var instance = new Object8Store(Path.GetFullPath(root), writerPrincipals);
        Directory.CreateDirectory(instance.AttemptsDirectory);
        Directory.CreateDirectory(instance.CommittedDirectory);
        // Writers get only ReadAndExecute on the root itself; their create rights are granted per
        // namespace below.
        ProtectDirectory(instance.Root, writerPrincipals,
            FileSystemRights.ReadAndExecute, readers);
        // The attempts namespace includes child deletion, the right a rename out of this directory
        // needs; the committed grants that follow leave it out, along with write-data and
        // attribute writes.
        ProtectDirectory(instance.AttemptsDirectory, writerPrincipals,
            FileSystemRights.ListDirectory | FileSystemRights.CreateFiles |
            FileSystemRights.AppendData | FileSystemRights.ReadExtendedAttributes |
            FileSystemRights.WriteExtendedAttributes | FileSystemRights.ExecuteFile |
            FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.ReadAttributes |
            FileSystemRights.WriteAttributes | FileSystemRights.ReadPermissions, readers);
        ProtectDirectory(instance.CommittedDirectory, writerPrincipals,
            FileSystemRights.ListDirectory | FileSystemRights.CreateFiles |
            FileSystemRights.ReadExtendedAttributes | FileSystemRights.ExecuteFile |
            FileSystemRights.ReadAttributes | FileSystemRights.ReadPermissions, readers);
        // The delete deny goes on after the grants are in place, adding to the rule set
        // ProtectDirectory left.
        instance.WithholdCommittedDeleteChild();
        return instance;
    }

    /// <summary>
    /// Each writer is granted writerRights and each reader ReadAndExecute, handed over as one
    /// sequence of grants.
    /// </summary>
    private static void ProtectDirectory(
        string dir, IReadOnlyList<string> writers,
        FileSystemRights writerRights, IReadOnlyList<string> readers) =>
        ProtectedNtfsDirectory.Protect(dir,
            writers.Select(w => new DirectoryGrant(w, writerRights))
                .Concat(readers.Select(r => new DirectoryGrant(r, FileSystemRights.ReadAndExecute))));

    /// <summary>
    /// Sets a directory-level deny of child deletion on the committed
    /// namespace for each seal principal.
    /// </summary>
    private void WithholdCommittedDeleteChild()
    {
        var dir = new DirectoryInfo(CommittedDirectory);
        DirectorySecurity acl = dir.GetAccessControl();
        foreach (string principal in _sealPrincipals)
            acl.AddAccessRule(new FileSystemAccessRule(
                new NTAccount(principal),
                FileSystemRights.DeleteSubdirectoriesAndFiles,
                AccessControlType.Deny));
        dir.SetAccessControl(acl);
    }

    // ---- Append protocol ----------------------------------------------------

    public Object8Attempt BeginAppend(ProvenanceAppend append)
    {
        // Checked before any path is built so an unrepresentable identity never reaches the file
        // system.
        if (!SafeIdentity.IsMatch(append.AppendId))
            throw new ProvenanceStoreException(
                $"append identity '{append.AppendId}' is not a representable physical identity.");
        // A record committed after this check still collides later, because the move in Commit
        // refuses an existing destination.
        string committed = Path.Combine(CommittedDirectory, append.AppendId + ".record");
        if (File.Exists(committed))
            throw new ProvenanceStoreException(
                $"append identity '{append.AppendId}' is spent: a committed record exists and is never overwritten.");
        string attempt = Path.Combine(AttemptsDirectory, append.AppendId + ".attempt");
        try
        {
            // CreateNew with FileShare.None makes the claim exclusive: a second BeginAppend for
            // the same identity fails here. The claimed file is left empty until WriteAndFinalize
            // fills it.
            using var claim = new FileStream(attempt, FileMode.CreateNew,
                FileAccess.Write, FileShare.None);
        }
        catch (IOException)
        {
            throw new ProvenanceStoreException(
                $"append identity '{append.AppendId}' is claimed: the attempt exists and the claim is spent.");
        }
        return new Object8Attempt(this, append, attempt, committed);
    }

    /// <summary>
    /// Continues a claimed attempt for the append's own identity to commitment:
    /// <list type="bullet">
    /// <item>an identity that is not representable → refused;</item>
    /// <item>both a committed record and an attempt → contradiction, nothing removed;</item>
    /// <item>committed already → converge, no second entry;</item>
    /// <item>no attempt and no committed record → refusal; resumption does not
    ///       mint an attempt out of nothing;</item>
    /// <item>an attempt that cannot be read → refused and left as it lies;</item>
    /// <item>an attempt holding a DIFFERENT record → reported without
    ///       converting it into the requested record;</item>
    /// <item>a SEALED attempt that does not parse as a record → neither
    ///       rewritten nor discarded;</item>
    /// <item>otherwise an unparsable attempt is rewritten with the record's
    ///       bytes, sealed if needed, and moved to the committed namespace.</item>
    /// </list>
    /// </summary>
    public AttemptResumption ResumeAttempt(ProvenanceAppend append)
    {
        // Resumption reports a malformed identity as a result instead of throwing as BeginAppend
        // does.
        if (!SafeIdentity.IsMatch(append.AppendId))
            return new AttemptResumption(AttemptResumptionKind.MalformedIdentity,
                $"append identity '{append.AppendId}' is not a representable physical identity.",
                false, false);
        string attempt = Path.Combine(AttemptsDirectory, append.AppendId + ".attempt");
        string committed = Path.Combine(CommittedDirectory, append.AppendId + ".record");
        // Both namespaces are probed once up front, and the branches below act on that snapshot.
        bool attemptExists = File.Exists(attempt);
        bool committedExists = File.Exists(committed);
        if (committedExists && attemptExists)
            return new AttemptResumption(AttemptResumptionKind.Contradiction,
                $"identity '{append.AppendId}' has both a committed record and an unfinished " +
                "attempt; neither is removed and no resumption is performed.", false, false);
        if (committedExists)
        {
            // An existing record is only checked to parse under its own identity; its content is
            // not compared with the requested append. An unreadable or unparsable record yields
            // MalformedIdentity with Sealed true.
            StoreRecordObservation child = ClassifyCommitted(committed);
            if (child.Outcome != ObservationOutcome.Committed)
                return new AttemptResumption(AttemptResumptionKind.MalformedIdentity,
                    $"the committed record for '{append.AppendId}' is {child.Outcome}; " +
                    "resumption repairs nothing.", true, false);
            return new AttemptResumption(AttemptResumptionKind.AlreadyCommitted,
                "the identity is already committed; resumption converges and appends nothing.",
                true, false);
        }
        if (!attemptExists)
            return new AttemptResumption(AttemptResumptionKind.NeverClaimed,
                $"identity '{append.AppendId}' was never claimed; resumption does not mint " +
                "an attempt.", false, false);

        // Any read failure returns Refused before anything is written, so the attempt stays
        // exactly as found.
        byte[] bytes;
        try { bytes = File.ReadAllBytes(attempt); }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException)
        {
            return new AttemptResumption(AttemptResumptionKind.Refused,
                "the attempt could not be read; resumption refuses and leaves it exactly " +
                "as it lies.", false, false);
        }
        (ProvenanceAppend? parsed, string? parseFailure) = RecordGrammar.Parse(bytes, append.AppendId);
        // Equality is decided on canonical serialized bytes: a parsed attempt whose bytes differ
        // from the requested append's serialization is reported, never overwritten, with its
        // actual seal state.
        if (parsed is not null &&
            !RecordGrammar.Serialize(parsed).AsSpan().SequenceEqual(RecordGrammar.Serialize(append)))
            return new AttemptResumption(AttemptResumptionKind.MalformedIdentity,
                $"the attempt for '{append.AppendId}' holds a different logical record; it is not " +
                "converted into this one.", IsSealed(attempt), false);
        // The seal state is read before any rewrite, since a sealed attempt must not be reopened
        // for writing.
        bool wasSealed = IsSealed(attempt);
        bool rewrote = false;
        if (parsed is null)
        {
            if (wasSealed)
                return new AttemptResumption(AttemptResumptionKind.MalformedIdentity,
                    $"the attempt for '{append.AppendId}' is sealed and unreadable as a record; " +
                    "it is neither rewritten nor discarded.", true, false);
            // Truncating before writing clears any partial tail; an attempt holding 10 stray bytes
            // of a 40-byte record goes to 0 bytes and then receives all 40, flushed to disk before
            // sealing and the move.
            using (var stream = new FileStream(attempt, FileMode.Open, FileAccess.Write, FileShare.None))
            {
                byte[] canonical = RecordGrammar.Serialize(append);
                stream.SetLength(0);
                stream.Write(canonical, 0, canonical.Length);
                stream.Flush(flushToDisk: true);
            }
            rewrote = true;
        }
        // A parsed and already sealed attempt goes straight to the move; one that was not sealed
        // is sealed first, matching the finalize, seal, commit order of Object8Attempt.
        if (!wasSealed)
            Seal(attempt);
        try
        {
            // Without the overwrite flag File.Move throws if the record appeared since the probe;
            // the attempt then stays sealed in attempts, and Rewrote still reports whether it was
            // rewritten.
            File.Move(attempt, committed);
        }
        catch (IOException)
        {
            return new AttemptResumption(AttemptResumptionKind.Contradiction,
                $"the committed namespace already holds '{append.AppendId}'; it is never overwritten.",
                true, rewrote);
        }
        return new AttemptResumption(AttemptResumptionKind.CommittedByResume,
            "the claimed attempt was continued to commitment under its own identity.",
            true, rewrote);
    }

    /// <summary>
    /// On Windows only explicit rules are examined, and a Deny containing CreateFiles for any
    /// principal counts as a seal. Off Windows a mode of 0644 is unsealed and 0444 sealed.
    /// </summary>
    private bool IsSealed(string path)
    {
        // Where there are no access lists, the seal is the file's write bits, all cleared.
        if (!OperatingSystem.IsWindows())
            return (File.GetUnixFileMode(path) & UnixWriteBits) == 0;
        FileSecurity acl = new FileInfo(path).GetAccessControl();
        foreach (FileSystemAccessRule rule in acl.GetAccessRules(true, false, typeof(NTAccount)))
            if (rule.AccessControlType == AccessControlType.Deny &&
                (rule.FileSystemRights & FileSystemRights.CreateFiles) == FileSystemRights.CreateFiles)
                return true;
        return false;
    }

    /// <summary>
    /// Seals an attempt: denies each seal principal the write, append,
    /// attribute-write and delete rights on that file.
    /// </summary>
    internal void Seal(string path)
    {
        // Where there are no access lists (Unix), sealing clears the file's write bits for owner,
        // group and others: the same write, append and attribute-write denial, by the file mode.
        if (!OperatingSystem.IsWindows())
        {
            // Clears the write bits for owner, group and others, turning mode 0644 into 0444; read
            // and execute bits are kept.
            File.SetUnixFileMode(path, File.GetUnixFileMode(path) & ~UnixWriteBits);
            return;
        }
        // Adds one Deny of SealDenied per seal principal to the file's existing access list.
        var info = new FileInfo(path);
        FileSecurity acl = info.GetAccessControl();
        foreach (string principal in _sealPrincipals)
            acl.AddAccessRule(new FileSystemAccessRule(new NTAccount(principal),
                SealDenied, AccessControlType.Deny));
        info.SetAccessControl(acl);
    }

    // ---- Observation --------------------------------------------------------

    public StoreObservation Observe()
    {
        // A missing root is Absent, with all three lists empty.
        if (!Directory.Exists(Root))
            return new StoreObservation(ObservationOutcome.Absent,
                Array.Empty<StoreRecordObservation>(), Array.Empty<StoreRecordObservation>(),
                Array.Empty<string>());
        var unrecognized = new List<string>();
        var committed = new List<StoreRecordObservation>();
        var attempts = new List<StoreRecordObservation>();
        try
        {
            // Any root entry other than the two namespaces, file or directory, is recorded as
            // unrecognized, matched case-insensitively.
            foreach (string entry in Directory.EnumerateFileSystemEntries(Root, "*", Observable))
                if (!string.Equals(entry, AttemptsDirectory, StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(entry, CommittedDirectory, StringComparison.OrdinalIgnoreCase))
                    unrecognized.Add(entry);
            foreach (string file in SafeEnumerate(CommittedDirectory))
                committed.Add(ClassifyCommitted(file));
            // Attempt files are all classified Torn without being read or parsed; they never count
            // as provenance.
            foreach (string file in SafeEnumerate(AttemptsDirectory))
                attempts.Add(new StoreRecordObservation(file, ObservationOutcome.Torn, null,
                    "recognized interrupted attempt — outside the committed namespace, no provenance effect"));
        }
        catch (UnauthorizedAccessException)
        {
            // An access denial during enumeration discards what was collected and reports the
            // whole container as Refused.
            return new StoreObservation(ObservationOutcome.Refused,
                Array.Empty<StoreRecordObservation>(), Array.Empty<StoreRecordObservation>(),
                Array.Empty<string>());
        }
        // Committed here means the container was readable; it may hold zero records or only
        // malformed ones.
        return new StoreObservation(ObservationOutcome.Committed, committed, attempts, unrecognized);
    }

    /// <summary>
    /// A missing namespace yields an empty sequence; an inaccessible one throws through the
    /// Observable options.
    /// </summary>
    private static IEnumerable<string> SafeEnumerate(string directory)
        => Directory.Exists(directory)
            ? Directory.EnumerateFiles(directory, "*", Observable)
            : Array.Empty<string>();

    private static StoreRecordObservation ClassifyCommitted(string path)
    {
        byte[] bytes;
        // A read failure yields Refused, so an unreadable record is reported instead of being
        // treated as missing.
        try { bytes = File.ReadAllBytes(path); }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException)
        {
            return new StoreRecordObservation(path, ObservationOutcome.Refused, null,
                "the child could not be read; inability to read is not absence");
        }
        // The identity the parser checks against comes from the file name with only its last
        // extension removed: "a.b.record" gives "a.b".
        string fileName = Path.GetFileNameWithoutExtension(path);
        var (append, failure) = RecordGrammar.Parse(bytes, fileName);
        return append is not null
            ? new StoreRecordObservation(path, ObservationOutcome.Committed, append, null)
            : new StoreRecordObservation(path, ObservationOutcome.Malformed, null, failure);
    }

    /// <summary>
    /// Reads the committed files as provenance material and derives the
    /// history. Attempts and unrecognized material never feed it.
    /// </summary>
    public HistoryParseResult ReadCommittedHistory()
    {
        // Anything but a readable container throws, so both Absent and Refused refuse to yield
        // history.
        StoreObservation observation = Observe();
        if (observation.ContainerOutcome != ObservationOutcome.Committed)
            throw new ProvenanceStoreException(
                $"the container is {observation.ContainerOutcome}; no history is readable.");
        // Malformed and Refused children are skipped, and Append is non-null for every Committed
        // child because ClassifyCommitted sets it only on a successful parse.
        return ProvenanceHistory.Derive(observation.CommittedChildren
            .Where(c => c.Outcome == ObservationOutcome.Committed)
            .Select(c => c.Append!)
            .ToList());
    }

    // ---- Retirement ---------------------------------------------------------

    /// <summary>
    /// Removes the committed-namespace delete limitations and the per-child
    /// seal denies, then deletes the container.
    /// </summary>
    public void Retire(Object8RetirementGrant grant)
    {
        _ = grant.EstablishedBy;
        var dir = new DirectoryInfo(CommittedDirectory);
        if (dir.Exists)
        {
            // Removes, per seal principal, the DeleteSubdirectoriesAndFiles Deny that
            // WithholdCommittedDeleteChild added; that Deny would otherwise stand in the way of
            // the recursive delete.
            DirectorySecurity acl = dir.GetAccessControl();
            foreach (string principal in _sealPrincipals)
                acl.RemoveAccessRule(new FileSystemAccessRule(new NTAccount(principal),
                    FileSystemRights.DeleteSubdirectoriesAndFiles, AccessControlType.Deny));
            dir.SetAccessControl(acl);
            // Each committed file also carries the Seal denies, including Delete, which have to
            // come off before the file can be removed.
            foreach (FileInfo file in dir.EnumerateFiles())
            {
                FileSecurity fileAcl = file.GetAccessControl();
                foreach (string principal in _sealPrincipals)
                    fileAcl.RemoveAccessRule(new FileSystemAccessRule(new NTAccount(principal),
                        SealDenied, AccessControlType.Deny));
                file.SetAccessControl(fileAcl);
            }
        }
        // Deletion is checked afterwards by probing the root again, so success is never reported
        // while material survives.
        Directory.Delete(Root, recursive: true);
        if (Directory.Exists(Root))
            throw new ProvenanceStoreException(
                "retirement did not complete; Object 8 material survives and success is not reported.");
    }
}

/// <summary>
/// Writes the attempt, finalizes it, seals it, and commits it by moving it
/// into the committed namespace.
/// </summary>
public sealed class Object8Attempt
{
    readonly Object8Store _store;
    readonly ProvenanceAppend _append;
    /// <summary>
    /// These flags enforce the order WriteAndFinalize, then Seal, then Commit; each step throws if
    /// its predecessor has not run on this instance.
    /// </summary>
    bool _finalized, _sealed;

    public string AttemptPath { get; }
    public string CommittedPath { get; }

    /// <summary>
    /// BeginAppend constructs it after the claim file exists, so AttemptPath already names an
    /// empty, claimed file.
    /// </summary>
    internal Object8Attempt(Object8Store store, ProvenanceAppend append,
        string attemptPath, string committedPath)
    {
        _store = store;
        _append = append;
        AttemptPath = attemptPath;
        CommittedPath = committedPath;
    }

    public void WriteAndFinalize()
    {
        // FileMode.Open starts writing at offset zero of the claimed file, which BeginAppend
        // created empty.
        byte[] bytes = RecordGrammar.Serialize(_append);
        using (var stream = new FileStream(AttemptPath, FileMode.Open, FileAccess.Write,
                   FileShare.None))
        {
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush(flushToDisk: true);
            // Set only after the flush to disk returns, so Seal never follows a write that has not
            // been flushed.
            _finalized = true;
        }
    }

    public void Seal()
    {
        if (!_finalized)
            throw new ProvenanceStoreException(
                "seal follows finalization; an unfinalized attempt is not sealed.");
        // Delegates to the store, which denies writes for each seal principal (or clears write
        // bits off Windows).
        _store.Seal(AttemptPath);
        _sealed = true;
    }

    /// <summary>
    /// Moves the sealed attempt into the committed namespace; an existing
    /// committed record is never overwritten, so the commit is refused.
    /// </summary>
    public void Commit()
    {
        if (!_sealed)
            throw new ProvenanceStoreException(
                "commit follows sealing; the committed namespace admits sealed records only.");
        try
        {
            // A failed move leaves the sealed attempt in the attempts namespace; a later
            // ResumeAttempt for this identity then sees both files and reports Contradiction.
            File.Move(AttemptPath, CommittedPath);
        }
        catch (IOException)
        {
            throw new ProvenanceStoreException(
                $"commit refused: '{Path.GetFileName(CommittedPath)}' already exists and is never overwritten.");
        }
    }
}
