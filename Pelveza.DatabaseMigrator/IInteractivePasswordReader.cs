namespace Pelveza.DatabaseMigrator;

/// <summary>
/// Reads the migrator role's password for the interactive migration mode. Abstracted so the
/// console and the run are testable without a terminal. The secret is read here and handed
/// straight to the connection; it is never stored, logged or persisted.
/// </summary>
public interface IInteractivePasswordReader
{
    /// <summary>
    /// Returns the typed secret; callers pass it to the connection only and must not keep it.
    /// </summary>
    string ReadMigratorPassword(string prompt);
}
