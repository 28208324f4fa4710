using Pelveza.Kernel;
using Pelveza.PrincipalCore;

namespace Pelveza.PrincipalAdministration;

/// <summary>
/// The pure <em>Establish Principal</em> decision (ADR-014 PA-8, PA-12) — no display-name uniqueness (PA-12); the
/// caller pre-mints the id and, for System/Registered, the credential. The capability (ADR-012 D3) and the
/// inhabitation block (PA-14) are the standard gates and belong to the caller.
/// </summary>
public static class PrincipalEstablishment
{
    /// <summary>A new operational recognition is Active or Suspended; Retired never (ADR-014 PA-6, PA-11).</summary>
    public static Result<Principal> Establish(
        PrincipalId id, PrincipalCategory category, string displayName, PrincipalRecognition initialRecognition)
    {
        // Checked before the recognition, so a blank name with Retired reports the display-name
        // error first.
        if (string.IsNullOrWhiteSpace(displayName))
            return Result.Failure<Principal>(PrincipalAdministrationErrors.DisplayNameRequired);
        if (initialRecognition == PrincipalRecognition.Retired)
            return Result.Failure<Principal>(PrincipalAdministrationErrors.RetiredIsNotAnEstablishmentOutcome);
        // The stored name is trimmed, e.g. "  Ops  " becomes "Ops"; the untrimmed value is only
        // used for the blank check.
        return Result.Success(new Principal(id, category, displayName.Trim(), initialRecognition));
    }
}
