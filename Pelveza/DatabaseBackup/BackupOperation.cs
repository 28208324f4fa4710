using Npgsql;

namespace Pelveza.DatabaseBackup;

/// <summary>
/// One backup: the backup authority is activated for <c>pelveza_backup</c> through the installation's fixed
/// operation, pg_dump writes a custom-format artifact as that role, the artifact is read back, and the
/// authority is relinquished again whatever happened, so the backup role is dormant between backups.
/// </summary>
public static class BackupOperation
{
    public static ArtifactCheck Run(string host, int port, string database, string artifactPath, string? password = null)
    {
        var tool = new PgTool(PackagedPostgres.BinDirectory());
        if (tool.CheckAvailable() is { } missing) return ArtifactCheck.Fail(missing);

        try
        {
            Switch(host, port, database, "SELECT pelveza_activate_backup()");
        }
        catch (Exception exception) when (exception is NpgsqlException or InvalidOperationException)
        {
            return ArtifactCheck.Fail($"The backup authority could not be activated, so nothing was dumped: {exception.Message}");
        }

        try
        {
            var dump = tool.Dump(host, port, database, artifactPath, password);
            if (dump.ExitCode != 0) return ArtifactCheck.Fail($"pg_dump failed ({dump.ExitCode}): {dump.StdErr}");

            var read = tool.CanRead(artifactPath);
            return read.ExitCode == 0
                ? ArtifactCheck.Ok()
                : ArtifactCheck.Fail($"The artifact '{artifactPath}' was written and cannot be read back ({read.ExitCode}): {read.StdErr}");
        }
        finally
        {
            Switch(host, port, database, "SELECT pelveza_relinquish_backup()");
        }
    }

    /// <summary>Calls one of the backup switches as the activation role, the only role that may call them.</summary>
    private static void Switch(string host, int port, string database, string sql)
    {
        var builder = new NpgsqlConnectionStringBuilder
        {
            Host = host, Port = port, Database = database, Username = "pelveza_backup_activation",
            SslMode = SslMode.Disable
        };
        using var connection = new NpgsqlConnection(builder.ConnectionString);
        connection.Open();
        using var command = new NpgsqlCommand(sql, connection);
        command.ExecuteNonQuery();
    }
}
