namespace Pelveza.InstallationModel;

/// <summary>
/// Reality-first helpers for the five M5-R24 cross-plane shapes. Reality orders; the
/// ledger never confers artifact-level disposition authority on its own, and the
/// components are deliberately not unified into one consistency manager — three
/// independent orderings connected by conditionals.
/// </summary>
public static class ConsistencyShapes
{
    /// <summary>
    /// Which of the five recorded objects a transaction must enter when it changes the
    /// encrypted Message Bind value; Host Name is denser and conditional, so only when
    /// the host-form name itself changes (M5-R24).
    /// </summary>
    public static IReadOnlyList<InstallationObjectId> ObjectsRequiredForBindChange(bool hostNameChanges)
    {
        // Bind and reachability are always required; the three trust and provenance objects join
        // only when the host name changes, which gives five in total.
        IReadOnlyList<InstallationObjectId> required =
        [
            InstallationObjectId.BindCoordinate,
            InstallationObjectId.ReachabilityCoordinate,
        ];

        // The returned list is a fresh collection expression, so a caller's view never shares
        // state with the larger list built below.
        if (!hostNameChanges)
        {
            return required;
        }

        return
        [
            .. required,
            InstallationObjectId.TrustMaterial,
            InstallationObjectId.CertificateSelector,
            InstallationObjectId.ProvenanceRecord,
        ];
    }

    /// <summary>
    /// Equal representations create <em>no</em> authority on either component: comparing
    /// values never confers authority over the other side (shape 3, M4-A-P2).
    /// </summary>
    public static TransitionDisposition MayInferAuthorityFromEquality() =>
        TransitionDisposition.Refused(
            "No component may infer authority over the other's value from equality of "
            + "representation.",
            RuleId.M3_R20_1, RuleId.M4_A_P2);

    /// <summary>
    /// Enrollment→AP-17, ID generation→ratification, Message Bind→reachability
    /// transactions remain <em>ordered independent commits establishing different
    /// facts</em> (M4-C, M5-R1) — never one rollback domain.
    /// </summary>
    public static TransitionDisposition MayWrapOrderedCommitsInOneTransaction() =>
        TransitionDisposition.Refused(
            "Enrollment, AP-17 and ratification are ordered independent commits "
            + "establishing different facts; one rollback domain would invent a "
            + "bootstrap ontology to save an ordering step.",
            RuleId.M4_C, RuleId.M5_R1);
}
