namespace Pelveza.Contracts;

/// <summary>An occurrence path wrapped with its §13.9.2 Reconstitution qualification.</summary>
public sealed record QualifiedOccurrencesView(
    IReadOnlyList<OccurrenceView> Occurrences,
    ReconstitutionQualificationView Qualification);
