/*
 * Declares the credential classes, the slot lifecycle states (Empty is the zero default), and a
 * record wrapping a system key's SubjectPublicKeyInfo bytes.
 */
namespace Pelveza.Authentication;

public enum CredentialClass
{
    Human  = 1,
    System = 2,
}

public enum CredentialSlotLifecycle
{
    Empty = 0,
    Active,
    Revoked,
    Invalidated,
}

public sealed record SystemVerificationKey(System.ReadOnlyMemory<byte> SubjectPublicKeyInfo);
