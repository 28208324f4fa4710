using System.Text.Json;

namespace Pelveza.DatabaseBackup;

/// <summary>
/// The client-tool settings: <c>Postgres.BinDirectory</c> in the <c>appsettings.json</c> beside the program.
/// </summary>
/// <param name="PgBinDirectory">The folder holding pg_dump and pg_restore; <c>null</c> when not set.</param>
public sealed record ToolConfiguration(string? PgBinDirectory)
{
    /// <summary>
    /// Reads <c>appsettings.json</c> in <paramref name="baseDirectory"/>. A missing or unreadable file, or one
    /// without the setting, gives no directory, so the tools are looked for elsewhere.
    /// </summary>
    public static ToolConfiguration Load(string baseDirectory)
    {
        try
        {
            var path = Path.Combine(baseDirectory, "appsettings.json");
            if (!File.Exists(path)) return new(PgBinDirectory: null);

            using var document = JsonDocument.Parse(File.ReadAllText(path));
            return document.RootElement.TryGetProperty("Postgres", out var postgres)
                && postgres.TryGetProperty("BinDirectory", out var bin)
                && bin.ValueKind == JsonValueKind.String
                ? new(bin.GetString())
                : new(PgBinDirectory: null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new(PgBinDirectory: null);
        }
    }
}
