using Pelveza.OperationalHistory;

namespace Pelveza.Orchestration;

/// <summary>
/// The external reading of a Reset.
/// </summary>
/// <remarks>
/// <see cref="Reset"/> carries the declared OccurrenceId of the Reset's Positive
/// Operational History Declaration. The address exists because the act was
/// accepted, not because it succeeded in whatever sense a caller would put that
/// word: accepted remediation is itself part of the committed history.
/// </remarks>
public sealed record CredentialResetOutcome(
    CredentialResetOutcomeKind Kind,
    OccurrenceId? Declaration,
    string? Detail)
{
    /// <summary>
    /// Only an accepted boundary yields this outcome, so a Declaration is present exactly when Kind
    /// is Reset and Detail is then null.
    /// </summary>
    internal static CredentialResetOutcome Reset(OccurrenceId declaration) =>
        new(CredentialResetOutcomeKind.Reset, declaration, null);

    /// <summary>
    /// Refusals never carry a Declaration, because no occurrence was written when the boundary was
    /// not accepted or never reached.
    /// </summary>
    internal static CredentialResetOutcome Refused(
        CredentialResetOutcomeKind kind, string detail) => new(kind, null, detail);
}
