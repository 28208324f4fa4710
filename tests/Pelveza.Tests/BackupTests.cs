/*
 * Checks that a restore refuses a target database that already holds a table, and provides the
 * per-test databases that the database tests share. ProvisionedDatabase creates the server-wide
 * roles if they are missing and then a uniquely named database. Unless provisioning is turned off,
 * it applies grants and SECURITY DEFINER switch functions inside that database, then sets each
 * function's owner and limits who may execute it. Callers then use Execute or Scalar, or call
 * Migrated to get the schema applied through the migration switch. Dispose drops the database.
 */
using Npgsql;
using Pelveza.DatabaseBackup;
using Xunit;

namespace Pelveza.Tests;

/// <summary>
/// xUnit runs test classes that share a collection name one after another, and the roles created
/// below are shared across the whole server.
/// </summary>
[Collection(ProvisionedDatabase.Collection)]
public class BackupTests
{
    [Fact]
    public void A_restore_into_a_database_that_is_not_empty_is_refused_before_anything_is_restored()
    {
        // With provision false the database is created by pelveza_recovery and gets none of the
        // grants or switch functions; `using` drops it when the test ends.
        using var target = new ProvisionedDatabase("backup", provision: false);
        // This runs with the server's own credentials because no role is passed; one table is
        // enough to make the target non-empty and to give the count of 1 that the assertion
        // expects.
        target.Execute(target.Name, "CREATE TABLE public.left_behind (id int)");

        // The artifact path points at nothing, so the asserted detail shows the refusal came from
        // the emptiness check and not from reading the artifact.
        var refused = RestoreOperation.Run(target.Host, target.Port, target.Name, "/nonexistent/never-read.dump");

        Assert.False(refused.Passed);
        Assert.Contains("is not empty (1 tables)", refused.Detail);
    }
}

/// <summary>
/// A database on the test server (PELVEZA_TEST_POSTGRES), provisioned as Pelveza.PostgresBootstrap provisions <c>pelveza</c>: the
/// same roles and the same in-database statements, for this database's name. Dropped on dispose.
/// </summary>
internal sealed class ProvisionedDatabase : IDisposable
{
    public const string Collection = "the installation's roles";

    /// <summary>
    /// Roles flagged false are created NOLOGIN; each of them is only granted to other roles or made
    /// an owner below, never used as a connection's username.
    /// </summary>
    private static readonly (string Role, bool Login)[] Roles =
    [
        ("pelveza_app", true), ("pelveza_backup", true), ("pelveza_migrator", true), ("pelveza_recovery", true),
        ("pelveza_schema_owner", false), ("pelveza_establishment_observer", true), ("pelveza_migration_authority", false),
        ("pelveza_migration_activation", true), ("pelveza_binding_authority", false), ("pelveza_binding_grantor", false),
        ("pelveza_binding_establishment", true), ("pelveza_binding_activation", true), ("pelveza_system_key_authority", false),
        ("pelveza_system_key_grantor", false), ("pelveza_system_key_enrolment", true), ("pelveza_system_key_activation", true),
        ("pelveza_credential_authority", false), ("pelveza_credential_grantor", false), ("pelveza_credential_enrolment", true),
        ("pelveza_credential_activation", true), ("pelveza_credential_issuance", true), ("pelveza_backup_authority", false),
        ("pelveza_backup_grantor", false), ("pelveza_backup_activation", true),
    ];

    /// <summary>
    /// The server's connection settings; every connection string is a copy of these with the
    /// database, and sometimes the username, replaced.
    /// </summary>
    private readonly NpgsqlConnectionStringBuilder _server;

    public ProvisionedDatabase(string area, bool provision = true)
    {
        _server = new NpgsqlConnectionStringBuilder(TestDatabase.Server);
        // The "N" format gives 32 lowercase hex digits with no hyphens, so the name is a valid
        // unquoted identifier that can be pasted straight into CREATE DATABASE and GRANT, for
        // example "backup_" followed by those digits.
        Name = $"{area}_{Guid.NewGuid():N}";
        foreach (var (role, login) in Roles)
        {
            // Roles are server-wide, so this runs against "postgres", and IF NOT EXISTS lets the
            // next database reuse roles made earlier; the check and the create are not atomic,
            // hence the catch.
            try { Execute("postgres", $"DO $$ BEGIN IF NOT EXISTS (SELECT 1 FROM pg_roles WHERE rolname = '{role}') THEN CREATE ROLE {role} {(login ? "LOGIN" : "NOLOGIN")}; END IF; END $$;"); }
            catch (PostgresException e) when (e.SqlState is "42710" or "23505") { } // made at the same moment by another test
        }
        // This runs every time so the role has CREATEDB even when it already existed without it,
        // which the bare creation on the next line needs.
        Execute("postgres", "ALTER ROLE pelveza_recovery CREATEDB");
        // An unprovisioned database is a bare one, made by pelveza_recovery (CREATEDB): no restore target.
        Execute("postgres", $"CREATE DATABASE {Name}", provision ? null : "pelveza_recovery");
        // A bare database stops here, so the Switches list keeps only its seeded entries and is
        // never applied.
        if (!provision) { return; }

        // Schema ownership, schema grants and functions belong to one database, so these run
        // inside the new one. A SECURITY DEFINER function runs with its owner's rights, so once
        // its owner holds the authority role WITH ADMIN OPTION, a caller allowed only to EXECUTE
        // it can grant or revoke that role.
        foreach (var sql in new[]
        {
            "ALTER SCHEMA public OWNER TO pelveza_schema_owner",
            "GRANT CONNECT ON DATABASE {0} TO pelveza_app, pelveza_migrator, pelveza_migration_activation",
            "GRANT USAGE ON SCHEMA public TO pelveza_app",
            "GRANT pelveza_schema_owner TO pelveza_migration_authority WITH ADMIN OPTION",
            "CREATE OR REPLACE FUNCTION pelveza_activate_migration() RETURNS void LANGUAGE plpgsql SECURITY DEFINER SET search_path = pg_catalog AS 'BEGIN GRANT pelveza_schema_owner TO pelveza_migrator; END;'",
            "CREATE OR REPLACE FUNCTION pelveza_relinquish_migration() RETURNS void LANGUAGE plpgsql SECURITY DEFINER SET search_path = pg_catalog AS 'BEGIN REVOKE pelveza_schema_owner FROM pelveza_migrator; END;'",
            "GRANT CONNECT ON DATABASE {0} TO pelveza_establishment_observer",
            "GRANT USAGE ON SCHEMA public TO pelveza_establishment_observer",
            "GRANT CONNECT ON DATABASE {0} TO pelveza_backup, pelveza_backup_activation",
            "GRANT pelveza_backup_authority TO pelveza_backup_grantor WITH ADMIN OPTION",
            "CREATE OR REPLACE FUNCTION pelveza_activate_backup() RETURNS void LANGUAGE plpgsql SECURITY DEFINER SET search_path = pg_catalog AS 'BEGIN GRANT pelveza_backup_authority TO pelveza_backup; END;'",
            "CREATE OR REPLACE FUNCTION pelveza_relinquish_backup() RETURNS void LANGUAGE plpgsql SECURITY DEFINER SET search_path = pg_catalog AS 'BEGIN REVOKE pelveza_backup_authority FROM pelveza_backup; END;'",
        })
        {
            // Statements containing {0} get the database name; the others pass through Format
            // unchanged because none contains braces.
            Execute(Name, string.Format(sql, Name));
        }

        // The binding, system-key and credential switches, each granting its authority to one actor, as Pelveza.PostgresBootstrap makes them.
        foreach (var (route, authority, actor, activation) in new[]
        {
            ("binding", "pelveza_binding_authority", "pelveza_binding_establishment", "pelveza_binding_activation"),
            ("system_key_enrolment", "pelveza_system_key_authority", "pelveza_system_key_enrolment", "pelveza_system_key_activation"),
            ("credential_establishment", "pelveza_credential_authority", "pelveza_credential_enrolment", "pelveza_credential_activation"),
            ("credential_issuance", "pelveza_credential_authority", "pelveza_credential_issuance", "pelveza_credential_activation"),
        })
        {
            // For example, "pelveza_binding_authority" becomes "pelveza_binding_grantor". Both
            // credential routes share one authority, so they share one grantor, and its admin
            // grant runs twice.
            var grantor = authority.Replace("_authority", "_grantor");
            Execute(Name, $"GRANT CONNECT ON DATABASE {Name} TO {actor}, {activation}");
            Execute(Name, $"GRANT {authority} TO {grantor} WITH ADMIN OPTION");
            // Each route yields a pair of functions, such as pelveza_activate_binding and
            // pelveza_relinquish_binding, both granted to the same activation role.
            foreach (var (verb, statement) in new[] { ("activate", $"GRANT {authority} TO {actor}"), ("relinquish", $"REVOKE {authority} FROM {actor}") })
            {
                Execute(Name, $"CREATE OR REPLACE FUNCTION pelveza_{verb}_{route}() RETURNS void LANGUAGE plpgsql SECURITY DEFINER SET search_path = pg_catalog AS 'BEGIN {statement}; END;'");
                // The property initializer has already run before the constructor body, so these
                // entries are appended after the four seeded ones.
                Switches.Add(($"pelveza_{verb}_{route}", grantor, activation));
            }
        }

        // That makes 4 seeded plus 4 routes × 2, so 12 functions. PostgreSQL gives PUBLIC EXECUTE
        // on new functions, so that right is revoked, leaving the activation role as the only role
        // granted EXECUTE here.
        foreach (var (function, owner, grantee) in Switches)
        {
            Execute(Name, $"ALTER FUNCTION {function}() OWNER TO {owner}");
            Execute(Name, $"REVOKE ALL ON FUNCTION {function}() FROM PUBLIC");
            Execute(Name, $"GRANT EXECUTE ON FUNCTION {function}() TO {grantee}");
        }
    }

    /// <summary>
    /// Each entry is a function, the role set as its owner (which holds the authority with admin
    /// option) and the role allowed to call it.
    /// </summary>
    private List<(string Function, string Owner, string Grantee)> Switches { get; } =
    [
        ("pelveza_activate_migration", "pelveza_migration_authority", "pelveza_migration_activation"),
        ("pelveza_relinquish_migration", "pelveza_migration_authority", "pelveza_migration_activation"),
        ("pelveza_activate_backup", "pelveza_backup_grantor", "pelveza_backup_activation"),
        ("pelveza_relinquish_backup", "pelveza_backup_grantor", "pelveza_backup_activation"),
    ];

    public string Name { get; }

    public string Host => _server.Host!;

    public int Port => _server.Port;

    /// <summary>A database with the schema applied by the migrator, activated and relinquished as Pelveza.PostgresBootstrap allows.</summary>
    public static ProvisionedDatabase Migrated(string area)
    {
        var database = new ProvisionedDatabase(area);
        try
        {
            database.Execute(database.Name, "SELECT pelveza_activate_migration()", "pelveza_migration_activation");
            try { DatabaseMigrator.MigrationOperation.Apply(database.ConnectionString("pelveza_migrator"), "pelveza_schema_owner"); }
            finally { database.Execute(database.Name, "SELECT pelveza_relinquish_migration()", "pelveza_migration_activation"); }
            return database;
        }
        catch
        {
            database.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Pooling is off, so each call opens and closes its own session and no pooled session lingers
    /// against a database that Dispose is about to drop.
    /// </summary>
    public string ConnectionString(string role, string? database = null) =>
        new NpgsqlConnectionStringBuilder(_server.ConnectionString) { Database = database ?? Name, Username = role, Pooling = false }.ConnectionString;

    public void Execute(string database, string sql, string? role = null)
    {
        using var connection = new NpgsqlConnection(role is null
            ? new NpgsqlConnectionStringBuilder(_server.ConnectionString) { Database = database, Pooling = false }.ConnectionString
            : ConnectionString(role, database));
        connection.Open();
        using var command = new NpgsqlCommand(sql, connection);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// The query always runs against this object's database. The unboxing cast needs the exact CLR
    /// type, so count(*), which is a bigint, must be read as Scalar&lt;long&gt;; reading it as int
    /// would throw.
    /// </summary>
    public T Scalar<T>(string role, string sql)
    {
        using var connection = new NpgsqlConnection(ConnectionString(role));
        connection.Open();
        using var command = new NpgsqlCommand(sql, connection);
        return (T)command.ExecuteScalar()!;
    }

    /// <summary>
    /// The drop connects to "postgres" because a session cannot drop the database it is connected
    /// to; FORCE ends any remaining sessions, and IF EXISTS makes a second call harmless.
    /// </summary>
    public void Dispose() => Execute("postgres", $"DROP DATABASE IF EXISTS {Name} WITH (FORCE)");
}
