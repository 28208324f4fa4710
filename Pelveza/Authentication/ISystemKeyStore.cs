using System.Linq;
using Pelveza.PrincipalCore;

namespace Pelveza.Authentication;

// The system-proving credential, stored separately from human verifier records.
public interface ISystemKeyStore
{
    /// <summary>
    /// The result kind decides whether material is usable; Slot supplies the lifecycle for
    /// refusals.
    /// </summary>
    SystemVerificationKeyRead Read(PrincipalId principal);
    CredentialSlot Slot(PrincipalId principal);
}
