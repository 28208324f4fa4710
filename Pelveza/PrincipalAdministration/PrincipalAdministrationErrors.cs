using Pelveza.Kernel;
using Pelveza.PrincipalCore;

namespace Pelveza.PrincipalAdministration;

/// <summary>The Principal Administration Domain's shared <see cref="Error"/> values and constructors.</summary>
public static class PrincipalAdministrationErrors
{
    /// <summary>
    /// When from equals to, the message says the principal is already in that state instead of
    /// naming a self-transition, e.g. Active → Active reads "already Active".
    /// </summary>
    public static Error InvalidTransition(PrincipalRecognition from, PrincipalRecognition to) => new(
        "principal_administration.invalid_transition",
        from == to
            ? $"The principal's operational recognition is already {from}."
            : $"{from} → {to} is not a valid lifecycle transition (ADR-014 PA-6).");

    /// <summary>
    /// Whitespace-only names count as missing, not just null or empty.
    /// </summary>
    public static readonly Error DisplayNameRequired = new(
        "principal_administration.display_name_required", "A display name is required.");

    /// <summary>
    /// Establishment may start a principal Active or Suspended; Retired is rejected so a principal
    /// cannot be created already terminal.
    /// </summary>
    public static readonly Error RetiredIsNotAnEstablishmentOutcome = new(
        "principal_administration.retired_is_not_an_establishment_outcome",
        "Initial operational recognition shall be Active or Suspended; Retired is never a valid establishment outcome.");

    /// <summary>
    /// The Recovery System Principal's operational recognition is a constant of the principal architecture; no
    /// lifecycle transition shall make it anything but Active (ADR-012 D2, PA-6). Direct decider callers defend with it.
    /// </summary>
    public static readonly Error RecoveryShallNotTransition = new(
        "principal_administration.recovery_shall_not_transition",
        "The Recovery System Principal shall not transition from Active.");
}
