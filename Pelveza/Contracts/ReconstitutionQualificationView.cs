namespace Pelveza.Contracts;

/// <summary>
/// The reconstitution boundary a deployment declares when its terminal #5 occurrence supplies no
/// silent-write observation window: a record at or before the occurrence names both the occurrence
/// and its declared instant, at what confidence the absence of a record can bear, and the standard
/// notice that follows from it — without reading any record and without arming or resetting the
/// declaration's watch. It restates the owner's declared notice and the occurrence's own instant
/// verbatim; it neither infers nor weakens what the running holder can prove after the boundary.
/// </summary>
public sealed record ReconstitutionQualificationView(
    Guid GoverningOccurrenceId,
    DateTimeOffset DeclaredAt,
    string Notice)
{
    /// <summary>
    /// The standard notice a qualified boundary must carry: what the boundary qualifies and that
    /// the platform neither infers nor weakens the holder's own proof after it.
    /// </summary>
    public const string StandardNotice =
        "A reconstitution boundary is declared for this deployment. Conclusions that depend on the completeness, absence, currency, or exclusivity of records at or before that boundary are qualified by it.";

    /// <summary>
    /// Qualifies a boundary with the standard notice, at the instant the terminal #5 occurrence
    /// itself recorded.
    /// </summary>
    public static ReconstitutionQualificationView For(Guid governingOccurrenceId, DateTimeOffset declaredAt) =>
        new(governingOccurrenceId, declaredAt, StandardNotice);
}
