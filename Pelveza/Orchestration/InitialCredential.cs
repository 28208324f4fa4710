using Pelveza.Authentication;
using Pelveza.Kernel;
using Pelveza.OperationalHistory;
using Pelveza.Persistence;
using Pelveza.PrincipalCore;
using System.Security.Cryptography;

namespace Pelveza.Orchestration;

/// <summary>
/// The outcome of an initial-establishment attempt, naming the Establishment sentence only where
/// the act was accepted and otherwise carrying a detail.
/// </summary>
public sealed record InitialCredentialOutcome(
    InitialCredentialOutcomeKind Kind,
    OccurrenceId? Establishment = null,
    string? Detail = null)
{
    /// <summary>
    /// Only an accepted establishment names its sentence; every other kind goes through Refused
    /// with a detail.
    /// </summary>
    internal static InitialCredentialOutcome Established(OccurrenceId establishment) =>
        new(InitialCredentialOutcomeKind.Established, Establishment: establishment);

    /// <summary>
    /// Refusals carry a detail and never an Establishment Id, matching the record's rule that the
    /// sentence is named only on acceptance.
    /// </summary>
    internal static InitialCredentialOutcome Refused(
        InitialCredentialOutcomeKind kind,
        string detail) =>
        new(kind, Detail: detail);
}
