namespace Pelveza.InstallationModel;

/// <summary>
/// W1 obligations: shared-database admission and the binding-identifier store prohibition.
/// R1-OB-02 is writer admission; R8-OB-04 is the obligation never to durably store
/// a binding identifier anywhere under the installation root.
/// </summary>
public static class DeploymentObligations
{
    /// <summary>
    /// R1-OB-02 from the implementation side: who acquires the lock/lease/
    /// leader/exclusive ownership and when. Without the named holder there is
    /// no binding rule and no consistency proof — indistinguishable from
    /// accidental multiple installations.
    /// </summary>
    public static TransitionDisposition MayEnterAuthoritativeOperation(bool writerAdmissionHeld)
        => writerAdmissionHeld
            ? TransitionDisposition.Permitted("This host holds the shared-database writer admission and may operate authoritatively.", RuleId.W1_OB_02)
            : TransitionDisposition.Refused("Writer admission is held elsewhere or could not be established; a second installation shall not enter authoritative operation against this database.", RuleId.W1_OB_02);

    /// <summary>
    /// R1-OB-03 ("MUST NOT durably duplicate") meets R1-OB-04 ("MUST NOT
    /// durably store ... anywhere under the installation root"): no
    /// installation-local copy of the binding identifier survives
    /// disposal of everything else. Location-agnostic (R1-OB-04) — there is
    /// no safe temp fallback.
    /// </summary>
    public static TransitionDisposition MayHoldBindingIdentifier(bool durable)
        => durable
            ? TransitionDisposition.Refused("No installation-local artifact shall durably store an identifier purporting to represent the Installation Binding; the binding is read from the database it binds to.", RuleId.W1_OB_04)
            : TransitionDisposition.Permitted("Ephemeral in-memory use of a binding the installation has read is not prohibited.", RuleId.W1_OB_04);

    /// <summary>
    /// R9 E1-OB-4/OB-5 and R0-OB-5 — constitutional classification follows content
    /// (structural marking), never the bare substrate or its container. A structurally
    /// marked artifact is that kind, and its container establishes nothing; a container
    /// matching the kind's convention, holding an artifact not structurally marked as
    /// the kind, is still not the kind.
    /// </summary>
    public static TransitionDisposition KindFrom(bool structurallyMarkedAsTheKind, bool residesInTheKindsContainer)
    {
        // residesInTheKindsContainer is never read; the verdict depends only on the structural
        // marking, so the same marking gives the same result wherever the artifact sits.
        return structurallyMarkedAsTheKind
            ? TransitionDisposition.Permitted("The artifact is structurally marked as this kind; the marking establishes it, and its location adds nothing.", RuleId.W1_OB_11)
            : TransitionDisposition.Refused("Constitutional classification never follows a container: an unmarked artifact is not this kind however it is serialized or wherever it is found.", RuleId.W1_OB_11);
    }
}
