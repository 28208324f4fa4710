using System.Data;
using Npgsql;

namespace Pelveza.DatabaseBackup;

/// <summary>
/// Verifies that a restored database carries the access privileges a Pelveza deployment
/// is required to have.
///
/// A backup and its restore reproduce an institution's accountability record. Privileges
/// are not part of that record as PostgreSQL schema: they live in the catalog, and
/// pg_dump deliberately leaves access control to the target instance. A restore
/// therefore completes without error, and the application then fails on its first
/// request — a perfect replica of a broken source.
///
/// "Structural parity" must mean operational parity. This check is the guarantee:
/// the roles and the exact grants the software needs already exist, so a correct restore
/// reproduces rather than exceeds the source, and verification fails if the restored
/// database does not carry them.
/// </summary>
public static class PrivilegePosture
{
    /// <summary>
    /// Every privilege refusal message begins with this text, including the one produced when the
    /// database cannot be read.
    /// </summary>
    public const string Refusal = "RECOVERY REFUSED -- restored database does not preserve the required Pelveza privilege posture.";


    // ── posture ──────────────────────────────────────────────────────────
    //
    // The runtime role is the role the application connects as.
    // The ownership role is the creating role whose default privileges are checked. Both
    // already exist as roles; restoration neither creates nor alters them.
    private const string RuntimeRole = "pelveza_app";
    /// <summary>
    /// Only the default privileges of this role are read; defaults recorded under any other
    /// creating role do not satisfy the future-table and future-sequence checks.
    /// </summary>
    private const string OwnershipRole = "pelveza_schema_owner";

    /// <summary>
    /// Connects as the migrator role, whose existence is the floor of the deployment and
    /// what restoration itself used, and reads what the restore produced.
    /// </summary>
    public static ArtifactCheck Verify(string host, int port, string database, string? password = null)
    {
        // Connects as pelveza_migrator regardless of caller; SSL is disabled, and the password is
        // set only when one is supplied, otherwise Npgsql's own password sources apply.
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

            var shortfalls = new List<string>();

            // ── roles exist ──────────────────────────────────────────────
            // Checked before any grant, because a grant to a role that does not
            // exist reads as "false" either way and names the wrong defect.
            var roles = Query(connection,
                "SELECT rolname FROM pg_roles WHERE rolname = ANY(@r)",
                command => command.Parameters.AddWithValue("r", new[]
                    { RuntimeRole, "pelveza_backup_authority", "pelveza_migrator" }),
                reader => reader.GetString(0))
                .ToHashSet(StringComparer.Ordinal);

            // Iterates the same three names passed to the query so that each absent role is
            // reported by name; the two lists must be kept identical.
            foreach (var role in new[] { RuntimeRole, "pelveza_backup_authority", "pelveza_migrator" })
                if (!roles.Contains(role))
                    shortfalls.Add($"the role '{role}' does not exist on this PostgreSQL instance");

            // If the roles are absent there is nothing further to check; G8 must refuse
            // cleanly rather than emit a cascade of grant failures against those roles.
            if (shortfalls.Count > 0) return ArtifactCheck.Fail(Describe(database, shortfalls));

            // ── schema usage ─────────────────────────────────────────────
            foreach (var role in new[] { RuntimeRole, "pelveza_backup_authority" })
                if (!Scalar<bool>(connection,
                        "SELECT has_schema_privilege(@role, 'public', 'USAGE')",
                        command => command.Parameters.AddWithValue("role", role)))
                    shortfalls.Add($"{role} does not have USAGE on schema public");

            // ── per-table grants ─────────────────────────────────────────
            // Every table in public is compared against RuntimeAuthorityExpectation.Grants.
            // "Every table has CRUD" is a failure this check does not let through.
            var privileges = Query(connection,
                "SELECT c.relname,\n" +
                "       pg_get_userbyid(c.relowner)                              AS owner,\n" +
                "       has_table_privilege(@app,    c.oid, 'SELECT')            AS app_select,\n" +
                "       has_table_privilege(@app,    c.oid, 'INSERT')            AS app_insert,\n" +
                "       has_table_privilege(@app,    c.oid, 'UPDATE')            AS app_update,\n" +
                "       has_table_privilege(@app,    c.oid, 'DELETE')            AS app_delete,\n" +
                "       has_table_privilege(@backup, c.oid, 'SELECT')            AS backup_select\n" +
                "  FROM pg_class c\n" +
                "  JOIN pg_namespace n ON n.oid = c.relnamespace\n" +
                " WHERE n.nspname = 'public' AND c.relkind = 'r'\n" +
                " ORDER BY c.relname",
                command =>
                {
                    // Role names are bound as parameters and resolved by has_table_privilege; a
                    // name that did not exist would raise an error, which the earlier role check
                    // prevents.
                    command.Parameters.AddWithValue("app", RuntimeRole);
                    command.Parameters.AddWithValue("backup", "pelveza_backup_authority");
                },
                reader => new
                {
                    Name = reader.GetString(0),
                    Owner = reader.GetString(1),
                    AppCrud = new[]
                    {
                        reader.GetBoolean(2), reader.GetBoolean(3), reader.GetBoolean(4), reader.GetBoolean(5)
                    },
                    BackupRead = reader.GetBoolean(6)
                });

            // An empty public schema would otherwise pass every per-table check vacuously, so it
            // is reported as a shortfall of its own.
            if (privileges.Count == 0)
                shortfalls.Add("the restored database has no tables in schema public");

            // Expected access is derived from the expectation rather than restated here.
            // A table the expectation does not govern, or a table whose runtime authority
            // disagrees with it, is a posture this check cannot vouch for. The check fails
            // closed rather than passing something outside its knowledge.
            foreach (var table in privileges)
            {
                // The lookup uses the exact relname, so a table renamed or added since the
                // expectation was written fails here even if its grants are correct.
                if (!RuntimeAuthorityExpectation.Grants.TryGetValue(table.Name, out var expected))
                {
                    shortfalls.Add($"public.{table.Name} is not part of the governed runtime authority matrix");
                }
                else
                {
                    // AllVerbs is zipped by position with AppCrud, so its order must be SELECT,
                    // INSERT, UPDATE, DELETE, matching columns 2 to 5 of the query; reordering
                    // either side silently reports the wrong verbs.
                    var actual = RuntimeAuthorityExpectation.AllVerbs
                        .Where((_, i) => table.AppCrud[i]).ToHashSet(StringComparer.Ordinal);
                    var wanted = expected.ToHashSet(StringComparer.Ordinal);

                    // Missing and excess are reported separately, so a table holding UPDATE where
                    // only SELECT is expected yields one "holds unexpected" line and no "lacks"
                    // line.
                    var missing = wanted.Except(actual).ToArray();
                    if (missing.Length > 0)
                        shortfalls.Add(
                            $"{RuntimeRole} lacks {string.Join(", ", missing)} on public.{table.Name}");

                    // A table should not carry more than the expectation settles.
                    var excess = actual.Except(wanted).ToArray();
                    if (excess.Length > 0)
                        shortfalls.Add(
                            $"{RuntimeRole} holds unexpected {string.Join(", ", excess)} on public.{table.Name}");
                }

                // Every table must be read by the backup authority, or the next backup of
                // a restored database cannot be produced at all. This is the restore
                // anticipating its own next run, which is part of recovery being a loop.
                if (!table.BackupRead)
                    shortfalls.Add($"pelveza_backup_authority lacks SELECT on public.{table.Name}");

                // Ownership is the migrator role, so the next SchemaUpdate can alter the
                // schema without taking ownership from an application role.
                if (!string.Equals(table.Owner, "pelveza_migrator", StringComparison.Ordinal))
                    shortfalls.Add($"public.{table.Name} is owned by {table.Owner}, not pelveza_migrator");
            }

            // ── sequences ────────────────────────────────────────────────
            // Every sequence must be readable by the backup authority as well.
            foreach (var sequence in Query(connection,
                "SELECT c.relname, has_sequence_privilege(@backup, c.oid, 'SELECT')\n" +
                "  FROM pg_class c\n" +
                "  JOIN pg_namespace n ON n.oid = c.relnamespace\n" +
                " WHERE n.nspname = 'public' AND c.relkind = 'S'\n" +
                " ORDER BY c.relname",
                command => command.Parameters.AddWithValue("backup", "pelveza_backup_authority"),
                reader => new { Name = reader.GetString(0), Readable = reader.GetBoolean(1) })
                .Where(s => !s.Readable))
                shortfalls.Add($"pelveza_backup_authority lacks SELECT on sequence public.{sequence.Name}");

            // ── future tables ────────────────────────────────────────────
            // The restore anticipating its own next run: the next SchemaUpdate creates
            // tables, and an unread new table is a deployment that fails again at the
            // same place.
            // Defaults are recorded per creating role and per object type; the defaults
            // checked are those of the schema owner. Tables are 'r', sequences 'S'.
            var defaults = Query(connection,
                "SELECT d.defaclobjtype, a.grantee::regrole::text, a.privilege_type\n" +
                "  FROM pg_default_acl d\n" +
                "  CROSS JOIN LATERAL aclexplode(d.defaclacl) a\n" +
                " WHERE d.defaclrole = @owner::regrole\n" +
                "   AND d.defaclnamespace = 'public'::regnamespace",
                command => command.Parameters.AddWithValue("owner", OwnershipRole),
                reader => (reader.GetChar(0), reader.GetString(1), reader.GetString(2)))
                .ToHashSet();

            // The tuples compare grantee text from regrole, which is the bare role name for these
            // lowercase names; a char 'r' or 'S' must match defaclobjtype exactly.
            if (!defaults.Contains(('r', "pelveza_backup_authority", "SELECT")))
                shortfalls.Add("default privileges do not grant SELECT on future tables to pelveza_backup_authority");
            if (!defaults.Contains(('S', "pelveza_backup_authority", "SELECT")))
                shortfalls.Add("default privileges do not grant SELECT on future sequences to pelveza_backup_authority");

            // Every check runs to completion before returning, so one refusal lists all shortfalls
            // rather than only the first.
            return shortfalls.Count == 0 ? ArtifactCheck.Ok() : ArtifactCheck.Fail(Describe(database, shortfalls));
        }
        catch (Exception exception) when (exception is NpgsqlException or InvalidOperationException)
        {
            // Only connection and query failures become a refusal; any other exception type
            // propagates to the caller.
            return ArtifactCheck.Fail(
                $"{Refusal}{Environment.NewLine}{Environment.NewLine}" +
                $"The restored database could not be read to check its privileges, so the posture is " +
                $"unknown. An unknown posture is refused for the same reason a wrong one is." +
                $"{Environment.NewLine}{Environment.NewLine}  {exception.Message}");
        }
    }

    /// <summary>
    /// Names what is missing and points at the source, because the correct response to
    /// this message is to restore a different artifact — not to grant the privileges
    /// here. Granting from this tool would manufacture an institution the backup never
    /// represented, which is the same dishonesty as rewriting the ledger on the way in.
    /// </summary>
    private static string Describe(string database, IReadOnlyCollection<string> shortfalls)
    {
        // At most twelve shortfalls are listed; for 15 shortfalls the message shows twelve lines
        // and then "... and 3 more".
        var listed = shortfalls.Take(12).Select(s => $"  {s}");
        var more = shortfalls.Count > 12 ? $"{Environment.NewLine}  ... and {shortfalls.Count - 12} more" : "";

        // The refusal text mixes literal newlines with Environment.NewLine, so line endings within
        // the message are not uniform on Windows.
        return $"{Refusal}\n\n" +
               $"'{database}' was restored, but does not carry the access privileges a Pelveza deployment\n" +
               $"requires:\n\n{string.Join(Environment.NewLine, listed)}{more}\n\n" +
               $"Nothing has been granted to repair this, and nothing will be. A restore reproduces the\n" +
               $"institution its backup represents; privileges that did not survive are a fact about the\n" +
               $"artifact, not a gap for this tool to fill with authority nobody granted.\n\n" +
               $"The database is left as restored so it can be examined. Use an artifact taken by this\n" +
               $"deployment's own backup, which carries these privileges.";
    }

    /// <summary>
    /// Runs one parameterised query and materialises every row before the reader is disposed, so
    /// callers may enumerate the result after the next command opens on the same connection.
    /// </summary>
    private static List<T> Query<T>(NpgsqlConnection connection, string sql,
        Action<NpgsqlCommand> bind, Func<NpgsqlDataReader, T> read)
    {
        using var command = new NpgsqlCommand(sql, connection);
        bind(command);
        using var reader = command.ExecuteReader();
        var results = new List<T>();
        while (reader.Read()) results.Add(read(reader));
        return results;
    }

    private static T Scalar<T>(NpgsqlConnection connection, string sql, Action<NpgsqlCommand> bind)
    {
        using var command = new NpgsqlCommand(sql, connection);
        bind(command);
        // The null-forgiving cast assumes the query always returns one non-null value;
        // has_schema_privilege on an existing role and schema does, and a null would throw rather
        // than be counted as false.
        return (T)command.ExecuteScalar()!;
    }
}
