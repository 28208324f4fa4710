using System;

namespace Pelveza.Monitoring;

// ── Storage ───────────────────────────────────────────────

/// <summary>
/// One closed evidence unit: its place in the sequence, its file, its record
/// span and the digests that link it to its predecessor.
/// </summary>
public sealed record ClosedEvidenceUnit(
    int SequenceNumber,
    string Path,
    int RecordCount,
    DateTimeOffset? FirstRecordAt,
    DateTimeOffset? LastRecordAt,
    DateTimeOffset ClosedAt,
    string PredecessorDigest,
    string FinalDigest);

/// <summary>The storage capacity state together with the figures it was assessed from.</summary>
public sealed record CapacityAssessment(
    StorageCapacityState State,
    int ClosedUnitCount,
    long TotalBytes,
    string Detail);
