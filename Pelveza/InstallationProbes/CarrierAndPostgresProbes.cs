using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text.Json;
using Pelveza.InstallationModel;
using Npgsql;

namespace Pelveza.InstallationProbes;

/// <summary>
/// Probes for the carrier coordinate constitution and its available residue
/// (<em>C-1-Probes</em>): read-only inspections of coordinate text.
/// </summary>
/// <remarks>
/// Only the single authoritative entry is a coordinate; no other keys
/// present in the container are read for coordinate purposes.
/// </remarks>
public static class CarrierProbe
{
    /// <summary>The single authoritative container key.</summary>
    public const string ConnectionName = "Authoritative";

    /// <summary>Observes <c>appsettings.json</c> at <paramref name="path"/>.</summary>
    public static RawCoordinateRead ReadConstitutional(string path)
        => Read(path, CoordinateSourceCategory.ConstitutionalCarrier);

    /// <summary>
    /// Observes persistent carrier residue: every
    /// <c>appsettings.json.before-recovery-*</c> sibling in deterministic
    /// ordinal filename order; absence yields an empty sequence.
    /// </summary>
    public static IReadOnlyList<RawCoordinateRead> ReadResidue(string carrierPath)
    {
        // GetFullPath lets a bare file name resolve against the current directory. For
        // "appsettings.json" the pattern becomes "appsettings.json.before-recovery-*".
        var directory = Path.GetDirectoryName(Path.GetFullPath(carrierPath))!;
        var pattern = Path.GetFileName(carrierPath) + ".before-recovery-*";
        // EnumerateFiles throws on a missing directory, so that case returns the empty sequence
        // first.
        if (!Directory.Exists(directory))
        {
            return Array.Empty<RawCoordinateRead>();
        }

        return Directory.EnumerateFiles(directory, pattern)
            .OrderBy(p => p, StringComparer.Ordinal)
            .Select(p => Read(p, CoordinateSourceCategory.LegacyResidue))
            .ToList();
    }

    private static RawCoordinateRead Read(string path, CoordinateSourceCategory category)
    {
        string text;
        try
        {
            // File.Exists also returns false when access is denied, so an unreadable path can show
            // as Unavailable.
            if (!File.Exists(path))
            {
                return new RawCoordinateRead(category, ObservationOutcome.Absent, null);
            }

            text = File.ReadAllText(path);
        }
        catch (IOException)
        {
            // A file deleted between the Exists check and the read throws FileNotFoundException,
            // an IOException, and so lands here rather than as Unavailable.
            return new RawCoordinateRead(category, ObservationOutcome.Refused, null);
        }
        catch (UnauthorizedAccessException)
        {
            return new RawCoordinateRead(category, ObservationOutcome.Refused, null);
        }

        return CoordinateText.Parse(text, category);
    }
}

/// <summary>
/// Probe for the ambient process connection-coordinate override
/// (<c>ConnectionStrings__Authoritative</c>): read-only environment
/// inspection (<em>C-3</em>). Unset/blank observes Unavailable; set →
/// Structured coordinate; a set string that fails structurally → Malformed.
/// </summary>
public static class BypassProbe
{
    /// <summary>The ambient override variable.</summary>
    public const string Variable = "ConnectionStrings__Authoritative";

    public static RawCoordinateRead Read()
    {
        var raw = Environment.GetEnvironmentVariable(Variable);
        // A whitespace-only value counts as unset.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return new RawCoordinateRead(CoordinateSourceCategory.BypassEnvironment, ObservationOutcome.Absent, null);
        }

        return CoordinateText.ParseConnectionString(raw, CoordinateSourceCategory.BypassEnvironment);
    }
}

/// <summary>
/// The ordinary coordinate read path shared by the probes and the refusal
/// surface (<em>C-1</em>).
/// </summary>
public static class CoordinateText
{
    /// <summary>The canonical coordinate identity: <c>Host:Port/Database</c>.</summary>
    public static string Canonical(string host, int port, string database)
        => $"{host}:{port}/{database}";

    /// <summary>Parses a carrier container's single coordinate entry.</summary>
    public static RawCoordinateRead Parse(string containerJson, CoordinateSourceCategory category)
    {
        string? value;
        try
        {
            using var document = JsonDocument.Parse(containerJson);
            // TryGetProperty throws InvalidOperationException when the root is not an object, and
            // GetString throws it for a non-string value. Both end up Malformed.
            value = document.RootElement.TryGetProperty("ConnectionStrings", out var strings)
                    && strings.TryGetProperty(CarrierProbe.ConnectionName, out var coordinate)
                ? coordinate.GetString()
                : null;
        }
        catch (JsonException)
        {
            return new RawCoordinateRead(category, ObservationOutcome.Malformed, null);
        }
        catch (InvalidOperationException)
        {
            return new RawCoordinateRead(category, ObservationOutcome.Malformed, null);
        }

        // A missing key or a JSON null is Malformed, not Unavailable. Only an absent file is
        // Unavailable.
        return value is null
            ? new RawCoordinateRead(category, ObservationOutcome.Malformed, null)
            : ParseConnectionString(value, category);
    }

    /// <summary>Parses a raw coordinate string (carrier entry or ambient override).</summary>
    public static RawCoordinateRead ParseConnectionString(string connectionString, CoordinateSourceCategory category)
    {
        try
        {
            var builder = new NpgsqlConnectionStringBuilder(connectionString);
            // Port is not checked because the builder supplies a default. Host and database have
            // no usable default.
            if (string.IsNullOrWhiteSpace(builder.Host) || string.IsNullOrWhiteSpace(builder.Database))
            {
                return new RawCoordinateRead(category, ObservationOutcome.Malformed, null);
            }

            return new RawCoordinateRead(
                category,
                ObservationOutcome.Committed,
                Canonical(builder.Host, builder.Port, builder.Database));
        }
        catch (Exception exception) when (exception is ArgumentException or FormatException)
        {
            return new RawCoordinateRead(category, ObservationOutcome.Malformed, null);
        }
    }
}

/// <summary>
/// Read-only probes against the PostgreSQL server: whether it answers,
/// whether the demanded role can connect, and the schema relationship.
/// </summary>
public static class PostgresProbe
{
    /// <summary>
    /// A connection-passfile fact that exists in no operator home (neither the
    /// custom-container profile directory nor <c>%APPDATA%</c>), so that a
    /// coordinate string which omits <c>Passfile</c> cannot find a
    /// <c>%APPDATA%\postgresql\pgpass.conf</c> on any host. It is an ordinary
    /// path and never an authority, posture, or ambient credential.
    /// </summary>
    public static string InertPassfile { get; } =
        Path.Combine(AppContext.BaseDirectory, "pelveza-probe-no-ambient-credential.absent");

    private const string IdentityQuery = "select current_user, current_database(), version()";
    private const string ClusterQuery = "select system_identifier::text from pg_control_system()";
    /// <summary>
    /// The quoted names are case-sensitive and must match the ledger exactly.
    /// </summary>
    private const string HistoryQuery = "select \"MigrationId\" from \"__EFMigrationsHistory\"";

    private static string Build(string host, int port, string database, string role)
    {
        // Passfile and SSL mode are pinned wherever they could otherwise be
        // discovered from the filesystem or process environment: posture is
        // fact, not host-dependent inference. The probe demands only
        // reachability and credential authority.
        var builder = new NpgsqlConnectionStringBuilder
        {
            Host = host, Port = port, Database = database, Username = role,
            SslMode = SslMode.Disable, Passfile = InertPassfile, Timeout = 5,
        };
        return builder.ConnectionString;
    }

    /// <summary>
    /// Server-bearing response without authentication: a response demanding
    /// credentials is the server positively answering (a
    /// <see cref="PostgresException"/> — SCRAM demand rides inside the
    /// startup exchange as an exception); a pure transport failure (refused,
    /// timed out, no response) is not.
    /// </summary>
    public static bool ServerAnswers(string host, int port)
    {
        try
        {
            // The fixed database and role only give the server something to answer. Success or any
            // server error both count as an answer.
            using var connection = new NpgsqlConnection(Build(host, port, "postgres", "pelveza_server_answer_probe"));
            connection.Open();
            return true;
        }
        catch (PostgresException)
        {
            return true; // the server demanded credentials: it answered
        }
        catch (NpgsqlException exception) when (exception.InnerException is not null)
        {
            // An inner exception is taken as the mark of a transport failure. Without one, the
            // error came from the server.
            return false; // transport failure
        }
        // Any other failure without a transport cause still proves the
        // server positively answered.
        catch (NpgsqlException)
        {
            return true;
        }
        catch (FileNotFoundException)
        {
            return true;
        }
    }

    /// <summary>Accessibility under the demanded constitution (C-4).</summary>
    public static (AccessibilityObservation? Accessibility, string? ObservedRole,
        string? ObservedDb, string? ClusterIdentity) Accessibility(
        string host, int port, string database, string role)
    {
        // The observer is taken before the try so that a refusal still records who observed it.
        var observer = new ObserverIdentity(
            OperatingSystem.IsWindows()
                ? System.Security.Principal.WindowsIdentity.GetCurrent().Name
                : Environment.UserName);
        try
        {
            using var connection = new NpgsqlConnection(Build(host, port, database, role));
            connection.Open();

            string? observedRole = null, observedDb = null;
            using (var identity = new NpgsqlCommand(IdentityQuery, connection))
            using (var reader = identity.ExecuteReader())
            {
                if (reader.Read())
                {
                    // With no row returned, role and database stay null while access still counts
                    // as granted.
                    observedRole = reader.GetString(0);
                    observedDb = reader.GetString(1);
                }
            }

            string? clusterIdentity = null;
            try
            {
                using var cluster = new NpgsqlCommand(ClusterQuery, connection);
                // A NULL result becomes DBNull, which is not a string, so the identity stays null.
                clusterIdentity = cluster.ExecuteScalar() as string;
            }
            catch (PostgresException)
            {
                // The cluster identity stays unobserved when the server
                // refuses to report it.
            }

            return (new AccessibilityObservation(true, observer),
                observedRole, observedDb, clusterIdentity);
        }
        catch (Exception exception)
            when (exception is PostgresException or NpgsqlException or FileNotFoundException)
        {
            // Refusal under the demanded constitution.
            return (new AccessibilityObservation(false, observer), null, null, null);
        }
    }

    /// <summary>Posture-neutral schema relationship (C-5).</summary>
    public static SchemaProbeResult Schema(
        string host, int port, string database, string role,
        IReadOnlyList<string> expectedMigrationIds)
    {
        try
        {
            using var connection = new NpgsqlConnection(Build(host, port, database, role));
            connection.Open();
            using var command = new NpgsqlCommand(HistoryQuery, connection);
            using var reader = command.ExecuteReader();
            var applied = new HashSet<string>(StringComparer.Ordinal);
            while (reader.Read())
            {
                applied.Add(reader.GetString(0));
            }

            // The expected list is not deduplicated, so an ID listed twice and not applied counts
            // twice toward missing.
            var missing = expectedMigrationIds.Count(id => !applied.Contains(id));
            var unexpected = applied.Count(id => !expectedMigrationIds.Contains(id, StringComparer.Ordinal));
            return new SchemaProbeResult(ObservationOutcome.Committed, missing, unexpected);
        }
        catch (PostgresException exception) when (exception.SqlState == "42P01")
        {
            // Undefined relation: authoritative absence of the ledger, which
            // applies no migration and mutates nothing (C-5).
            return new SchemaProbeResult(ObservationOutcome.Absent, expectedMigrationIds.Count, 0);
        }
        catch (Exception exception)
            when (exception is PostgresException or NpgsqlException or FileNotFoundException)
        {
            // Zero counts here carry no meaning, because a non-Structured outcome yields no
            // relationship.
            return new SchemaProbeResult(ObservationOutcome.Refused, 0, 0);
        }
    }
}

/// <summary>
/// The observed schema relationship (C-5). Never renders a missing expected
/// migration as applied.
/// </summary>
public sealed record SchemaProbeResult(
    ObservationOutcome Outcome, int MissingExpected, int UnexpectedExtra)
{
    /// <summary>
    /// Non-Structured outcomes give no relationship, so the all-missing counts of an absent ledger
    /// never read as Behind. Examples: (2, 0) is Behind, (0, 0) Current, (0, 3) Ahead, and (1, 2)
    /// Conflict.
    /// </summary>
    public SchemaRelationship? Relationship => Outcome switch
    {
        not ObservationOutcome.Committed => null,
        _ => (MissingExpected, UnexpectedExtra) switch
        {
            (> 0, 0) => SchemaRelationship.Behind,
            (0, 0) => SchemaRelationship.Match,
            (0, > 0) => SchemaRelationship.Ahead,
            _ => SchemaRelationship.Divergent,
        },
    };
}
