namespace Pelveza.InstallationModel;

/// <summary>One artifact as observed for a disposition decision: its reference (a path where it
/// resolves to one), whether it was observed present, and its constitutional class.</summary>
public sealed record ObservedArtifact(string ArtifactRef, bool Present, ArtifactClass Class);

/// <summary>A recorded provenance entry for one artifact, as the disposition gates read it.</summary>
public sealed record ProvenanceEntry(
    string ArtifactRef,
    ProvenanceCategory Category,
    ProvenanceEntryState State,
    RecordedDisposition Disposition);

/// <summary>
/// Ownership (M5 section 3.0; M3 C3.2/R3): an artifact is owned by the installation only when a
/// completed provenance entry records that Pelveza created it. Use does not confer ownership
/// (M3-R11-1), and an intent never establishes existence (M5-P2).
/// </summary>
public static class Ownership
{
    public static bool IsOwned(ProvenanceEntry? entry) =>
        entry is { State: ProvenanceEntryState.Completed, Category: ProvenanceCategory.PelvezaCreated };
}

/// <summary>
/// ISM P3 / W11 disposition decision (M4-D): disposition is provenance-governed, and missing,
/// conflicting or insufficient provenance resolves to preservation. Only Permitted confers
/// disposal authority; every other answer preserves.
/// </summary>
public static class DispositionAuthority
{
    public static TransitionDisposition MayDispose(
        ObservedArtifact artifact,
        ProvenanceEntry? provenance,
        bool conflictingProvenance,
        bool evidencePreserved,
        bool ceremonyUninstallProtected,
        bool anythingJustifiedStillPreserved,
        bool rollbackObligationEnded)
    {
        // The checks run in order and the first refusal wins: observation, provenance, ownership,
        // recorded disposition, then the rules particular to the artifact's class.
        if (!artifact.Present)
            return TransitionDisposition.Refused(
                "The artifact was not observed present; disposal reconciles only against observed reality.", RuleId.M5_P2);
        if (provenance is null)
            return TransitionDisposition.Refused(
                "No provenance records this artifact; what setup did not record, it does not know later.", RuleId.M4_D, RuleId.M4_D_P2);
        if (conflictingProvenance)
            return TransitionDisposition.Refused(
                "The provenance entries for this artifact record different dispositions; a contradiction resolves to preservation.", RuleId.M4_D);
        if (!Ownership.IsOwned(provenance))
            return TransitionDisposition.Refused(
                "The provenance does not establish installation ownership: only a completed entry for Pelveza-created material does.", RuleId.M4_D, RuleId.M3_R11_1);
        if (provenance.Disposition != RecordedDisposition.InstallationOwned)
            return TransitionDisposition.Refused(
                "A preserve-recorded entry confers no destructive authority; it preserves.", RuleId.M4_D);
        return artifact.Class switch
        {
            ArtifactClass.InstitutionalContentVessel => TransitionDisposition.Refused(
                "Creation provenance is not disposal authority for institutional content.", RuleId.M4_D_P1, RuleId.W1_OB_01),
            ArtifactClass.LocalSecurityEvidence when !evidencePreserved => TransitionDisposition.Refused(
                "Uninstall shall not silently end Local Security Evidence.", RuleId.W1_OB_05, RuleId.M3_R21_1),
            ArtifactClass.CeremonyRecord when ceremonyUninstallProtected => TransitionDisposition.Refused(
                "After relinquishment, ordinary uninstall may not destroy the ceremony record.", RuleId.M3_RC_1),
            ArtifactClass.ProvenanceRecord when anythingJustifiedStillPreserved => TransitionDisposition.Refused(
                "The provenance record cannot be removed while it still justifies preserved material.", RuleId.M4_D_F1),
            ArtifactClass.Replacement when !rollbackObligationEnded => TransitionDisposition.Refused(
                "The predecessor is rollback material while the rollback obligation lasts.", RuleId.PG_S3_RC_10),
            _ => TransitionDisposition.Permitted(
                "Completed provenance records this Pelveza-created artifact as installation-owned; it may be disposed.", RuleId.M4_D),
        };
    }
}
