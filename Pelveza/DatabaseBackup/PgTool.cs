using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Pelveza.DatabaseBackup;

/// <summary>
/// Wraps pg_dump / pg_restore. The password is never put on the command
/// line: it arrives through PGPASSWORD, since a secret in argv would leak
/// into the process listing.
/// </summary>
public sealed class PgTool
{
    /// <summary>
    /// Empty or whitespace means bare tool names resolved through PATH.
    /// </summary>
    private readonly string _binDirectory;

    public PgTool(string binDirectory)
    {
        _binDirectory = binDirectory;
    }

    private string Resolve(string tool) =>
        string.IsNullOrWhiteSpace(_binDirectory) ? tool : Path.Combine(_binDirectory, tool);

    /// <summary>
    /// Both client tools, or the reason one cannot be found. Checked
    /// up-front because a missing tool fails every dump identically and
    /// the operator deserves a configuration error instead.
    /// </summary>
    public string? CheckAvailable()
    {
        foreach (var tool in new[] { "pg_dump", "pg_restore" })
        {
            var path = Resolve(tool);
            // With no bin directory, only the PATH entries are searched; the process working
            // directory is not checked.
            var found = string.IsNullOrWhiteSpace(_binDirectory)
                ? OnPath(tool)
                : File.Exists(path) || File.Exists(path + ".exe");
            // Returns at the first missing tool, so pg_restore is reported only once pg_dump is
            // found.
            if (!found)
                return $"'{tool}' was not found{(
                    string.IsNullOrWhiteSpace(_binDirectory)
                        ? " on PATH. Set Postgres.BinDirectory in appsettings.json to your PostgreSQL bin folder."
                        : $" in '{_binDirectory}'. Verify Postgres.BinDirectory in appsettings.json.")}";
        }
        return null;
    }

    /// <summary>
    /// Entries are trimmed because PATH segments can carry stray spaces; an unset PATH counts as
    /// empty and finds nothing.
    /// </summary>
    private static bool OnPath(string tool) =>
        (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Any(dir => File.Exists(Path.Combine(dir.Trim(), tool))
                || File.Exists(Path.Combine(dir.Trim(), tool + ".exe")));

    /// <summary>
    /// Drain both streams concurrently. Reading them sequentially
    /// deadlocks once the un-read pipe buffer fills.
    /// </summary>
    public static string Drain(Process process)
    {
        // Both reads start before either is awaited, so a child blocked writing to a full pipe
        // cannot stall the other stream.
        var err = process.StandardError.ReadToEndAsync();
        var @out = process.StandardOutput.ReadToEndAsync();
        Task.WaitAll(err, @out);
        // Called after the streams hit end of file, so ExitCode is set when the caller reads it.
        process.WaitForExit();
        // Stdout is read only to keep its pipe flowing and is discarded.
        return err.Result;
    }

    /// <summary>Run an arbitrary client tool and keep both streams.</summary>
    public PgCapture RunCapture(string tool, IReadOnlyList<string> arguments, string? password = null)
    {
        var psi = new ProcessStartInfo
        {
            FileName = Resolve(tool),
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };
        foreach (var a in arguments)
            psi.ArgumentList.Add(a);
        // A null or empty password leaves PGPASSWORD unset, so the child inherits whatever the
        // parent environment or pgpass supplies.
        if (!string.IsNullOrEmpty(password))
            psi.Environment["PGPASSWORD"] = password;

        try
        {
            // A null start or a missing executable both end up in the catch below.
            using var process = Process.Start(psi) ?? throw new InvalidOperationException();
            var err = process.StandardError.ReadToEndAsync();
            var @out = process.StandardOutput.ReadToEndAsync();
            Task.WaitAll(err, @out);
            process.WaitForExit();
            return new PgCapture(process.ExitCode, @out.Result, err.Result);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // 127 follows the shell convention for a command that could not be run, so callers can
            // tell it apart from a tool's own exit code.
            return new PgCapture(127, string.Empty, $"'{tool}' could not be started.");
        }
    }

    /// <summary>
    /// An artifact's table of contents, as pg_restore sees it.
    /// </summary>
    public PgCapture ListToc(string artifactPath) =>
        RunCapture("pg_restore", new[] { "--list", artifactPath });

    /// <summary>
    /// The pg_dump arguments for a custom-format dump of <paramref name="database"/>.
    /// </summary>
    public static IReadOnlyList<string> DumpArguments(
        string host, int port, string database, string artifactPath) =>
        new[]
        {
            "--host", host,
            "--port", port.ToString(),
            "--username", "pelveza_backup",
            "--format", "custom",
            "--no-password",
            "--file", artifactPath,
            database,
        };

    /// <summary>
    /// Produce a dump of <paramref name="database"/>.
    /// </summary>
    public PgResult Dump(string host, int port, string database, string artifactPath, string? password = null)
    {
        // The role is fixed to pelveza_backup, and --no-password makes pg_dump fail rather than
        // prompt when PGPASSWORD is absent.
        return Run("pg_dump", DumpArguments(host, port, database, artifactPath), password);
    }

    /// <summary>
    /// The pg_restore arguments for restoring a dump.
    ///
    /// <c>--no-owner</c> is why a restore is not repatriation: ownership
    /// passes to the connecting role.
    /// </summary>
    public static IReadOnlyList<string> RestoreArguments(
        string host, int port, string targetDatabase, string artifactPath) =>
        new[]
        {
            "--host", host,
            "--port", port.ToString(),
            "--username", "pelveza_migrator",
            "--no-password",
            "--no-owner",
            "--dbname", targetDatabase,
            artifactPath,
        };

    /// <summary>
    /// Restore that honours a caller-prepared TOC list, so a list built once
    /// from an inspection (and optionally edited) drives the real restore.
    /// </summary>
    public static IReadOnlyList<string> RestoreWithListArguments(
        string host, int port, string targetDatabase, string artifactPath, string listFile) =>
        new[]
        {
            "--host", host,
            "--port", port.ToString(),
            "--username", "pelveza_migrator",
            "--no-password",
            "--no-owner",
            "--use-list", listFile,
            // Fail on the FIRST object error. The default restore continues
            // and reports only the total.
            "--exit-on-error",
            "--dbname", targetDatabase,
            artifactPath,
        };

    /// <summary>Restore using a caller-prepared TOC list.</summary>
    public PgResult RestoreWithList(
        string host, int port, string targetDatabase, string artifactPath, string listFile,
        string? password = null)
    {
        // The listing is expected to come from ListToc on the same artifact, since pg_restore
        // matches list entries by their dump IDs.
        return Run("pg_restore", RestoreWithListArguments(host, port, targetDatabase, artifactPath, listFile), password);
    }

    /// <summary>Run pg_restore against <paramref name="targetDatabase"/>.</summary>
    public PgResult Restore(string host, int port, string targetDatabase, string artifactPath, string? password = null)
    {
        // Without --exit-on-error this restore keeps going past object errors, so a zero exit does
        // not mean every object restored.
        return Run("pg_restore", RestoreArguments(host, port, targetDatabase, artifactPath), password);
    }

    /// <summary>Run an arbitrary client tool and keep stderr for the failure report.</summary>
    public PgResult Run(string tool, IReadOnlyList<string> arguments, string? password = null)
    {
        var psi = new ProcessStartInfo
        {
            FileName = Resolve(tool),
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };
        foreach (var a in arguments)
            psi.ArgumentList.Add(a);
        // Same rule as RunCapture: only a non-empty password is placed in the child environment.
        if (!string.IsNullOrEmpty(password))
            psi.Environment["PGPASSWORD"] = password;

        try
        {
            using var process = Process.Start(psi) ?? throw new InvalidOperationException();
            // Drain waits for exit, which makes reading ExitCode on the next line valid.
            var stderr = Drain(process);
            return new PgResult(process.ExitCode, stderr);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // Same exit code as RunCapture, but with guidance, because this message goes into
            // failure reports.
            return new PgResult(127, $"'{tool}' could not be started. Verify the PostgreSQL client tools are installed and Postgres.BinDirectory is correct.");
        }
    }

    /// <summary>
    /// A dump exists well before it is trustworthy. Read the table of
    /// contents without touching a database at all, so an artifact that
    /// cannot be read back gets caught while the SOURCE still has data to
    /// re-dump.
    /// </summary>
    public PgResult CanRead(string artifactPath) =>
        Run("pg_restore", new[] { "--list", artifactPath }, password: "");

    /// <summary>
    /// StdErr holds either the tool's own stderr or the start-failure message when ExitCode is 127.
    /// </summary>
    public sealed record PgResult(int ExitCode, string StdErr);
    public sealed record PgCapture(int ExitCode, string StdOut, string StdErr);
}
