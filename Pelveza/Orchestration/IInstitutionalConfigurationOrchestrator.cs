using Pelveza.Authentication;
using Pelveza.Contracts;

namespace Pelveza.Orchestration;

/// <summary>
/// Application orchestration behavior for the singular current
/// InstitutionalConfiguration: read and set.
/// </summary>
public interface IInstitutionalConfigurationOrchestrator
{
    /// <summary>
    /// There is a single current configuration, so the read takes no identifier.
    /// </summary>
    Task<InstitutionalConfigurationView> GetAsync(
        EstablishedActor establishedActor, CancellationToken ct = default);

    /// <summary>
    /// Setting replaces the singular current configuration; there is no per-key update.
    /// </summary>
    Task<InstitutionalConfigurationResponse> SetAsync(
        EstablishedActor establishedActor,
        SetInstitutionalConfigurationRequest request,
        CancellationToken ct = default);
}
