namespace Pelveza.Persistence.Postgres;

/// <summary>
/// Encodes the kind of mutation a PostgreSQL module protects. Callers supply the
/// appropriate value based on which mutation is in progress.
/// </summary>
public enum GuardedOperation
{
    /// <summary>
    /// Consuming an Active credential slot.
    /// </summary>
    Consumption = 0,

    /// <summary>
    /// Creating a new Active credential slot.
    ///
    /// This MUST NOT be conflated with consumption authority. Credential creation
    /// and credential consumption are distinct governed actions.
    /// </summary>
    Establishment = 1,
}
