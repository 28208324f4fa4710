namespace Pelveza.ExecutionEvidence;

/// <summary>The locus at which a run leaves its own evidence, independent of its exit code and
/// of any pipe captured around its output.</summary>
public static class EvidenceLocus
{
    /// <summary>The system-wide directory; under a LocalSystem execution its per-user
    /// counterpart would resolve elsewhere, so a per-user directory would be a locus that
    /// moves depending on which account writes or reads the evidence.</summary>
    public static string Root => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Pelveza", "evidence");

    /// <summary>
    /// Family and invocation are joined unchecked, so a separator or invalid path character in
    /// either changes or breaks the path; the writer's catch turns most such failures into a false
    /// return.
    /// </summary>
    public static string PathFor(string family, string invocation)
    {
        // A repeated family and invocation pair maps to the same file, and the later write
        // replaces the earlier record.
        return Path.Combine(Root, family + "-" + invocation + ".json");
    }
}
