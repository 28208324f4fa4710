namespace Pelveza.InstallationModel
{
    /// <summary>
    /// Whether the database was accessible, and the principal it was accessed as.
    /// </summary>
    public sealed record AccessibilityObservation(
        bool Accessible,
        ObserverIdentity Principal);

    /// <summary>
    /// Facts a live connection-string observation contributes beyond the
    /// value itself. Null means "this probe was not taken" for that fact,
    /// distinct from false (the probe ran and observed the negative).
    /// </summary>
    public sealed record CoordinateProbeFacts(
        bool ServerAnswers,
        AccessibilityObservation? Accessibility = null,
        SchemaRelationship? Schema = null,
        bool? ReadbackMatchesCoordinate = null,
        string? ClusterSystemIdentifier = null);
}
