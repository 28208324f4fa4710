namespace Pelveza.Authentication;

public enum CredentialClass
{
    Human  = 1,
    System = 2,
}

/// <summary>
/// Only Usable yields key material; every other kind leads to a refusal.
/// </summary>
public enum CredentialReadKind
{
    Absent = 0,
    Usable,
    NotCurrent,
    IntegrityFailure,
}

public enum CredentialSlotLifecycle
{
    Empty = 0,
    Active,
    Revoked,
    Invalidated,
}

/// <summary>
/// Holds DER SubjectPublicKeyInfo bytes, imported as an ECDSA key when verifying.
/// </summary>
public sealed record SystemVerificationKey(System.ReadOnlyMemory<byte> SubjectPublicKeyInfo);
