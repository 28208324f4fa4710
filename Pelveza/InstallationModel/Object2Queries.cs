namespace Pelveza.InstallationModel;

/// <summary>
/// Read-only checks over the Object 2 adaptation. They report what the observation and the
/// Object-8 provenance say — they never consult a platform clock and never decide a
/// fallback (ISM-R5).
/// </summary>
public static class Object2Queries
{
    /// <summary>
    /// The relinquishment fact ISM-R2 governs: Object 2 reports relinquishment only when its
    /// stage rests on a complete Object-8 entry — the adaptation carries no contradiction, the
    /// stage observes at or past CustodyRelinquished, and the correlated Object-8 entry is
    /// Completed. Neither side is preferred.
    /// </summary>
    public static bool RelinquishmentReportable(
        Object2Adaptation adaptation,
        ProvenanceEntry? relinquishmentEntry)
    {
        // Any contradiction blocks reporting, even one that came from a different entry than the
        // one passed here.
        if (adaptation.Contradictions.Count > 0)
        {
            return false;
        }

        // A null stage covers Absent, Malformed and unparsable records, so none of them can report
        // relinquishment.
        if (adaptation.Stage is not { } stage || stage < CeremonyStage.CustodyRelinquished)
        {
            return false;
        }

        // The entry is checked again here because the caller may pass a different entry than the
        // one used in Adapt.
        return relinquishmentEntry is not null
            && relinquishmentEntry.State == ProvenanceEntryState.Completed;
    }

    /// <summary>
    /// True when the record observed as Admitted or Malformed — i.e. something was read, even
    /// if it failed validity. Absent is deliberately not observed (ISM-N3).
    /// </summary>
    public static bool RecordObserved(Object2Adaptation adaptation) =>
        adaptation.Record.Outcome is ObservationOutcome.Committed or ObservationOutcome.Malformed;

    /// <summary>True when absence was actually observed at the record locus (ISM-N3).</summary>
    public static bool EstablishesAbsence(Object2Adaptation adaptation) =>
        adaptation.Record.Outcome == ObservationOutcome.Absent;
}
