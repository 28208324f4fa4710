/*
 * Read access to acquisition orders: one by identifier, whose result may be null, a list filtered
 * by optional search text, and an order's occurrences.
 */
using Pelveza.OperationalHistory;

namespace Pelveza.Acquisitions;

public interface IAcquisitionOrderStore
{
    Task<AcquisitionOrder?> GetAsync(AcquisitionOrderId id, CancellationToken ct = default);

    Task<IReadOnlyList<AcquisitionOrder>> ListAsync(string? search = null, CancellationToken ct = default);

    /// <summary>The operational chronology of one order.</summary>
    Task<IReadOnlyList<Occurrence>> GetHistoryAsync(AcquisitionOrderId id, CancellationToken ct = default);
}
