using Pelveza.OperationalHistory;

namespace Pelveza.Orchestration;

/// <summary>
/// The external reading of a Revocation.
/// </summary>
/// <remarks>
/// <see cref="Revoked"/> carries the declared OccurrenceId of the Revocation's
/// Positive Operational History Declaration — the boundary's return value,
/// which exists because the act was accepted and not because it was submitted.
/// </remarks>
public sealed record CredentialRevocationOutcome(
    CredentialRevocationOutcomeKind Kind,
    OccurrenceId? Declaration,
    string? Detail)
{
    /// <summary>
    /// Only an accepted boundary yields this outcome, so a Declaration is present exactly when Kind
    /// is Revoked and Detail is then null.
    /// </summary>
    internal static CredentialRevocationOutcome Revoked(OccurrenceId declaration) =>
        new(CredentialRevocationOutcomeKind.Revoked, declaration, null);

    /// <summary>
    /// Refusals never carry a Declaration, since nothing reaches History when the act is declined
    /// or the boundary refuses.
    /// </summary>
    internal static CredentialRevocationOutcome Refused(
        CredentialRevocationOutcomeKind kind, string detail) => new(kind, null, detail);
}
