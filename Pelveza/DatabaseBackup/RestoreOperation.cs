using System.Text.RegularExpressions;
using Npgsql;

namespace Pelveza.DatabaseBackup;

/// <summary>
/// One restore, in the order the guards require: the target must be empty and already provide the
/// installation substrate, the artifact's table of contents without that substrate drives pg_restore as
/// <c>pelveza_migrator</c> (stopping at the first object error), and the restored database must then carry the
/// deployment's privilege posture. Each step refuses rather than repairs. The target is the database Pelveza.PostgresBootstrap
/// provisions, and the migration authority is active for <c>pelveza_migrator</c> while it restores, since the
/// artifact carries the schema owner's default privileges.
/// </summary>
public static class RestoreOperation
{
    public static ArtifactCheck Run(string host, int port, string targetDatabase, string artifactPath, string? password = null)
    {
        var tool = new PgTool(PackagedPostgres.BinDirectory());
        if (tool.CheckAvailable() is { } missing) return ArtifactCheck.Fail(missing);

        var empty = TargetDatabaseGuard.RequireEmpty(host, port, targetDatabase, password);
        if (!empty.Passed) return empty;

        var substrate = RequireSubstrate(host, port, targetDatabase, password);
        if (!substrate.Passed) return substrate;

        var toc = tool.ListToc(artifactPath);
        if (toc.ExitCode != 0) return ArtifactCheck.Fail($"The artifact '{artifactPath}' cannot be read ({toc.ExitCode}): {toc.StdErr}");

        var listFile = Path.GetTempFileName();
        try
        {
            // The target keeps its own substrate: the artifact's copy of each function and its grants is left out.
            File.WriteAllLines(listFile, toc.StdOut.Split('\n').Select(line =>
                SubstrateEntry.Match(line) is { Success: true } entry
                && InstallationSubstrate.FunctionNames.Contains(entry.Groups[1].Value) ? ";" + line : line));
            var restore = tool.RestoreWithList(host, port, targetDatabase, artifactPath, listFile, password);
            if (restore.ExitCode != 0) return ArtifactCheck.Fail($"pg_restore failed ({restore.ExitCode}): {restore.StdErr}");
        }
        finally
        {
            File.Delete(listFile);
        }

        return PrivilegePosture.Verify(host, port, targetDatabase, password);
    }

    // A table-of-contents line of a function in public or of its grants, e.g.
    // "215; 1255 16387 FUNCTION public pelveza_activate_backup() owner" or "3346; 0 0 ACL public FUNCTION pelveza_activate_backup() owner".
    private static readonly Regex SubstrateEntry = new(@"^\d+; \d+ \d+ (?:FUNCTION|ACL) public (?:FUNCTION )?(\w+)\(\) ");

    /// <summary>
    /// Refuses a target that does not provide each function of <see cref="InstallationSubstrate"/> as it is described:
    /// present in public, owned by its Owner, executable by its ExecuteGrantee, with the required search_path.
    /// </summary>
    private static ArtifactCheck RequireSubstrate(string host, int port, string database, string? password)
    {
        var builder = new NpgsqlConnectionStringBuilder
        {
            Host = host, Port = port, Database = database, Username = "pelveza_migrator", SslMode = SslMode.Disable
        };
        if (!string.IsNullOrEmpty(password)) builder.Password = password;

        try
        {
            using var connection = new NpgsqlConnection(builder.ConnectionString);
            connection.Open();
            foreach (var function in InstallationSubstrate.Functions)
            {
                using var command = new NpgsqlCommand(
                    "SELECT pg_catalog.pg_get_userbyid(p.proowner) = @owner" +
                    " AND pg_catalog.has_function_privilege(@grantee::name, p.oid, 'EXECUTE')" +
                    " AND p.proconfig @> ARRAY['search_path=' || @path]" +
                    "  FROM pg_catalog.pg_proc p" +
                    " WHERE p.pronamespace = 'public'::regnamespace AND p.proname = @name AND p.pronargs = 0",
                    connection);
                command.Parameters.AddWithValue("owner", function.Owner);
                command.Parameters.AddWithValue("grantee", function.ExecuteGrantee);
                command.Parameters.AddWithValue("path", InstallationSubstrate.RequiredSearchPath);
                command.Parameters.AddWithValue("name", function.Name);
                if (command.ExecuteScalar() is not true)
                {
                    return ArtifactCheck.Fail(
                        $"Target database '{database}' does not provide {function.Name}() owned by {function.Owner}, " +
                        $"executable by {function.ExecuteGrantee}, with search_path {InstallationSubstrate.RequiredSearchPath}. " +
                        "Restoration proceeds only into the database Pelveza.PostgresBootstrap provisions; nothing was restored.");
                }
            }

            return ArtifactCheck.Ok();
        }
        catch (Exception exception) when (exception is NpgsqlException or InvalidOperationException)
        {
            return ArtifactCheck.Fail($"The target's activation functions could not be read: {exception.Message}");
        }
    }
}
