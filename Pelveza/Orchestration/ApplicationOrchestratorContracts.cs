namespace Pelveza.Orchestration;

/// <summary>
/// Ground for rotating one current holder credential.
/// </summary>
public enum RotationGround
{
    /// <summary>
    /// Values start at 1, so default(RotationGround) is 0 and names no ground.
    /// </summary>
    ScheduledHygiene = 1,
    PolicyChange = 2,
    CryptographicMaintenance = 3,
    InfrastructureTransfer = 4,
    AccessWithdrawalPreparation = 5,
    DeclaredPreventiveReason = 6
}

/// <summary>
/// Ground for replacing one current holder credential.
/// </summary>
public enum ReplacementGround
{
    /// <summary>
    /// Values start at 1, so an unset ReplacementGround is not a valid ground.
    /// </summary>
    Compromise = 1,
    LossOfAccess = 2,
    MaterialLost = 3,
    ErroneousEstablishment = 4,
    MandatoryRequirementChange = 5,
    DeclaredNecessity = 6
}

/// <summary>
/// Ground for recovery: the restorative grounds and the declared
/// recovery circumstance.
/// </summary>
public enum RecoveryGround
{
    /// <summary>
    /// Values start at 1, so a zero value names no recovery ground.
    /// </summary>
    SecretLost = 1,
    SigningCapabilityLost = 2,
    MaterialDestroyed = 3,
    HolderCannotAuthenticate = 4,
    AdministrativeLoss = 5,
    /// <summary>
    /// Declared recovery circumstance, supported by a caller-supplied
    /// external procedure reference.
    /// </summary>
    DeclaredRecoveryCircumstance = 6
}
