using Pelveza.PrincipalCore;
using System.Linq;

namespace Pelveza.Authentication;

// The recovery ceremony's constituents.
public enum RecoveryConstituent
{
    /// <summary>
    /// Values start at 1, so a default zero is no valid constituent.
    /// </summary>
    InstitutionCustodied = 1,
    DeploymentResident   = 2
}

// A recovery constituent's verification capability, registered with the runtime. A verifier
// sees the ceremony's one challenge and says only yes or no: no diagnostic is observable
// from this surface.
public interface IRecoveryConstituentVerifier
{
    /// <summary>
    /// Each constituent must have exactly one registered verifier or composition refuses.
    /// </summary>
    RecoveryConstituent Constituent { get; }
    bool Verify(RecoveryConstituentPresentation presentation, RecoveryChallenge challenge);
}
