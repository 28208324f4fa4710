using Npgsql;

namespace Pelveza.DatabaseMigrator
{
    /// <summary>
    /// Builds migration connection strings for the fixed migrator login.
    /// The password is supplied in memory at migration time; it is never stored by this type.
    /// </summary>
    public sealed class MigratorConnectionFactory
    {
        public const string MigratorRole = "pelveza_migrator";

        private readonly string _host;
        private readonly int _port;
        private readonly string _database;

        public MigratorConnectionFactory(string host, int port, string database)
        {
            _host = host;
            _port = port;
            _database = database;
        }

        public string Build(string password)
        {
            // The builder escapes each value, so a password containing separators or quotes cannot
            // inject extra connection keywords.
            var csb = new NpgsqlConnectionStringBuilder
            {
                Host = _host,
                Port = _port,
                Database = _database,
                Username = MigratorRole,
                Password = password
            };
            return csb.ConnectionString;
        }

        /// <summary>
        /// The unattended connection string, built with no secret in it at all.
        /// </summary>
        /// <remarks>
        /// The role, host, port and database are not secret, and are all this carries; the
        /// password is not part of it.
        ///
        /// The passfile is pointed at an absent path, so no ambient password file supplies a
        /// credential to this connection.
        ///
        /// TLS is off because the lab RSP's cluster has no server certificate.
        /// </remarks>
        public string BuildUnattended()
        {
            var csb = new NpgsqlConnectionStringBuilder
            {
                Host = _host,
                Port = _port,
                Database = _database,
                Username = MigratorRole,
                SslMode = SslMode.Disable,
                Passfile = InertPassfile
            };
            return csb.ConnectionString;
        }

        /// <summary>
        /// A passfile path that cannot name a file, so it is read as an unreadable source
        /// rather than as credentials. Absolute and inside the application's base directory.
        /// </summary>
        public static string InertPassfile { get; } = System.IO.Path.Combine(
            AppContext.BaseDirectory, "pelveza-no-ambient-credential.absent");
    }
}
