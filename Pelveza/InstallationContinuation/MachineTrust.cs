namespace Pelveza.InstallationContinuation;

/// <summary>The closed serving-liveness states of the host.</summary>
public enum HostServingLiveness
{
    NotServing,
    Starting,
    Serving,
    Refused,
}

/// <summary>The closed admission states of machine-trust material.</summary>
public enum MachineTrustAdmissionState
{
    /// <summary>
    /// Only AdmissionRecorded reflects an admission. Divergent or unobservable material is kept as
    /// its own state, never folded into Absent.
    /// </summary>
    Absent,
    PresentButUnadmitted,
    AdmissionRecorded,
    DivergentOrUnobservable,
}

/// <summary>The closed acts of the machine-trust ceremony.</summary>
public enum MachineTrustCeremonyAct
{
    /// <summary>
    /// A damaged refusal is listed first, ahead of admission, so damaged material is refused before
    /// anything is admitted.
    /// </summary>
    RefuseDamaged,
    Admit,
    RequestServingStart,
    AwaitServing,
    ServingComplete,
    RefuseServing,
}

/// <summary>The closed outcomes of a self-admission of machine-trust material.</summary>
public enum SelfAdmissionOutcome
{
    Admitted,
    RefusedSelectorUnusable,
    RefusedSelectorAmbiguous,
    RefusedMaterialAbsent,
    RefusedNotPelvezaCreated,
    RefusedAlreadyAdmitted,
    /// <summary>
    /// FailedAfterIntent is separate from the refusals because the intent to admit has already been
    /// acted on.
    /// </summary>
    FailedAfterIntent,
}

/// <summary>The closed outcomes of superseding admitted machine-trust material.</summary>
public enum SupersessionOutcome
{
    Superseded,
    RefusedNotCurrentlyAdmitted,
    Failed,
}

/// <summary>The closed outcomes of a trust admission.</summary>
public enum TrustAdmissionOutcome
{
    /// <summary>
    /// Every refusal here happens before intent, whereas FailedAfterIntent reports a failure after
    /// work had started.
    /// </summary>
    Admitted,
    RefusedSourceUnreadable,
    RefusedNoUsablePrivateKey,
    RefusedIntendedBindingMismatch,
    RefusedAlreadyAdmitted,
    FailedAfterIntent,
}
