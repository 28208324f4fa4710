using System.Runtime.Versioning;
using Pelveza.InstallationModel;
using Pelveza.ProvenanceStore;

namespace Pelveza.InstallationContinuation;

/// <summary>
/// The supersession seam (MA-D): a currently admitted machine-trust material moves to
/// SUPERSEDED without removal. The append references the admission by its entry
/// identity and the new state is derived at read time; the historical entry is never
/// rewritten.
/// </summary>
public sealed record SupersessionResult(
    SupersessionOutcome Outcome,
    string Detail,
    string? MaterialIdentity = null);

/// <summary>
/// Supersession appends a reference to the admission entry and never rewrites it, so a repeat call
/// after success is refused as not currently admitted.
/// </summary>
[SupportedOSPlatform("windows")]
public static class MachineTrustSupersessionOperation
{
    public static SupersessionResult Supersede(
        MachineTrustAdmissionLocus locus, string materialIdentity, string admittedTransactionId)
    {
        ArgumentNullException.ThrowIfNull(locus);
        ArgumentException.ThrowIfNullOrWhiteSpace(materialIdentity);
        ArgumentException.ThrowIfNullOrWhiteSpace(admittedTransactionId);
        var artifactRef = MachineTrustProvenance.ArtifactRefFor(materialIdentity);

        HistoryParseResult history;
        try { history = locus.ReadCommittedHistory(); }
        catch (Exception ex) when (ex is ProvenanceStoreException or IOException or UnauthorizedAccessException)
        {
            return new(SupersessionOutcome.Failed,
                $"The machine-trust locus could not be read ({ex.GetType().Name}); nothing was recorded.");
        }

        // Matching is by artifact ref derived from the material identity, and only a Completed entry
        // qualifies, so an already-superseded admission is refused.
        var current = history.Entries.FirstOrDefault(e =>
            e.State == DerivedEntryState.Completed
            && string.Equals(e.ArtifactRef, artifactRef, StringComparison.OrdinalIgnoreCase));
        if (current is null)
        {
            // No current admission to mark: superseding something never admitted (or
            // already superseded) would be a claim about history. Nothing recorded.
            return new(SupersessionOutcome.RefusedNotCurrentlyAdmitted,
                $"No current admission records '{materialIdentity}'. Nothing was recorded: superseding an admission that is not current would assert something about history rather than change it.");
        }

        try
        {
            // The admission's entry identity is what gets superseded; admittedTransactionId is
            // passed through as given and not checked against that entry.
            locus.AppendSupersession(
                current.EntryIdentity, admittedTransactionId, $"mts-{Guid.NewGuid():N}");
        }
        catch (Exception ex) when (ex is ProvenanceStoreException or IOException or UnauthorizedAccessException)
        {
            return new(SupersessionOutcome.Failed,
                $"The supersession could not be recorded ({ex.GetType().Name}).", materialIdentity);
        }

        // The new state is derived at read time: the admission is SUPERSEDED now, and
        // its historical entry remains in the history unchanged.
        if (!locus.ReadAdmitted().Any(a =>
                !a.Superseded && string.Equals(a.MaterialIdentity, materialIdentity, StringComparison.OrdinalIgnoreCase)))
        {
            return new(SupersessionOutcome.Superseded,
                $"'{materialIdentity}' is no longer current. The entry remains in the history; only its state changed.",
                materialIdentity);
        }
        return new(SupersessionOutcome.Failed,
            "The supersession was appended and the material still reads as current; the record did not take.", materialIdentity);
    }
}
