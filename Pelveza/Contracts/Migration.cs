namespace Pelveza.Contracts;

/// <summary>
/// Transport DTOs for the foundational migration surface. They expose
/// principal, membership, certificate, revocation, and provenance data only; blobs,
/// provider state, and authority internals remain unavailable (FAD
/// §17.4/§17.5, ADR-0016)[^ad 2.2.0-C1]. The import is a REQUEST that Pelveza
/// verdicts, never the transport itself being the admission (PR-13 /
/// AP-11).
/// </summary>
public sealed record ImportResponse(
    string Status,
    IReadOnlyDictionary<string, int> Accepted,
    IReadOnlyList<MigrationRefusal> Refusals,
    string? Reason)
{
    /// <summary>
    /// Success carries only the per-key accepted counts; refusals are always empty and the reason
    /// is null.
    /// </summary>
    public static ImportResponse Imported(IReadOnlyDictionary<string, int> accepted) =>
        new("Imported", accepted, [], null);

    // Nothing was imported at all; every refused row is handed back so the
    // client has something to correct against.
    public static ImportResponse Refused(IReadOnlyList<MigrationRefusal> refusals) =>
        new("Refused",
            new Dictionary<string, int>(),
            refusals,
            "Nothing was imported. Every row that could not be accepted is listed; correct the files and run it again.");

    /// <summary>
    /// A null reason falls back to a generic message, so Reason is never null on this outcome.
    /// </summary>
    public static ImportResponse Unauthorized(string reason) => new(
        "Unauthorized",
        new Dictionary<string, int>(),
        [],
        reason ?? "Not authorized to perform this operation.");

    /// <summary>
    /// Unlike Unauthorized, a null reason passes through unchanged here.
    /// </summary>
    public static ImportResponse Failed(string reason) => new(
        "Failed",
        new Dictionary<string, int>(),
        [],
        reason);
}

/// <summary>
/// Export has no status or reason; it only returns the datasets.
/// </summary>
public sealed record ExportResponse(IReadOnlyList<MigrationDataset> Datasets);
