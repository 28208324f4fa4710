namespace Pelveza.InstallationModel;

/// <summary>Well-known provenance fact keys.</summary>
public static class ProvenanceFacts
{
    /// <summary>
    /// This key is the Object 8 fact recording that custody was relinquished. Per ISM-R2 it has to
    /// be committed before anything reports or proceeds from that ceremony stage, and a
    /// disagreement between it and the ceremony record is treated as a contradiction, not settled
    /// by preferring either carrier. Keep the string stable: entries already written under it would
    /// stop matching if it changed.
    /// </summary>
    public const string CustodyRelinquished = "ceremony/custody-relinquished";
}
