namespace Pelveza.Contracts;

/// <summary>The response model of recovering institutional administration (OPS-001 §5).</summary>
public sealed record RecoverInstitutionalAdministrationResponse(
    string Status, Guid? RecoveredPrincipalId, string? Reason)
{
    /// <summary>Recovery administration established as a system Occurrence; trail queryable.</summary>
    public static RecoverInstitutionalAdministrationResponse Accepted(Guid recoveredId) =>
        new("Accepted", recoveredId, null);

    /// <summary>The caller is not the Steward — recovery is institutional administration.</summary>
    public static RecoverInstitutionalAdministrationResponse Unauthorized(string? reason) =>
        new("Unauthorized", null, reason ?? "Not authorized to perform institutional recovery.");

    /// <summary>The display name or recovered identity cannot be accepted as supplied.</summary>
    public static RecoverInstitutionalAdministrationResponse Invalid(string reason) =>
        new("Invalid", null, reason);

    /// <summary>Recovery is refused: no organization, no qualifying declared boundary,
    /// boundary has closed, vessel-room has moved, or an authority-bearing conflict.</summary>
    public static RecoverInstitutionalAdministrationResponse Refused(string reason) =>
        new("Refused", null, reason);

    /// <summary>A required Occurrence could not be appended or queried at this instance.</summary>
    public static RecoverInstitutionalAdministrationResponse Failed(string reason) =>
        new("Failed", null, reason);
}
