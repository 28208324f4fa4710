/*
 * Looks up a principal's passphrase verifier read and its credential slot.
 */
using Pelveza.PrincipalCore;

namespace Pelveza.Authentication;

public interface IPassphraseVerifierStore
{
    PassphraseVerifierRead Read(PrincipalId principal);
    CredentialSlot Slot(PrincipalId principal);
}
