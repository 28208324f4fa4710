using Npgsql;

namespace Pelveza.DatabaseBackup;

/// <summary>
/// Refuses a restore target that is not empty.
///
/// "Restoration proceeds only into an explicitly empty target database" is an absolute
/// in this contract, and the required pre-restore action is
/// <i>Create an absent target database</i> — drop and recreate. Dropping is the
/// operator's act and is a different thing from restoring into a database because it
/// could not be dropped.
///
/// A populated target fails here rather than being drained to match. Restoring a
/// completed snapshot over head-table rows either duplicates them or updates them in
/// place; in both cases the verification that follows compares a database that is a
/// mixture of two institutions and can pass against either. An empty target is what
/// makes the verification an assertion rather than an accident.
/// </summary>
public static class TargetDatabaseGuard
{
    /// <summary>
    /// Returns Ok only when public holds no relation of the listed kinds; an unreachable or
    /// unreadable target is refused, never assumed empty.
    /// </summary>
    public static ArtifactCheck RequireEmpty(
        string host, int port, string database, string? password = null)
    {
        // The target is whatever the operator names. Nothing in this codebase owns a
        // database name any more, and connecting by a hard-coded one read another
        // deployment's data and refused it for being populated.
        var builder = new NpgsqlConnectionStringBuilder
        {
            Host = host, Port = port, Database = database, Username = "pelveza_migrator",
            SslMode = SslMode.Disable
        };

        if (!string.IsNullOrEmpty(password)) builder.Password = password;

        try
        {
            using var connection = new NpgsqlConnection(builder.ConnectionString);
            connection.Open();

            using var command = new NpgsqlCommand(
                "SELECT count(*)\n" +
                "  FROM pg_catalog.pg_class c\n" +
                "  JOIN pg_catalog.pg_namespace n ON n.oid = c.relnamespace\n" +
                // ordinary, partitioned, view, materialized view, foreign: a target that
                // carries any of these is not a blank database.
                " WHERE n.nspname = 'public' AND c.relkind IN ('r','p','v','m','f')",
                connection);

            // count(*) returns bigint; Convert.ToInt64 keeps the comparison independent of the
            // boxed type.
            var tables = Convert.ToInt64(command.ExecuteScalar());

            // The count covers views, materialized views and foreign tables too, though the
            // message calls them all tables.
            return tables == 0
                ? ArtifactCheck.Ok()
                : ArtifactCheck.Fail(
                    $"Target database '{database}' is not empty ({tables} tables). Restoration " +
                    $"proceeds only into an empty target; restoring over an existing deployment " +
                    $"is refused.");
        }
        catch (Exception exception) when (exception is NpgsqlException or InvalidOperationException)
        {
            // The exception message is not included, so the operator sees only the three likely
            // causes listed.
            return ArtifactCheck.Fail(
                "The target database could not be verified. Confirm it exists, is reachable, and " +
                "the restore role password is correct.");
        }
    }
}
