namespace Pelveza.Contracts;

/// <summary>The response model of declaring a Reconstitution Boundary (OPS-001 §2.1).</summary>
public sealed record DeclareReconstitutionBoundaryResponse(
    string Status, ReconstitutionBoundaryView? Declaration, string? Reason)
{
    /// <summary>Declaration recorded as a system Occurrence; the trail is queryable.</summary>
    public static DeclareReconstitutionBoundaryResponse Accepted(ReconstitutionBoundaryView declaration) =>
        new("Accepted", declaration, null);

    /// <summary>The caller lacks the institutional-administration capability.</summary>
    public static DeclareReconstitutionBoundaryResponse Unauthorized(string? reason) =>
        new("Unauthorized", null, reason ?? "Not authorized to perform this operation.");

    /// <summary>A required field is absent, malformed, contradictory, or refused by validation.</summary>
    public static DeclareReconstitutionBoundaryResponse Invalid(string reason) =>
        new("Invalid", null, reason);

    /// <summary>The declaration cannot be made truthfully, legally, or under preserved obligations.</summary>
    public static DeclareReconstitutionBoundaryResponse Refused(string reason) =>
        new("Refused", null, reason);

    /// <summary>A durable boundary declaration Occurrence was required and could not be written.</summary>
    public static DeclareReconstitutionBoundaryResponse Failed(string reason) =>
        new("Failed", null, reason);
}
