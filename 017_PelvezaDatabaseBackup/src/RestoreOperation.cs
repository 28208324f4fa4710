namespace Pelveza.DatabaseBackup;

/// <summary>
/// One restore, in the order the guards require: the target must be empty, the artifact's table of contents
/// drives pg_restore as <c>pelveza_migrator</c> (stopping at the first object error), and the restored
/// database must then carry the deployment's privilege posture. Each step refuses rather than repairs.
/// </summary>
public static class RestoreOperation
{
    public static ArtifactCheck Run(string host, int port, string targetDatabase, string artifactPath, string? password = null)
    {
        var tool = new PgTool(PackagedPostgres.BinDirectory());
        if (tool.CheckAvailable() is { } missing) return ArtifactCheck.Fail(missing);

        var empty = TargetDatabaseGuard.RequireEmpty(host, port, targetDatabase, password);
        if (!empty.Passed) return empty;

        var toc = tool.ListToc(artifactPath);
        if (toc.ExitCode != 0) return ArtifactCheck.Fail($"The artifact '{artifactPath}' cannot be read ({toc.ExitCode}): {toc.StdErr}");

        var listFile = Path.GetTempFileName();
        try
        {
            File.WriteAllText(listFile, toc.StdOut);
            var restore = tool.RestoreWithList(host, port, targetDatabase, artifactPath, listFile, password);
            if (restore.ExitCode != 0) return ArtifactCheck.Fail($"pg_restore failed ({restore.ExitCode}): {restore.StdErr}");
        }
        finally
        {
            File.Delete(listFile);
        }

        return PrivilegePosture.Verify(host, port, targetDatabase, password);
    }
}
