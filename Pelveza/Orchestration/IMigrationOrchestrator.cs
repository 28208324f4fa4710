using Pelveza.Authentication;
using Pelveza.Contracts;

namespace Pelveza.Orchestration;

/// <summary>
/// Application orchestration behavior for external library-system
/// migration: bulk import and full export.
/// </summary>
public interface IMigrationOrchestrator
{
    /// <summary>
    /// Import takes its whole batch in one request and returns one response.
    /// </summary>
    Task<ImportResponse> ImportAsync(
        EstablishedActor establishedActor, ImportRequest request, CancellationToken ct = default);

    /// <summary>
    /// Export takes no request, so its scope is not filtered by the caller.
    /// </summary>
    Task<ExportResponse> ExportAsync(
        EstablishedActor establishedActor, CancellationToken ct = default);
}
