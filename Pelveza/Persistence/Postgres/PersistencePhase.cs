namespace Pelveza.Persistence.Postgres;

/// <summary>
/// Identifies whether a PostgreSQL persistence contribution participates in the
/// EF tracked graph or is a command that executes after SaveChangesAsync.
/// </summary>
public enum PersistencePhase
{
    /// <summary>
    /// Adds a new entity to the DbContext as part of the primary SaveChanges flow.
    /// </summary>
    Tracked,

    /// <summary>
    /// A SQL command that must execute after SaveChangesAsync in the enclosing transaction.
    /// </summary>
    PostFlushCommand,
}
