using Pelveza.Authentication;
using Pelveza.PrincipalCore;

namespace Pelveza.Orchestration;

/// <summary>
/// Establishes recovery authentication for a claimed principal from a
/// recovery composition at a given instant.
/// </summary>
public interface IRecoveryAuthenticationEstablishment
{
    /// <summary>
    /// The caller supplies the instant, so the establishment does not read a clock itself.
    /// </summary>
    Task<RecoveryEstablishmentResult> EstablishAsync(
        RecoveryComposition composition,
        PrincipalId claimedPrincipal,
        DateTimeOffset now,
        CancellationToken ct = default);
}
