using System.Threading;
using System.Threading.Tasks;

namespace Pelveza.InstitutionalConfiguration;

/// <summary>
/// The institution's recorded agreement with the product — its name, how long a
/// loan is for, and what one costs an overdue item.
/// </summary>
/// <remarks>
/// <see cref="GetAsync"/> never fails on an institution that has never been
/// configured — it answers <see cref="InstitutionalConfiguration.Initial"/>, the
/// unnamed, fourteen-day default, and says so in <see cref="InstitutionalConfiguration.Source"/>,
/// because the same screen serves the system that has never run this module and
/// the one that has.
/// </remarks>
public interface IInstitutionalConfigurationStore
{
    /// <summary>The current institutional configuration, or the initial default.</summary>
    Task<InstitutionalConfiguration> GetAsync(CancellationToken ct = default);
}
