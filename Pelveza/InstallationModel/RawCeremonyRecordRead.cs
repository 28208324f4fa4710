using System.Collections.Generic;

namespace Pelveza.InstallationModel;

/// <summary>
/// A raw read of the bootstrap ceremony record: its outcome, stage value, operator
/// attribution, reader and validity evidence.
/// </summary>
public sealed record RawCeremonyRecordRead(
    ObservationOutcome Outcome,
    string? StageValue,
    string? OperatorAttribution,
    ObserverIdentity Reader,
    IReadOnlyList<string> ValidityEvidence);
