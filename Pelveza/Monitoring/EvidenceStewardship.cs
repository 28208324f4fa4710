using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Pelveza.PrincipalCore;

namespace Pelveza.Monitoring;

/// <summary>
/// The evidence store at the configured directory, and the sink the recognised activities record
/// into. Records are appended, one JSON line each, to the open (active) unit <c>active.evidence</c>;
/// each record carries the digest of its predecessor and its own digest over both, so the records
/// of every unit form one chain. When the next record would take the active unit past
/// <c>maxActiveBytes</c> or <c>maxActiveRecords</c>, the unit is closed: renamed to
/// <c>unit-NNNNNN.evidence</c> beside a <c>.seal</c> file that holds its
/// <see cref="ClosedEvidenceUnit"/> figures. Closed units are never rewritten or removed here.
/// </summary>
public sealed class EvidenceStewardship : IRecognisedObservationSink
{
    private const string ActiveName = "active.evidence";
    private const string UnitPrefix = "unit-";
    private const string UnitSuffix = ".evidence";
    private const string SealSuffix = ".seal";
    /// <summary>The predecessor of the very first record.</summary>
    private static readonly string Genesis = new('0', 64);

    private readonly object _gate = new();
    private readonly string _directory;
    private readonly long _maxActiveBytes;
    private readonly int _maxActiveRecords;
    private int _activeRecords;
    private long _activeBytes;
    private string _lastDigest = Genesis;

    public EvidenceStewardship(string directory, long maxActiveBytes, int maxActiveRecords)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxActiveBytes);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxActiveRecords);
        _directory = Path.GetFullPath(directory);
        _maxActiveBytes = maxActiveBytes;
        _maxActiveRecords = maxActiveRecords;
        // A directory that cannot be made or read fails here, at composition.
        Directory.CreateDirectory(_directory);
        RecoverActiveState();
    }

    private string ActivePath => Path.Combine(_directory, ActiveName);

    public PreservationResult Record(AuthenticationObservation observation) => Append(new StoredRecord(
        Guid.NewGuid(), observation.ObservedAt, (int)EvidenceScopeMember.OrdinaryAuthenticationAttempts,
        observation.Outcome, observation.Principal?.Value, observation.Refusal,
        null, null, null, null, "", ""));

    public PreservationResult Record(AnchoringObservation observation) => Append(new StoredRecord(
        Guid.NewGuid(), observation.ObservedAt, (int)EvidenceScopeMember.RoutineAnchoringOperations,
        null, null, null, observation.Consumer.Value, observation.Outcome, observation.Reason, null, "", ""));

    public PreservationResult Record(ClockChangeObservation observation) => Append(new StoredRecord(
        Guid.NewGuid(), observation.ObservedAt, (int)EvidenceScopeMember.ClockChangeDetection,
        null, null, null, null, null, null, observation.Character, "", ""));

    private PreservationResult Append(StoredRecord record)
    {
        lock (_gate)
        {
            try
            {
                if (StateFor(new DriveInfo(_directory).AvailableFreeSpace) == StorageCapacityState.CapacityExhausted)
                    return PreservationResult.Refused("The evidence storage cannot accept a further record.");
                var line = Stamp(record with { Predecessor = _lastDigest }, out var digest);
                var bytes = Encoding.UTF8.GetByteCount(line) + 1;
                if (bytes > _maxActiveBytes)
                    return PreservationResult.Refused(
                        $"One record of {bytes} bytes exceeds the active unit's {_maxActiveBytes} bytes.");
                if (_activeRecords + 1 > _maxActiveRecords || _activeBytes + bytes > _maxActiveBytes)
                {
                    var rotation = RotateLocked();
                    if (rotation.Outcome == RotationOutcome.Failed)
                        return PreservationResult.Failed(rotation.Reason!);
                }

                using (var stream = new FileStream(ActivePath, FileMode.Append, FileAccess.Write, FileShare.Read))
                {
                    stream.Write(Encoding.UTF8.GetBytes(line + "\n"));
                    stream.Flush(flushToDisk: true);
                }
                _activeRecords++;
                _activeBytes += bytes;
                _lastDigest = digest;
                return PreservationResult.Preserved(new EvidenceLocation(null, true, _activeRecords));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return PreservationResult.Failed($"The record could not be written: {e.GetType().Name}.");
            }
        }
    }

    /// <summary>Closes the active unit and opens a fresh one; an empty active unit is not closed.</summary>
    public RotationResult Rotate()
    {
        lock (_gate) return RotateLocked();
    }

    private RotationResult RotateLocked()
    {
        if (_activeRecords == 0)
            return RotationResult.NotRequired("The active unit holds no record.");
        try
        {
            var records = ReadLines(ActivePath).Select(l => Parse(l.Text)).OfType<StoredRecord>().ToList();
            var sequence = ClosedSequenceNumbers().DefaultIfEmpty(0).Max() + 1;
            var unitPath = UnitPath(sequence);
            var closed = new ClosedEvidenceUnit(
                sequence, unitPath, _activeRecords,
                records.FirstOrDefault()?.ObservedAt, records.LastOrDefault()?.ObservedAt,
                DateTimeOffset.UtcNow,
                records.FirstOrDefault()?.Predecessor ?? Genesis, _lastDigest);
            // The seal is written before the move: a seal without its unit reads as a missing
            // unit, never as a unit without figures.
            File.WriteAllText(Path.ChangeExtension(unitPath, SealSuffix), JsonSerializer.Serialize(closed));
            File.Move(ActivePath, unitPath);
            _activeRecords = 0;
            _activeBytes = 0;
            return RotationResult.Rotated(closed);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return RotationResult.Failed($"The active unit could not be closed: {e.GetType().Name}.");
        }
    }

    /// <summary>
    /// The storage's capacity state: exhausted when the volume has no room for a further record,
    /// approaching when it has no room for a further full active unit.
    /// </summary>
    public CapacityAssessment AssessCapacity()
    {
        var units = ClosedSequenceNumbers().ToList();
        var total = Directory.EnumerateFiles(_directory).Sum(f => new FileInfo(f).Length);
        var free = new DriveInfo(_directory).AvailableFreeSpace;
        return new CapacityAssessment(StateFor(free), units.Count, total,
            $"{total} bytes in {units.Count} closed units and the active unit; {free} bytes free on the volume.");
    }

    private StorageCapacityState StateFor(long freeBytes) =>
        freeBytes < 64 * 1024 ? StorageCapacityState.CapacityExhausted
        : freeBytes < _maxActiveBytes ? StorageCapacityState.ApproachingCapacity
        : StorageCapacityState.WithinCapacity;

    /// <summary>Verifies every closed unit against its seal and against its predecessor.</summary>
    public IReadOnlyList<UnitVerification> Verify()
    {
        lock (_gate) return VerifyUnits().Units;
    }

    /// <summary>
    /// Retrieves the preserved observations that match the query, oldest first, each with its
    /// record determination and the continuity of the unit sequence up to its unit.
    /// </summary>
    public EvidenceRetrievalResult Retrieve(EvidenceQuery query)
    {
        lock (_gate)
        {
            var (units, continuityThrough) = VerifyUnits();
            var items = new List<RetrievedEvidence>();
            var limitReached = false;
            var truncatedTail = false;
            var predecessor = Genesis;
            var sources = ClosedSequenceNumbers().Select(n => ((int?)n, UnitPath(n)))
                .Append(((int?)null, ActivePath));
            foreach (var (sequence, path) in sources)
            {
                if (!File.Exists(path)) continue;
                var continuity = sequence is { } n && continuityThrough.TryGetValue(n, out var c) ? c
                    : continuityThrough.Values.DefaultIfEmpty(ContinuityDetermination.Established).Last();
                foreach (var line in ReadLines(path))
                {
                    var (record, determination) = Determine(line, predecessor);
                    if (record is null)
                    {
                        truncatedTail |= sequence is null && !line.Terminated;
                        continue;
                    }
                    predecessor = record.Digest;
                    var observation = record.ToPreserved();
                    if (!Matches(observation, query)) continue;
                    if (query.Limit is { } limit && items.Count >= limit)
                    {
                        limitReached = true;
                        continue;
                    }
                    items.Add(new RetrievedEvidence(observation,
                        new EvidenceLocation(sequence, sequence is null, line.Number),
                        determination, continuity, $"{determination} in {Path.GetFileName(path)}"));
                }
            }
            return new EvidenceRetrievalResult(items, units, truncatedTail, limitReached);
        }
    }

    private static bool Matches(PreservedObservation o, EvidenceQuery q) =>
        (q.Outcome is null || o.Outcome == q.Outcome)
        && (q.ScopeMember is null || o.ScopeMember == q.ScopeMember)
        && (q.ObservedFrom is null || o.ObservedAt >= q.ObservedFrom)
        && (q.ObservedUntil is null || o.ObservedAt <= q.ObservedUntil);

    /// <summary>
    /// Each closed unit, in order: Missing when its file is gone (its seal or a later unit shows it
    /// stood), UnexplainedDiscontinuity when a record in it is not intact, its figures disagree
    /// with its seal, or it does not continue its predecessor's final digest; otherwise Intact.
    /// </summary>
    private (IReadOnlyList<UnitVerification> Units, Dictionary<int, ContinuityDetermination> ContinuityThrough) VerifyUnits()
    {
        var units = new List<UnitVerification>();
        var continuity = new Dictionary<int, ContinuityDetermination>();
        var running = ContinuityDetermination.Established;
        string? predecessor = Genesis;
        var last = ClosedSequenceNumbers().DefaultIfEmpty(0).Max();
        for (var n = 1; n <= last; n++)
        {
            var path = UnitPath(n);
            var seal = ReadSeal(n);
            UnitVerification verification;
            if (!File.Exists(path))
            {
                verification = UnitVerification.Missing(n, $"Unit {n} is not present.");
                predecessor = seal?.FinalDigest;
            }
            else
            {
                var problem = seal is null ? "its seal is missing" : null;
                var chain = predecessor;
                var count = 0;
                foreach (var line in ReadLines(path))
                {
                    var (record, determination) = Determine(line, chain ?? "");
                    count++;
                    if (record is null || determination != RecordDetermination.Intact)
                    {
                        // A unit whose predecessor is unknown cannot judge its first link.
                        if (!(chain is null && count == 1 && determination == RecordDetermination.LinkBroken))
                            problem ??= $"line {line.Number} is {determination}";
                    }
                    chain = record?.Digest ?? chain;
                }
                if (seal is not null && (seal.RecordCount != count || seal.FinalDigest != chain))
                    problem ??= "its records disagree with its seal";
                verification = problem is null
                    ? UnitVerification.Intact(n)
                    : UnitVerification.Unexplained(n, $"Unit {n}: {problem}.");
                predecessor = chain;
            }
            if (verification.Determination != EvidenceUnitDetermination.Intact)
                running = ContinuityDetermination.Unexplained;
            units.Add(verification);
            continuity[n] = running;
        }
        return (units, continuity);
    }

    /// <summary>The determination of one line, given the digest the previous record ended on.</summary>
    private static (StoredRecord? Record, RecordDetermination Determination) Determine(Line line, string predecessor)
    {
        var record = Parse(line.Text);
        if (record is null)
            return (null, line.Terminated ? RecordDetermination.Malformed : RecordDetermination.Incomplete);
        if (!Enum.IsDefined((EvidenceScopeMember)record.Scope))
            return (record, RecordDetermination.UnregisteredScope);
        Stamp(record, out var digest);
        if (digest != record.Digest)
            return (record, RecordDetermination.Altered);
        if (record.Predecessor != predecessor)
            return (record, RecordDetermination.LinkBroken);
        return (record, RecordDetermination.Intact);
    }

    /// <summary>The stored line of a record, and its digest over every field but the digest.</summary>
    private static string Stamp(StoredRecord record, out string digest)
    {
        var body = JsonSerializer.Serialize(record with { Digest = "" });
        digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(body)));
        return JsonSerializer.Serialize(record with { Digest = digest });
    }

    private static StoredRecord? Parse(string text)
    {
        try
        {
            var record = JsonSerializer.Deserialize<StoredRecord>(text);
            return record is { Predecessor: not null, Digest: not null } ? record : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private void RecoverActiveState()
    {
        var closed = ClosedSequenceNumbers().DefaultIfEmpty(0).Max();
        _lastDigest = closed > 0 ? ReadSeal(closed)?.FinalDigest ?? Genesis : Genesis;
        if (!File.Exists(ActivePath)) return;
        var lines = ReadLines(ActivePath).ToList();
        _activeRecords = lines.Count;
        _activeBytes = new FileInfo(ActivePath).Length;
        _lastDigest = lines.Select(l => Parse(l.Text)?.Digest).LastOrDefault(d => d is not null) ?? _lastDigest;
        // A torn last line is ended, so the next record starts on a line of its own.
        if (lines.Count > 0 && !lines[^1].Terminated)
            File.AppendAllText(ActivePath, "\n");
    }

    private IEnumerable<int> ClosedSequenceNumbers() =>
        Directory.EnumerateFiles(_directory, UnitPrefix + "*")
            .Select(f => Path.GetFileNameWithoutExtension(f)[UnitPrefix.Length..])
            .Select(s => int.TryParse(s, out var n) ? n : 0)
            .Where(n => n > 0)
            .Distinct()
            .Order();

    private string UnitPath(int sequence) => Path.Combine(_directory, $"{UnitPrefix}{sequence:D6}{UnitSuffix}");

    private ClosedEvidenceUnit? ReadSeal(int sequence)
    {
        var path = Path.ChangeExtension(UnitPath(sequence), SealSuffix);
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<ClosedEvidenceUnit>(File.ReadAllText(path)) : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private readonly record struct Line(int Number, string Text, bool Terminated);

    /// <summary>The lines of a unit, numbered from 1; only the last may be unterminated.</summary>
    private static IEnumerable<Line> ReadLines(string path)
    {
        string text;
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        using (var reader = new StreamReader(stream, Encoding.UTF8))
            text = reader.ReadToEnd();
        var parts = text.Split('\n');
        for (var i = 0; i < parts.Length; i++)
        {
            var terminated = i < parts.Length - 1;
            if (!terminated && parts[i].Length == 0) yield break;
            if (terminated && parts[i].Length == 0) continue;
            yield return new Line(i + 1, parts[i], terminated);
        }
    }

    /// <summary>
    /// One stored record. Scope is kept as its number, so a value outside the declared scope reads
    /// as an unregistered scope rather than failing to parse.
    /// </summary>
    private sealed record StoredRecord(
        Guid Id,
        DateTimeOffset ObservedAt,
        int Scope,
        AuthenticationOutcome? Outcome,
        Guid? Principal,
        AuthenticationRefusalReason? Refusal,
        string? Consumer,
        AnchoringOutcome? Anchoring,
        AnchoringNonEstablishmentReason? AnchoringReason,
        ClockChangeCharacter? Clock,
        string Predecessor,
        string Digest)
    {
        /// <summary>
        /// Retrieval surfaces every scope member in one shape: an anchoring record reads Established
        /// when its anchor was established and Refused otherwise; a clock change, an adverse
        /// detection, reads Refused.
        /// </summary>
        public PreservedObservation ToPreserved() => new(
            Id, ObservedAt, (EvidenceScopeMember)Scope,
            Outcome ?? (Anchoring == AnchoringOutcome.Established
                ? AuthenticationOutcome.Established
                : AuthenticationOutcome.Refused),
            Principal is { } p ? new PrincipalId(p) : null,
            Refusal);
    }
}
