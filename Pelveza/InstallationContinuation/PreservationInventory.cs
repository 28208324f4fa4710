using Pelveza.InstallationModel;
using Pelveza.InstallationProbes;

namespace Pelveza.InstallationContinuation;

/// <summary>One observed named artifact with the disposal it is assessed for — not a verdict,
/// an assessment; every destructive step re-reads under the ratified procedure at its own moment.</summary>
public sealed record PreservationFinding(ObservedArtifact Artifact, TransitionDisposition Disposition);

/// <summary>
/// The read-only k42 assessment of what a cold checkout is carrying, against provenance (k42
/// item 2). R8(t) is broader than this H0 inventory: it also covers exactly-8 potentiality
/// pending its unresolved dominance/representability questions, unknown or unexplained objects,
/// provenance containers themselves, and ratified machine-trust material — which this assessment
/// does not classify under provenance and must not be read as covering.
/// </summary>
public static class PreservationInventory
{
    public static IReadOnlyList<PreservationFinding> Assess(
        string? object1CarrierPath = null,
        string? evidenceStoreCarrierPath = null,
        string? evidenceStoreCarrierKey = null,
        string? object8Root = null,
        IReadOnlyList<ProvenanceEntry>? provenance = null)
    {
        // Findings are appended in a fixed order: carrier, its database, evidence store carrier,
        // store location, then the provenance container. A null argument skips its group, so with
        // no arguments the result is empty.
        var findings = new List<PreservationFinding>();
        // A null provenance list is treated as empty, so every artifact is assessed with no
        // recorded entry and no conflict.
        var prov = provenance ?? Array.Empty<ProvenanceEntry>();
        if (object1CarrierPath is not null)
        {
            var carrier = Object6BindProbe.Read(object1CarrierPath);
            // Only a declared absence counts as not on disk; any other read outcome, including an
            // uncertain one, is reported present, so doubt leans towards preservation.
            var onDisk = carrier.Outcome != ObservationOutcome.Absent;
            findings.Add(Assess(
                new ObservedArtifact(object1CarrierPath, onDisk, ArtifactClass.DatabaseCoordinates), prov));
            // The luminous register and its authoritative database travel as Object 1's meaning
            // (k42 item 6): a present database is preserved (Rule 4) unless provenance names a
            // destruction disposition, which assessment never silently waives.
            findings.Add(Assess(
                new ObservedArtifact(object1CarrierPath + "#authoritative-database", Present: true, ArtifactClass.InstitutionalContentVessel), prov));
        }
        // The store is read only when both path and key are given; a path without a key yields no
        // evidence store finding at all.
        if (evidenceStoreCarrierPath is not null && evidenceStoreCarrierKey is not null)
        {
            var store = Object7EvidenceStoreProbe.Read(evidenceStoreCarrierPath, evidenceStoreCarrierKey);
            findings.Add(Assess(
                new ObservedArtifact(evidenceStoreCarrierPath, Present: store.CoordinateOutcome != ObservationOutcome.Absent,
                    ArtifactClass.EvidenceStoreCoordinate), prov));
            // The location finding exists only when the probe resolved a coordinate, and it is
            // then always recorded as present.
            if (store.Coordinate is not null)
            {
                findings.Add(Assess(
                    new ObservedArtifact(store.Coordinate, Present: true, ArtifactClass.LocalSecurityEvidence), prov));
            }
        }
        if (object8Root is not null)
        {
            // The provenance container is recorded as present without probing the path.
            findings.Add(Assess(new ObservedArtifact(object8Root, Present: true, ArtifactClass.ProvenanceRecord), prov));
        }
        return findings;
    }

    private static PreservationFinding Assess(ObservedArtifact artifact, IReadOnlyList<ProvenanceEntry> provenance)
    {
        // Matching on the artifact reference is ordinal and case-sensitive, so references
        // differing only in case are not matched.
        var recorded = provenance.Where(e => string.Equals(e.ArtifactRef, artifact.ArtifactRef, StringComparison.Ordinal)).ToList();
        // Two or more distinct dispositions recorded for the same reference count as a conflict.
        // Duplicate entries with the same disposition do not.
        var conflicting = recorded.Select(e => e.Disposition).Distinct().Count() > 1;
        // Only the first matching entry is passed on; when there is a conflict, the conflict flag
        // is what carries the disagreement.
        return new PreservationFinding(
            artifact,
            DispositionAuthority.MayDispose(
                artifact,
                recorded.FirstOrDefault(),
                conflicting,
                true,
                false,
                false,
                false));
    }

    /// <summary>Whether any finding is assessed as disposable — without deleting a thing.</summary>
    public static bool AnythingDisposable(IReadOnlyList<PreservationFinding> findings) =>
        findings.Any(f => f.Disposition.Kind == TransitionDispositionKind.Permitted);
}
