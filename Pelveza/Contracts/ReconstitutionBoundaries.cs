namespace Pelveza.Contracts;

/// <summary>A request to declare a boundary governing when semantic reconstitution applies.</summary>
/// <param name="SubjectDeclarationId">The recognized declaration occurrence governing the boundary.</param>
/// <param name="Basis">Why this boundary governs reconstitution.</param>
public sealed record DeclareReconstitutionBoundaryRequest(
    Guid SubjectDeclarationId,
    string Basis);

/// <summary>A page view of one declared reconstitution boundary.</summary>
/// <param name="GoverningOccurrenceId">The event occurrence that declared the boundary.</param>
/// <param name="DeclaredBy">The acting principal.</param>
/// <param name="DeclaredAt">When the boundary was declared.</param>
/// <param name="Summary">A readable summary of the boundary.</param>
public sealed record ReconstitutionBoundaryView(
    Guid GoverningOccurrenceId,
    Guid DeclaredBy,
    DateTimeOffset DeclaredAt,
    string Summary);

/// <summary>A page view of whether a declaration occurrence governs reconstitution.</summary>
/// <param name="Declared">Whether the occurrence declared a boundary.</param>
/// <param name="Boundary">The declared boundary, when Declared is true; otherwise absent.</param>
public sealed record ReconstitutionBoundaryStatusView(bool Declared, ReconstitutionBoundaryView? Boundary);
