using System;
using System.IO;
using System.Security.Cryptography;

namespace Pelveza.PostgresBootstrap
{
    /// <summary>
    /// The complete identity of one managed PostgreSQL cluster.
    ///
    /// <para>
    /// PELVEZA must never display a single coordinate that is not one of
    /// these. Nearly every outage we have tolerated came from the same
    /// structure: the port a dialog offered as the default and the
    /// service and data directory the helper actually acted on had been
    /// three independent strings that could disagree, so the user
    /// confirmed one and ran the other. A <see cref="PostgresTopology"/>
    /// is constructed once, and every check, repair, marker comparison
    /// and display reads it — none generates a name of its own.
    /// </para>
    /// </summary>
    public sealed record PostgresTopology(
        string ServiceName,
        int Port,
        string DataDirectory,
        string RuntimeDirectory,
        // The owner the cluster is initialized with, and whose role the
        // boot probe reads to confirm ownership. The probe names this
        // role explicitly, so the name has to be part of the declared
        // topology rather than something the probe derives: a derived
        // constant cannot change when the runtime is re-staged under a
        // different user, and a cluster initialized as one role would
        // then be probed as if it were owned by another.
        string BootstrapSuperuser,
        // The account identity of the host that runs the probe. The
        // principal is derived from the FULL service name, because two
        // managed services whose names merely share a prefix must not be
        // found to agree about the same account.
        string HostServiceName)
    {
        /// <summary>
        /// The identity Windows itself assigns this service. It is
        /// derived, never chosen.
        /// </summary>
        public string ServicePrincipal => $@"NT SERVICE\{ServiceName}";

        /// <summary>
        /// The account identity Windows ascribes to the HOST's own service
        /// as the CALLER of this service's functions. Computed from the
        /// host's static unit name — never from the PID of a process that
        /// happens to be executing those functions right now.
        /// </summary>
        public string HostPrincipal => $@"NT SERVICE\{HostServiceName}";

        /// <summary>
        /// The same account identity, in the form PostgreSQL reports it.
        ///
        /// <para>
        /// PostgreSQL strips the domain qualifier when it reports the
        /// authenticated identity to clients. So the form that appears in
        /// the logs and in <c>system_user</c> is the bare service name —
        /// while the account SYSTEM assigns is <c>NT SERVICE\Name</c>.
        /// These are the same principal; the difference is only
        /// representation, and comparing them as though they differed
        /// would declare a healthy identity a mismatch.
        /// </para>
        /// </summary>
        public string HostPrincipalAsAuthenticated => HostServiceName;

        /// <summary>
        /// The name is joined under the runtime bin folder as given, so an executable named
        /// "pg_ctl.exe" resolves to the runtime directory, then bin, then pg_ctl.exe.
        /// </summary>
        public string Executable(string name) =>
            Path.Combine(RuntimeDirectory, "bin", name);

        /// <summary>
        /// Default topology for a given product installation. Port 5433
        /// rather than the conventional 5432, because initialization is
        /// refused when something already listens on the port — and on a
        /// machine that needs PELVEZA, something almost always listens on
        /// 5432.
        /// </summary>
        public static PostgresTopology Default(string installFolder) => new(
            ServiceName: "PelvezaPostgres",
            Port: 5433,
            DataDirectory: Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Pelveza", "pgdata"),
            RuntimeDirectory: Path.Combine(installFolder, "postgres"),
            BootstrapSuperuser: "pelveza_pgowner",
            HostServiceName: "Pelveza");
    }

    /// <summary>
    /// The plain record of what this product has done to a machine.
    ///
    /// <para>
    /// It records the port and the service together with the version
    /// that created the cluster, which makes this the only record on a
    /// machine that ties a named service to a cluster this product
    /// created. That is exactly what a confirmation dialog should read
    /// rather than anything the user types.
    /// </para>
    ///
    /// <para>
    /// It holds no credential. The bootstrap secret must never be
    /// written here; this file exists to be read and displayed.
    /// </para>
    /// </summary>
    public sealed record ClusterMarker(
        string ServiceName,
        int Port,
        string CreatedByVersion)
    {
        /// <summary>
        /// Changing this name orphans every marker already written, since Read would then report
        /// those clusters as unknown.
        /// </summary>
        public const string FileName = "pelveza-cluster.json";

        /// <summary>
        /// The marker always sits directly inside the data directory it describes, which is why
        /// Describes leaves the directory out of the comparison.
        /// </summary>
        public static string PathIn(string dataDirectory) =>
            Path.Combine(dataDirectory, FileName);

        /// <summary>
        /// Reads the marker from a data directory. Returns <c>null</c>
        /// when there is no readable, well-formed marker — the caller
        /// must then treat that as <em>unknown</em>.
        ///
        /// <para>
        /// Never substitute defaults here: a missing marker means the
        /// directory holds an instance nothing has vouched for, and
        /// naming guessed coordinates to a user would direct them at
        /// the wrong thing.
        /// </para>
        /// </summary>
        public static ClusterMarker? Read(string dataDirectory)
        {
            // Only I/O, access and JSON failures are folded into null; any other exception still
            // reaches the caller.
            try
            {
                string path = PathIn(dataDirectory);
                // A missing file is the common unknown case, so it returns null without letting an
                // exception carry it.
                if (!File.Exists(path)) return null;
                // A marker file holding the JSON literal null also yields null here, the same
                // unknown result as a missing file.
                return System.Text.Json.JsonSerializer.Deserialize<ClusterMarker>(File.ReadAllText(path));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                       or System.Text.Json.JsonException)
            {
                // An unreadable or malformed marker is reported exactly like a missing one, so the
                // caller cannot confuse a damaged file with a marker that vouches for something.
                return null;
            }
        }

        public void Write(string dataDirectory)
        {
            // WriteAllText replaces any existing marker in full, so a second write leaves only the
            // latest service, port and version. It throws if the data directory does not exist, so
            // the directory has to be created first.
            File.WriteAllText(
                PathIn(dataDirectory),
                System.Text.Json.JsonSerializer.Serialize(
                    this, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        }

        /// <summary>
        /// Whether this marker describes <paramref name="topology"/>, by
        /// the coordinates that identify a cluster.
        ///
        /// <para>
        /// The data directory is deliberately not compared: the caller
        /// reads the marker <em>out of</em> that directory, so comparing
        /// it back against itself would be vacuous. Service name and port
        /// are the two coordinates that have to agree for the marker to
        /// be evidence about the topology that is about to be acted on.
        /// </para>
        /// </summary>
        public bool Describes(PostgresTopology topology) =>
            string.Equals(ServiceName, topology.ServiceName, StringComparison.OrdinalIgnoreCase)
            && Port == topology.Port;
    }
}
