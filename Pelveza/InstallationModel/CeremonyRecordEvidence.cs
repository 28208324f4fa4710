namespace Pelveza.InstallationModel;

/// <summary>
/// A reader's view of the ceremony record (C11.1) as ISM value input, per ISM R2-OB-4: the record is never
/// mutated here — only read, and only for stage. The stage value is the derived resume point (M3 C4).
/// Lost-versus-never-started is NOT a property of this value alone.
/// </summary>
public sealed record CeremonyRecordEvidence(bool Available, CeremonyStage StageIfAvailable)
{
    /// <summary>
    /// A lost record takes NotStarted as a placeholder stage. It is never read as a stage, because
    /// every consumer checks Available first.
    /// </summary>
    public static CeremonyRecordEvidence Lost() => new(false, CeremonyStage.NotStarted);
    public static CeremonyRecordEvidence At(CeremonyStage stage) => new(true, stage);
}
