namespace Pelveza.DatabaseBackup;

/// <summary>
/// The answer of one backup or restore check: passed, or refused with the text an operator is shown.
/// </summary>
/// <param name="Passed">Whether the check passed.</param>
/// <param name="Detail">Why it did not; <c>null</c> when it passed.</param>
public sealed record ArtifactCheck(bool Passed, string? Detail)
{
    public static ArtifactCheck Ok() => new(true, null);

    public static ArtifactCheck Fail(string detail) => new(false, detail);
}
