namespace Pelveza.InstallationModel;

/// <summary>
/// TLS/CA-transition recovery judgments (Sections 6.14, 8a6–8af). Prior transition
/// intent permits reconciliation against <em>observed</em> state; observation supplies
/// the evidence and this kernel decides what that evidence may and may not license —
/// never the reverse (M5-P2).
/// </summary>
public static class TrustTransitionBoundary
{
    /// <summary>
    /// An interrupted trust-transition intent is not evidence that the artifact exists;
    /// abandon rather than fabricate (M5-P2).
    /// </summary>
    public static TransitionDisposition DecideTreatIntentAsExisting() =>
        TransitionDisposition.Refused(
            "An interrupted intent is not evidence that the artifact exists; abandon, "
            + "never fabricate.",
            RuleId.M5_P2);

    /// <summary>
    /// Reconciliation is licensed by observation, not by intent: material present and
    /// usable, <em>proved by use</em> as the certificate-native private key (not by
    /// <c>HasPrivateKey</c>, M3-F8), permits reconciling the same transition.
    /// </summary>
    public static TransitionDisposition DecideReconcile(bool materialObservedWithUsableKey) =>
        materialObservedWithUsableKey
            ? TransitionDisposition.Permitted(
                "The material is observed with a usable key (proved by use, not "
                + "HasPrivateKey); prior intent permits reconciliation against that "
                + "observation.",
                RuleId.M5_P2, RuleId.M3_F8)
            : TransitionDisposition.Refused(
                "Nothing usable is observed; intent alone reconciles nothing.",
                RuleId.M5_P2, RuleId.M3_F8);

    /// <summary>
    /// Provenance complete and selector stale is the <em>protected</em> direction —
    /// update the selector to the fully provenanced material; nothing was broken.
    /// </summary>
    public static TransitionDisposition DecideUpdateStaleSelector() =>
        TransitionDisposition.Permitted(
            "Provenance complete and selector stale is the protected direction: update "
            + "the selector; nothing was broken.",
            RuleId.M4_C);

    /// <summary>
    /// Selector and material are two facts; when the selector is authoritative
    /// and names material that cannot be opened or used, the binding is
    /// broken in the unprotected direction and past deployment is evidence that must
    /// survive intact (M4-C, M3-F8).
    /// </summary>
    public static TransitionDisposition ClassifySelectorAgainstMaterial(
        bool materialPresentAndUsable) =>
        materialPresentAndUsable
            ? TransitionDisposition.Permitted(
                "Selector and material agree.",
                RuleId.M4_C)
            : TransitionDisposition.RequiresRecovery(
                "The selector names material that is absent or unusable: the binding is "
                + "broken in the unprotected direction.",
                RuleId.M4_C, RuleId.M3_F8);
}
