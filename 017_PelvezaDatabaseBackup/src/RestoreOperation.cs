using Npgsql;

namespace Pelveza.DatabaseBackup;

/// <summary>
/// One restore, in the order the guards require: the target must be empty, the artifact's table of contents
/// drives pg_restore as <c>pelveza_migrator</c> (stopping at the first object error), and the restored
/// database must then carry the deployment's privilege posture. Each step refuses rather than repairs.
/// The target is made empty beforehand by <c>pelveza_recovery</c> (CREATEDB), and the migration authority is
/// active for <c>pelveza_migrator</c> while it restores, since the artifact carries the schema owner's
/// default privileges.
/// </summary>
public static class RestoreOperation
{
    public static ArtifactCheck Run(string host, int port, string targetDatabase, string artifactPath, string? password = null)
    {
        var tool = new PgTool(PackagedPostgres.BinDirectory());
        if (tool.CheckAvailable() is { } missing) return ArtifactCheck.Fail(missing);

        var empty = TargetDatabaseGuard.RequireEmpty(host, port, targetDatabase, password);
        if (!empty.Passed) return empty;

        try
        {
            // From PostgreSQL 15 a new database's public schema belongs to its owner (here pelveza_recovery),
            // and no one else may create in it; the restoring role is given that one privilege.
            var recovery = new NpgsqlConnectionStringBuilder
            {
                Host = host, Port = port, Database = targetDatabase, Username = "pelveza_recovery", SslMode = SslMode.Disable
            };
            using var connection = new NpgsqlConnection(recovery.ConnectionString);
            connection.Open();
            using var grant = new NpgsqlCommand("GRANT CREATE ON SCHEMA public TO pelveza_migrator", connection);
            grant.ExecuteNonQuery();
        }
        catch (Exception exception) when (exception is NpgsqlException or InvalidOperationException)
        {
            return ArtifactCheck.Fail($"pelveza_recovery could not open the target's schema to the restore: {exception.Message}");
        }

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
