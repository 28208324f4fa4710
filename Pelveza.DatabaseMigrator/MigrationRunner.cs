namespace Pelveza.DatabaseMigrator
{
    /// <summary>
    /// Orchestrates one interactive migration run. Separated from Program for testability.
    /// Reads the migrator password at a prompt (server administrator: migrations may alter roles,
    /// row security, and table ownership) and applies pending migrations only. The password
    /// is never logged, echoed, or persisted.
    /// </summary>
    public sealed class MigrationRunner
    {
        private readonly IInteractivePasswordReader _reader;
        private readonly MigratorConnectionFactory _connections;
        private readonly Action<string> _applyMigrations;

        public MigrationRunner(
            IInteractivePasswordReader reader,
            MigratorConnectionFactory connections,
            Action<string>? applyMigrations = null)
        {
            _reader = reader;
            _connections = connections;
            // Without an injected action the one-argument Apply runs, which assumes the schema
            // owner role and reads the static deployment facts.
            _applyMigrations = applyMigrations ?? MigrationOperation.Apply;
        }

        public MigrationRunResult Run()
        {
            var password = _reader.ReadMigratorPassword("pelveza_migrator password: ");
            // Null and empty are both refused before any connection is attempted.
            if (string.IsNullOrEmpty(password))
                return MigrationRunResult.Fail("No password was entered at an interactive prompt. Migration aborted (fail closed).");
            try
            {
                var connectionString = _connections.Build(password);
                // Drops this method's reference to the password; the connection string built from
                // it still holds it.
                password = null!;
                _applyMigrations(connectionString);
            }
            catch (Exception)
            {
                return MigrationRunResult.Fail(
                    "Migration failed. Verify the database is reachable, the migrator role has privileges, and the password is correct.");
            }
            return MigrationRunResult.Ok(
                "Migrations applied (or the database was already current).");
        }
    }

    public sealed record MigrationRunResult(bool Succeeded, int ExitCode, string Message)
    {
        public static MigrationRunResult Ok(string message) => new(true, 0, message);
        public static MigrationRunResult Fail(string message) => new(false, 1, message);
    }
}
