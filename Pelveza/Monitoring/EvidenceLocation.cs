/*
 * Immutable record locating evidence by unit number, active-unit flag and line.
 */
namespace Pelveza.Monitoring;

public sealed record EvidenceLocation(
    int? UnitSequenceNumber,
    bool IsActiveUnit,
    int LineNumber);
