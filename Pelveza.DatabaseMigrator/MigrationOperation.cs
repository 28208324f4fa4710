/*
 * Migrates a PostgreSQL database through EF Core as the schema owner, then re-asserts each
 * deployment role's table privileges and records the installed edition. The four-argument Apply
 * opens one connection, optionally through a data source that issues SET ROLE. It reads the
 * session identity and applied-migration count, checks that every grantee role exists and that
 * current_user is the owner role, and only then runs Migrate, the grant methods in a fixed order,
 * and the edition insert. An outer finally writes a MigrationInvocationEvidence record whether the
 * call returns or throws, using placeholder values when the run did not finish.
 * MigratorModeSelection separately maps command-line arguments to a MigratorMode.
 */
using Pelveza.Deployment;
using Pelveza.DatabaseBackup;
using Npgsql;
using Npgsql.EntityFrameworkCore.PostgreSQL;
using Pelveza.ExecutionEvidence;
using Pelveza.Composition;
using Pelveza.Persistence.Postgres;
using Microsoft.EntityFrameworkCore;

namespace Pelveza.DatabaseMigrator
{
    /// <summary>
    /// The one migration operation. It connects, applies pending migrations, converges the
    /// grants of the deployment roles onto the schema it has just migrated, records the
    /// installed edition, and disconnects. It refuses before any DDL when a required role is
    /// missing or the session is not acting as the schema owner, and it records the outcome
    /// of every invocation as execution evidence.
    /// </summary>
    public static class MigrationOperation
    {
        /// <summary>
        /// Compared ordinally with current_user before any DDL, passed as the assumed role by the
        /// one-argument Apply, and named as the grantor role in the backup default privileges.
        /// </summary>
        public const string OwnershipRole = "pelveza_schema_owner";
        /// <summary>
        /// These role names are also written out as literals inside the SQL and messages below, so
        /// renaming a role means editing both; RuntimeRole is concatenated only into the runtime
        /// GRANT.
        /// </summary>
        private const string ObserverRole = "pelveza_establishment_observer";
        private const string SystemKeyAuthorityRole = "pelveza_system_key_authority";
        private const string CredentialAuthorityRole = "pelveza_credential_authority";
        private const string BackupAuthorityRole = "pelveza_backup_authority";
        private const string RuntimeRole = "pelveza_app";
        /// <summary>
        /// Only carried into the evidence record; neither flag changes what the migration does.
        /// Read by the one-argument Apply.
        /// </summary>
        public static (bool deploymentReached, bool clusterIdentityVerified) DeploymentFacts { get; set; }
        /// <summary>
        /// Invoked just before the connection is opened; a PostgresException it throws is handled
        /// exactly like a server refusing the connection, setting connectionRefused and
        /// propagating.
        /// </summary>
        public static Action? ConnectionEstablishmentFailure { get; set; }
        /// <summary>
        /// Receives the ordinal current_user comparison, and its return value replaces it, so a
        /// non-null delegate decides whether the ownership check passes regardless of the session's
        /// actual role.
        /// </summary>
        public static Func<bool, bool>? OwnerRoleVerificationResult { get; set; }

        /// <summary>
        /// Matches Action&lt;string&gt;, which lets MigrationRunner use it as its default apply
        /// step; it always assumes OwnershipRole, takes both flags from DeploymentFacts and
        /// discards the returned session evidence.
        /// </summary>
        public static void Apply(string connectionString)
        {
            Apply(connectionString, OwnershipRole, DeploymentFacts.deploymentReached, DeploymentFacts.clusterIdentityVerified);
        }

        /// <summary>
        /// Either returns the before/after session identity or throws; the role-existence and
        /// ownership refusals throw InvalidOperationException before Migrate runs, and no exception
        /// is swallowed here.
        /// </summary>
        public static MigrationSessionEvidence Apply(
            string connectionString,
            string? assumeRole,
            bool deploymentReached = false,
            bool clusterIdentityVerified = false)
        {
            // Only created when a role is assumed; disposed in the outer finally, after the
            // context and its connection are gone.
            NpgsqlDataSource? dataSource = null;
            // The same id goes into the evidence record and into TryWrite, so both name one
            // invocation.
            var invocationId = EvidenceWriter.NewInvocationId();
            MigrationInvocationEvidence? migratedEvidence = null;
            // True once OpenConnection has either thrown a PostgresException or succeeded; it
            // stays false for failures earlier than that, such as an invalid role name, which the
            // fallback record labels Unreached instead of RefusedBeforeDdl.
            var connectionRefused = false;
            var migrated = false;
            // These stay 0 in the fallback record when the failure comes before they are read.
            var appliedBefore = 0;
            var appliedAfter = 0;
            try
            {
                var builder = new DbContextOptionsBuilder<PelvezaDbContext>();
                // With no role to assume, the plain connection string is used, so the ownership
                // check passes only if the login itself is the owner role.
                if (assumeRole is null)
                    builder.UseNpgsql(connectionString);
                else
                {
                    // Throws ArgumentException for a role name that fails validation, before any
                    // connection exists; the outer finally still writes evidence.
                    dataSource = OwnerRoleAssumption.DataSourceAssuming(connectionString, assumeRole);
                    builder.UseNpgsql(dataSource);
                }
                using (var context = new PelvezaDbContext(builder.Options, PersistenceComposition.Modules()))
                {
                    try
                    {
                        ConnectionEstablishmentFailure?.Invoke();
                        // Opening explicitly keeps the connection open until the inner finally, so
                        // the identity reads, Migrate, the grants and the edition insert all run
                        // in one session, under the role set when it was opened.
                        context.Database.OpenConnection();
                    }
                    catch (PostgresException)
                    {
                        connectionRefused = true;
                        throw;
                    }
                    var connection = context.Database.GetDbConnection();
                    // Set after a successful open as well, so from here any failure that leaves
                    // migratedEvidence null is recorded as RefusedBeforeDdl.
                    connectionRefused = true;
                    try
                    {
                        // Captured before any DDL; its CurrentUser drives the ownership decision
                        // and becomes the first field of the returned evidence.
                        var before = IdentityOf(connection);
                        // On an empty database the history table does not exist yet, so this is 0.
                        appliedBefore = AppliedCount(connection);
                        // Each check throws InvalidOperationException when its role is absent, so
                        // the first missing role in this order is the one reported and none of the
                        // later checks run. All of them run before the ownership check.
                        RequireObserverRole(context.Database.GetDbConnection());
                        RequireRuntimeRole(context.Database.GetDbConnection());
                        RequireSystemKeyEnrolmentRole(context.Database.GetDbConnection());
                        RequireCredentialAuthorityRole(context.Database.GetDbConnection());
                        RequireBackupAuthorityRole(context.Database.GetDbConnection());
                        RequireBindingRoles(context.Database.GetDbConnection());
                        // Example: login pelveza_migrator with SET ROLE pelveza_schema_owner reads
                        // back current_user pelveza_schema_owner and passes; without assumeRole
                        // the same login reads pelveza_migrator and is refused. The comparison is
                        // ordinal, so case matters.
                        var ownerRoleReached = string.Equals(before.CurrentUser, OwnershipRole, StringComparison.Ordinal);
                        var ownerRoleVerification = OwnerRoleVerificationResult;
                        if (ownerRoleVerification is not null)
                            ownerRoleReached = ownerRoleVerification(ownerRoleReached);
                        if (!ownerRoleReached)
                            throw new InvalidOperationException(
                                $"The migration session is acting as '{before.CurrentUser}', and this operation applies " +
                                $"DDL only as '{OwnershipRole}'. Refused before anything was migrated: whether the " +
                                "server would have permitted the statements is not the question this refuses on.");
                        // Applies pending EF Core migrations. On an already current database it
                        // applies nothing, but the grants and edition insert below still run, so
                        // every successful call re-converges privileges.
                        context.Database.Migrate();
                        // The grants must follow Migrate because they name tables the migrations
                        // create, and a GRANT on a table that does not exist fails.
                        GrantObserverReads(connection);
                        GrantBindingAuthorityWrites(connection);
                        GrantSystemKeyEnrolmentWrites(connection);
                        GrantCredentialAuthorityWrites(connection);
                        GrantBackupAuthorityReads(connection);
                        GrantRuntimeRole(connection);
                        // Runs last among the writes and may insert nothing, depending on
                        // InstalledEditionSource.
                        RecordInstalledEdition(connection);
                        var after = IdentityOf(connection);
                        appliedAfter = AppliedCount(connection);
                        migrated = true;
                        // The two true literals sit where the fallback record puts
                        // connectionRefused and migrated. The pid comparison is true only when the
                        // server's pg_backend_pid() equals the client's ProcessID and is non-zero;
                        // BackendPidOf returns 0 for a non-Npgsql connection, which makes it
                        // false. The next boolean repeats the ownership comparison against the
                        // after identity.
                        migratedEvidence = new MigrationInvocationEvidence(
                            invocationId,
                            deploymentReached,
                            clusterIdentityVerified,
                            true,
                            true,
                            after.CurrentUser,
                            after.SessionUser,
                            after.BackendPid,
                            BackendPidOf(connection),
                            after.BackendPid == BackendPidOf(connection) && after.BackendPid != 0,
                            string.Equals(after.CurrentUser, OwnershipRole, StringComparison.Ordinal),
                            appliedBefore,
                            appliedAfter,
                            "Migrated");
                        // The value is delivered only after both finally blocks, including the
                        // evidence write, have run.
                        return new MigrationSessionEvidence(
                            before.CurrentUser,
                            after.CurrentUser,
                            after.SessionUser,
                            after.CurrentDatabase);
                    }
                    finally
                    {
                        // Runs even when a check throws, so the exception propagates with the
                        // session already closed.
                        context.Database.CloseConnection();
                    }
                }
            }
            finally
            {
                // Null-conditional because no data source exists when no role was assumed;
                // disposed before the evidence is written.
                dataSource?.Dispose();
                // TryWrite's return value is ignored. When migratedEvidence is null, the record
                // carries "(none)" identities, zero pids and false for both comparisons, with the
                // outcome label chosen by connectionRefused.
                _ = EvidenceWriter.TryWrite("migration", invocationId, migratedEvidence ??
                    new MigrationInvocationEvidence(
                        invocationId,
                        deploymentReached,
                        clusterIdentityVerified,
                        connectionRefused,
                        migrated,
                        "(none)",
                        "(none)",
                        0,
                        0,
                        false,
                        false,
                        appliedBefore,
                        appliedAfter,
                        connectionRefused ? "RefusedBeforeDdl" : "Unreached"));
            }
        }

        /// <summary>
        /// to_regclass yields null rather than an error for a missing relation, and a null or
        /// non-boolean scalar is treated as absent and returns 0. Example: after three applied
        /// migrations the second query returns bigint 3, converted to int 3.
        /// </summary>
        private static int AppliedCount(System.Data.Common.DbConnection connection)
        {
            using var command = connection.CreateCommand();
            command.CommandText =
                "select to_regclass('public.\"__EFMigrationsHistory\"') is not null";
            if (command.ExecuteScalar() is not true) return 0;
            using var count = connection.CreateCommand();
            count.CommandText = "select count(*) from public.\"__EFMigrationsHistory\"";
            return Convert.ToInt32(count.ExecuteScalar());
        }

        /// <summary>
        /// Role names are unique in pg_roles, so the count is 0 or 1; this check refuses only on 0.
        /// </summary>
        private static void RequireObserverRole(System.Data.Common.DbConnection connection)
        {
            using var command = connection.CreateCommand();
            command.CommandText =
                "select count(*) from pg_roles where rolname = 'pelveza_establishment_observer'";
            if (Convert.ToInt32(command.ExecuteScalar()) == 0)
                throw new InvalidOperationException(
                    "The role 'pelveza_establishment_observer' does not exist in this cluster. The migration " +
                    "is refused before anything is applied: it must grant that role the two governance reads " +
                    "the establishment endpoint depends on, and an installation whose constitutional observer " +
                    "cannot observe it is the state those grants exist to make unreachable. Provision the " +
                    "role, then migrate.");
        }

        /// <summary>
        /// Only adds SELECT: unlike the other grant methods, nothing is revoked first, so
        /// privileges the observer already holds on these tables remain. The history table name is
        /// quoted because it is mixed case.
        /// </summary>
        private static void GrantObserverReads(System.Data.Common.DbConnection connection)
        {
            foreach (var table in new[] { "\"__EFMigrationsHistory\"", "binding_establishment_detail", "system_verification_keys" })
            {
                using var grant = connection.CreateCommand();
                grant.CommandText = "GRANT SELECT ON TABLE public." + table + " TO pelveza_establishment_observer";
                grant.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Each table is revoked in full and then granted its exact set, so the result is the same
        /// whatever the role held before. pelveza_binding_establishment gets schema USAGE without a
        /// prior schema revoke.
        /// </summary>
        private static void GrantBindingAuthorityWrites(System.Data.Common.DbConnection connection)
        {
            void Exec(string sql)
            {
                using var command = connection.CreateCommand();
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }

            Exec("REVOKE ALL ON SCHEMA public FROM pelveza_binding_authority");
            Exec("GRANT USAGE ON SCHEMA public TO pelveza_binding_authority");
            foreach (var table in new[] { "occurrences", "binding_establishment_detail" })
            {
                Exec("REVOKE ALL ON TABLE public." + table + " FROM pelveza_binding_authority");
                Exec("GRANT INSERT, SELECT ON TABLE public." + table + " TO pelveza_binding_authority");
            }

            Exec("GRANT USAGE ON SCHEMA public TO pelveza_binding_establishment");
            foreach (var table in new[] { "principals", "standing_assignments", "passphrase_verifiers", "institutional_configuration" })
            {
                Exec("REVOKE ALL ON TABLE public." + table + " FROM pelveza_binding_establishment");
                Exec("GRANT SELECT ON TABLE public." + table + " TO pelveza_binding_establishment");
            }
        }

        /// <summary>
        /// Parameterised by role name; refuses when the count is anything other than 1, and a null
        /// scalar counts as 0.
        /// </summary>
        private static void RequireBindingRoles(System.Data.Common.DbConnection connection)
        {
            foreach (var role in new[] { "pelveza_binding_authority", "pelveza_binding_establishment" })
            {
                using var command = connection.CreateCommand();
                command.CommandText = "select count(*) from pg_roles where rolname = @role";
                var parameter = command.CreateParameter();
                parameter.ParameterName = "role";
                parameter.Value = role;
                command.Parameters.Add(parameter);
                if (Convert.ToInt64(command.ExecuteScalar() ?? 0L) != 1)
                    throw new InvalidOperationException(
                        "The role '" + role + "' does not exist in this cluster. The migration is " +
                        "refused before any DDL: the binding power it must grant post-DDL has no grantee.");
            }
        }

        /// <summary>
        /// Same shape as RequireObserverRole: refuses only when no row matches.
        /// </summary>
        private static void RequireSystemKeyEnrolmentRole(System.Data.Common.DbConnection connection)
        {
            using var command = connection.CreateCommand();
            command.CommandText =
                "select count(*) from pg_roles where rolname = 'pelveza_system_key_authority'";
            if (Convert.ToInt32(command.ExecuteScalar()) == 0)
                throw new InvalidOperationException(
                    "The role 'pelveza_system_key_authority' does not exist in this cluster. The migration is " +
                    "refused before anything is applied: it must grant that role the reads and writes the RSP " +
                    "recovery-key enrolment depends on, and an installation whose recovery bootstrap has no home " +
                    "for the public verification key is the state that grant exists to make unreachable. " +
                    "Provision the role, then migrate.");
        }

        /// <summary>
        /// Schema privileges are revoked before USAGE is granted back, and each table is revoked
        /// before its grant, so rerunning converges to the same set.
        /// </summary>
        private static void GrantSystemKeyEnrolmentWrites(System.Data.Common.DbConnection connection)
        {
            void Exec(string sql)
            {
                using var command = connection.CreateCommand();
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }

            Exec("REVOKE ALL ON SCHEMA public FROM pelveza_system_key_authority");
            Exec("GRANT USAGE ON SCHEMA public TO pelveza_system_key_authority");
            Exec("REVOKE ALL ON TABLE public.system_verification_keys FROM pelveza_system_key_authority");
            Exec("GRANT INSERT, SELECT ON TABLE public.system_verification_keys TO pelveza_system_key_authority");
            Exec("REVOKE ALL ON TABLE public.principals FROM pelveza_system_key_authority");
            Exec("GRANT SELECT ON TABLE public.principals TO pelveza_system_key_authority");
            Exec("REVOKE ALL ON TABLE public.occurrences FROM pelveza_system_key_authority");
            Exec("GRANT INSERT ON TABLE public.occurrences TO pelveza_system_key_authority");
        }

        private static void RequireCredentialAuthorityRole(System.Data.Common.DbConnection connection)
        {
            using var command = connection.CreateCommand();
            command.CommandText =
                "select count(*) from pg_roles where rolname = 'pelveza_credential_authority'";
            if (Convert.ToInt64(command.ExecuteScalar() ?? 0L) != 1)
                throw new InvalidOperationException(
                    "The role 'pelveza_credential_authority' does not exist in this cluster. The migration is " +
                    "refused before any DDL: the first-credential power it must grant post-DDL has no grantee.");
        }

        /// <summary>
        /// Same revoke-then-grant convergence as the other authority roles; passphrase_verifiers is
        /// the only table here that receives both SELECT and INSERT.
        /// </summary>
        private static void GrantCredentialAuthorityWrites(System.Data.Common.DbConnection connection)
        {
            void Exec(string sql)
            {
                using var command = connection.CreateCommand();
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }

            Exec("REVOKE ALL ON SCHEMA public FROM pelveza_credential_authority");
            Exec("GRANT USAGE ON SCHEMA public TO pelveza_credential_authority");
            Exec("REVOKE ALL ON TABLE public.principals FROM pelveza_credential_authority");
            Exec("GRANT SELECT ON TABLE public.principals TO pelveza_credential_authority");
            Exec("REVOKE ALL ON TABLE public.standing_assignments FROM pelveza_credential_authority");
            Exec("GRANT SELECT ON TABLE public.standing_assignments TO pelveza_credential_authority");
            Exec("REVOKE ALL ON TABLE public.passphrase_verifiers FROM pelveza_credential_authority");
            Exec("GRANT SELECT, INSERT ON TABLE public.passphrase_verifiers TO pelveza_credential_authority");
            Exec("REVOKE ALL ON TABLE public.occurrences FROM pelveza_credential_authority");
            Exec("GRANT INSERT ON TABLE public.occurrences TO pelveza_credential_authority");
        }

        private static void RequireBackupAuthorityRole(System.Data.Common.DbConnection connection)
        {
            using var command = connection.CreateCommand();
            command.CommandText =
                "select count(*) from pg_roles where rolname = 'pelveza_backup_authority'";
            if (Convert.ToInt64(command.ExecuteScalar() ?? 0L) != 1)
                throw new InvalidOperationException(
                    "The role 'pelveza_backup_authority' does not exist in this cluster. The migration is " +
                    "refused before any DDL: the backup read power it must grant post-DDL has no grantee.");
        }

        /// <summary>
        /// Revokes across every existing table and sequence in the schema before granting SELECT
        /// back, which strips any write privilege the role held. ON ALL TABLES covers only objects
        /// that exist now; the two ALTER DEFAULT PRIVILEGES statements extend SELECT to tables and
        /// sequences that OwnershipRole creates later in public, without rerunning this method.
        /// </summary>
        private static void GrantBackupAuthorityReads(System.Data.Common.DbConnection connection)
        {
            void Exec(string sql)
            {
                using var command = connection.CreateCommand();
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }

            Exec("REVOKE ALL ON ALL TABLES IN SCHEMA public FROM pelveza_backup_authority");
            Exec("REVOKE ALL ON ALL SEQUENCES IN SCHEMA public FROM pelveza_backup_authority");
            Exec("REVOKE ALL ON SCHEMA public FROM pelveza_backup_authority");
            Exec("GRANT USAGE ON SCHEMA public TO pelveza_backup_authority");
            Exec("GRANT SELECT ON ALL TABLES IN SCHEMA public TO pelveza_backup_authority");
            Exec("GRANT SELECT ON ALL SEQUENCES IN SCHEMA public TO pelveza_backup_authority");
            Exec("ALTER DEFAULT PRIVILEGES FOR ROLE " + OwnershipRole +
                " IN SCHEMA public GRANT SELECT ON TABLES TO pelveza_backup_authority");
            Exec("ALTER DEFAULT PRIVILEGES FOR ROLE " + OwnershipRole +
                " IN SCHEMA public GRANT SELECT ON SEQUENCES TO pelveza_backup_authority");
        }

        /// <summary>
        /// Inserts only when InstalledEditionSource returns exactly "Enterprise"; null or any other
        /// value, including a different case, returns without writing. ON CONFLICT DO NOTHING keeps
        /// the first RecordedAt on later runs and needs a unique constraint or index on "Edition".
        /// </summary>
        private static void RecordInstalledEdition(System.Data.Common.DbConnection connection)
        {
            if (!string.Equals(InstalledEditionSource(), "Enterprise", StringComparison.Ordinal)) return;
            using var command = connection.CreateCommand();
            command.CommandText =
                "INSERT INTO public.edition_marks (\"Edition\", \"RecordedAt\") " +
                "VALUES ('Enterprise', now()) ON CONFLICT (\"Edition\") DO NOTHING";
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Same shape as RequireObserverRole: refuses only when no row matches.
        /// </summary>
        private static void RequireRuntimeRole(System.Data.Common.DbConnection connection)
        {
            using var command = connection.CreateCommand();
            command.CommandText = "select count(*) from pg_roles where rolname = 'pelveza_app'";
            if (Convert.ToInt32(command.ExecuteScalar()) == 0)
                throw new InvalidOperationException(
                    "The role 'pelveza_app' does not exist in this cluster. The migration is refused before anything is " +
                    "applied: it must converge that role onto the frozen runtime authority matrix, and an " +
                    "installation whose serving host has no data access is the state those grants exist to make " +
                    "unreachable. Provision the role, then migrate.");
        }

        // Convergence of the runtime role onto the frozen runtime authority (MATRIX.md). Each
        // granted table's privileges are REVOKEd for the role before the exact set is granted:
        // the deployment role is reusable, so a privilege this migration does not assert must
        // not be the privilege that stands.
        // The matrix is the one the restore check verifies against; every table name is quoted here.
        private static readonly IReadOnlyList<(string Table, string[] Privileges)> RuntimeMatrix =
            RuntimeAuthorityExpectation.Grants.Select(g => ("\"" + g.Key + "\"", g.Value)).ToArray();

        /// <summary>
        /// For each table in RuntimeMatrix, all privileges are revoked and then exactly the listed
        /// ones are granted; an empty list leaves pelveza_app with no privilege on that table.
        /// Tables not in the matrix are not touched, and schema USAGE is granted without a prior
        /// revoke.
        /// </summary>
        private static void GrantRuntimeRole(System.Data.Common.DbConnection connection)
        {
            void Exec(string sql)
            {
                using var command = connection.CreateCommand();
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }

            Exec("GRANT USAGE ON SCHEMA public TO pelveza_app");
            foreach (var (table, privileges) in RuntimeMatrix)
            {
                Exec("REVOKE ALL ON TABLE public." + table + " FROM pelveza_app");
                if (privileges.Length != 0)
                    Exec("GRANT " + string.Join(", ", privileges) +
                        " ON TABLE public." + table + " TO " + RuntimeRole);
            }
        }

        /// <summary>
        /// Settable so the edition decision can be replaced; read each time RecordInstalledEdition
        /// runs.
        /// </summary>
        public static Func<string?> InstalledEditionSource { get; set; } = () => InstalledEdition.Read(null);

        /// <summary>
        /// Example: logging in as pelveza_migrator and assuming the owner role gives CurrentUser
        /// pelveza_schema_owner and SessionUser pelveza_migrator, since SET ROLE changes only
        /// current_user. The fourth field is always empty here because version() is not queried.
        /// </summary>
        private static ServerIdentity IdentityOf(System.Data.Common.DbConnection connection)
        {
            using var command = connection.CreateCommand();
            command.CommandText = "select current_user, session_user, current_database(), pg_backend_pid()";
            using var reader = command.ExecuteReader();
            // With no row, this yields placeholder names and pid 0, which makes the evidence pid
            // comparison false.
            if (!reader.Read()) return new ServerIdentity(
                "(no row)",
                "(no row)",
                "(no row)",
                string.Empty,
                0);
            return new ServerIdentity(
                reader.GetString(0),
                reader.GetString(1),
                reader.GetString(2),
                string.Empty,
                reader.GetInt32(3));
        }

        /// <summary>
        /// ProcessID is the backend process id Npgsql holds for the open connection; any other
        /// connection type yields 0.
        /// </summary>
        private static int BackendPidOf(System.Data.Common.DbConnection connection)
        {
            return connection is NpgsqlConnection npgsqlConnection ? npgsqlConnection.ProcessID : 0;
        }

        /// <summary>
        /// Reads the identity the migrator session reaches under a candidate connection
        /// string, with the same derivation the refusal applies, so a rehearsal exercises the
        /// refusal rather than a second reading of it.
        /// </summary>
        public static ServerIdentity ReadIdentity(string connectionString)
        {
            // Uses the connection string as given, with no SET ROLE issued, so current_user is the
            // login's own role.
            using var connection = new NpgsqlConnection(connectionString);
            connection.Open();
            using var command = new NpgsqlCommand(
                "select current_user, session_user, current_database(), version()",
                connection);
            using var reader = command.ExecuteReader();
            // The pid is always 0 here, and the fourth field holds the server's version() text.
            return reader.Read()
                ? new ServerIdentity(
                    reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3), 0)
                : new ServerIdentity("(no row)", "(no row)", "(no row)", "(no row)", 0);
        }
    }

    /// <summary>The one place the argument grammar is decided, so the two cannot drift.</summary>
    public static class MigratorModeSelection
    {
        public const string UnattendedToken = "unattended";

        /// <summary>
        /// An empty array short-circuits before args[0] is read, so no arguments also yields
        /// Interactive.
        /// </summary>
        public static MigratorMode Select(string[] args)
        {
            // Exact and positional: the first argument must be `unattended`. Anything else
            // (a stray token, a different case) is the interactive path — the mode that refuses
            // outright when there is no terminal to ask of, which is the safe failure direction.
            return args.Length > 0 && string.Equals(args[0], UnattendedToken, StringComparison.Ordinal)
                ? MigratorMode.Unattended
                : MigratorMode.Interactive;
        }
    }
}
