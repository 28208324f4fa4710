using System;
using System.IO;

namespace Pelveza.DatabaseBackup;

/// <summary>
/// Locates the PostgreSQL client tools.
/// </summary>
public static class PackagedPostgres
{
    /// <summary>
    /// The configured bin directory if there is one, else <c>postgres/bin</c>
    /// under the application directory or any ancestor of it, or <c>""</c>.
    /// </summary>
    public static string BinDirectory()
    {
        // A configured directory wins outright and is returned without checking that it holds the
        // tools.
        var configured = ToolConfiguration.Load(AppContext.BaseDirectory).PgBinDirectory;
        if (!string.IsNullOrWhiteSpace(configured))
            return configured;

        // Walk upward from the application directory so a build output nested below the repository
        // still finds a sibling postgres folder.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            var candidate = Path.Combine(dir.FullName, "postgres", "bin");
            if (File.Exists(Path.Combine(candidate, "pg_dump.exe"))
                || File.Exists(Path.Combine(candidate, "pg_dump")))
                return candidate;
        }
        // Empty means PgTool runs the bare tool names and relies on PATH.
        return "";
    }
}
