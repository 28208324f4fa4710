using Pelveza.Establishment.Contract;







namespace Pelveza.Establishment;

/// <summary>
/// The set of capabilities material at this boundary. Every member may be null: null means the
/// capability is not installed, which is
/// reported as unavailable rather than performed as nothing.
/// </summary>
public sealed record EstablishmentCapabilities
{
    /// <summary>
    /// A null member leaves its act mapped to no capability, so an authorized act for it yields
    /// Unavailable.
    /// </summary>
    public IInstitutionalStoreCapability? InstitutionalStore { get; init; }

    public IBindingEstablishmentCapability? BindingEstablishment { get; init; }

    public IContinuationCapability? Continuation { get; init; }

    public ITransitionCompletionCapability? TransitionCompletion { get; init; }

    public IMachineTrustMaterialCapability? MachineTrustMaterial { get; init; }

    public IMachineTrustAdmissionCapability? MachineTrustAdmission { get; init; }

    /// <summary>
    /// Only reached once admission is recorded and the host is neither serving nor starting.
    /// </summary>
    public IServingStartCapability? ServingStart { get; init; }

    /// <summary>
    /// Checked ahead of machine trust, so a missing enrolment capability blocks every later step.
    /// </summary>
    public IRecoveryEnrolmentCapability? RecoveryEnrolment { get; init; }
}
