namespace Pelveza.DatabaseMigrator;

/// <summary>
/// How the migrator was started. The mode decides which credential path is available and must
/// be observable, so a trial run that fell back to a stored password is visibly that and an
/// unattended failure says what it refused.
/// </summary>
public enum MigratorMode
{
    /// <summary>A person at a console supplies the migrator password.</summary>
    Interactive,

    /// <summary>Boot-time or service-host start: no console, no typed password, and no
    /// reusable-credential source of any kind.</summary>
    Unattended
}
