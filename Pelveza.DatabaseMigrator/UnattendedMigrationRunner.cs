using System;
using System.IO;
using System.Net.Sockets;
using System.Security.Principal;
using Npgsql;

namespace Pelveza.DatabaseMigrator;

/// <summary>
/// The boot-time migration path, built without a human at the console. Unlike the interactive
/// runner, this takes NO password and consults no pgpass file: the connection string is built
/// by <see cref="MigratorConnectionFactory.BuildUnattended"/> and proves itself to the server as
/// the Windows account running this process. If the installation cannot make that true, the
/// server refuses and the run FAILS here, closed, rather than degrading.
/// </summary>
public sealed class UnattendedMigrationRunner
{
    private readonly MigratorConnectionFactory _connections;
    private readonly Action<string> _applyMigrations;
    private readonly Func<string, ServerIdentity> _readIdentity;

    public UnattendedMigrationRunner(
        MigratorConnectionFactory connections,
        Action<string>? applyMigrations = null,
        Func<string, ServerIdentity>? readIdentity = null)
    {
        _connections = connections;
        _applyMigrations = applyMigrations ?? MigrationOperation.Apply;
        _readIdentity = readIdentity ?? MigrationOperation.ReadIdentity;
    }

    /// <summary>
    /// Every exception from applying or verifying becomes a failed result, so nothing escapes to
    /// the host; the caller reads success from the result alone.
    /// </summary>
    public MigrationRunResult Run()
    {
        // The name is only echoed in the result message; authentication itself happens inside the
        // connection the factory builds, not from this value.
        var principal = OperatingSystem.IsWindows() ? WindowsIdentity.GetCurrent().Name : Environment.UserName;
        var connectionString = _connections.BuildUnattended();

        try
        {
            _applyMigrations(connectionString);
            // Identity is read after migrating, so the success message reports the session user
            // the server actually accepted, not the one this process assumes.
            var verified = _readIdentity(connectionString);
            return MigrationRunResult.Ok(
                $"Unattended migration applied (or the database was already current). " +
                $"mode=unattended windows_principal={principal} " +
                $"server_verified_identity={verified.SessionUser} database={verified.CurrentDatabase}");
        }
        catch (Exception ex)
        {
            var category = Categorize(ex);
            return MigrationRunResult.Fail(
                $"Unattended migration failed: {category}. mode=unattended windows_principal={principal}. " +
                "No credential path exists in this mode and none was attempted. Verify the installation's " +
                "SSPI mapping and that PostgreSQL is running; the PostgreSQL server log records the refusal.");
        }
    }

    /// <summary>
    /// A machine-readable category, NEVER the server's message verbatim: authentication detail
    /// in a boot log is a reconnaissance aid, and the caller's confidentiality requirements are
    /// the reason this must be built from a closed set rather than from ex.Message.
    /// </summary>
    private static string Categorize(Exception ex)
    {
        // Walks the whole inner-exception chain because the telling cause is often wrapped; the
        // first match wins, so check order sets the category.
        for (Exception? e = ex; e is not null; e = e.InnerException)
        {
            // SQLSTATE class 28 covers invalid authorization, so any code starting "28" counts as
            // a refusal.
            if (e is PostgresException pg && pg.SqlState.StartsWith("28", StringComparison.Ordinal))
                return "the server refused this process's identity (authentication)";
            // A missing inert passfile means the server asked for a password, which this mode
            // never supplies.
            if (e is FileNotFoundException { FileName: var path }
                && string.Equals(path, MigratorConnectionFactory.InertPassfile, StringComparison.OrdinalIgnoreCase))
                return "the server demanded reusable-password authentication, which this mode refuses (authentication)";
            // Only the message is tested here, and only to pick a category; the text itself never
            // reaches the result.
            if (e is NpgsqlException np
                && np.Message.Contains("password", StringComparison.OrdinalIgnoreCase))
                return "the server demanded reusable-password authentication, which this mode refuses (authentication)";
            // A socket failure under an Npgsql exception means no connection was made at all.
            if (e is NpgsqlException { InnerException: SocketException })
                return "the database was unreachable";
        }
        // Fallback for anything unrecognised, keeping the output within the closed set.
        return "the migration did not complete";
    }
}
