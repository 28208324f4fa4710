namespace Pelveza.Establishment.Contract;

/// <summary>
/// What the consuming module may ask of the establishment service — nothing else.
/// </summary>
public interface IEstablishmentChannel
{
    /// <summary>
    /// Either call may throw EstablishmentUnavailableException when no reply is produced.
    /// </summary>
    Task<EstablishmentDisposition> ObserveAsync(ObserveRequest request, CancellationToken ct = default);
    /// <summary>
    /// Callers should branch on the reply's Outcome rather than on exceptions alone.
    /// </summary>
    Task<EstablishmentReply> ProceedAsync(ProceedRequest request, CancellationToken ct = default);
}
