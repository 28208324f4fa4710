namespace Pelveza.InstallationContinuation;

/// <summary>The closed acts a first run may take.</summary>
public enum FirstRunAct
{
    /// <summary>
    /// The acts run roughly in order from observing state to evaluating readiness. RequiresRecovery
    /// stops progress rather than acting.
    /// </summary>
    ObserveInstallationState,
    EstablishBinding,
    ContinueR8Adoption,
    CompleteTransitionInFlight,
    RequiresRecovery,
    EvaluateOperationalReadiness,
}

/// <summary>The closed readiness states an installation may be reported in.</summary>
public enum ReadinessState
{
    /// <summary>
    /// The states are listed from least to most ready.
    /// </summary>
    InstalledOnly,
    CeremonyOutstanding,
    ConstitutionallyReadyBoundaryHeld,
    Operational,
}
