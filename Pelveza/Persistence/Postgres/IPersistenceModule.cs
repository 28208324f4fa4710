using System.Collections.Generic;

namespace Pelveza.Persistence.Postgres;

/// <summary>
/// A database-boundary persistence module. Each module knows how a specific state
/// dimension is physically enforced at the PostgreSQL boundary and can generate
/// the commands needed to apply a StateEffect.
/// </summary>
/// <remarks>
/// Calling TryContribute on a module whose dimension is unchanged, or which has no
/// contract for the effect, MUST return an empty list.
/// </remarks>
public interface IPersistenceModule
{
    /// <summary>
    /// Configures EF Core model metadata for any entity types this module needs to
    /// map.
    /// </summary>
    void ConfigureModel(Microsoft.EntityFrameworkCore.ModelBuilder modelBuilder);

    /// <summary>
    /// Attempts to generate persistence commands for the given recognized effect.
    /// Returns an empty list if this module does not have a contract for the effect
    /// or if the effect does not change this module's state dimension.
    /// </summary>
    IReadOnlyList<PersistenceContribution> TryContribute(
        StateEffect effect);
}
