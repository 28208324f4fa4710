namespace Pelveza.Licensing;

/// <summary>
/// The licensing authority whose signature makes an edition grant valid.
/// </summary>
public static class LibliAuthorityIdentity
{
    /// <summary>
    /// The authority's grant-signing public key (an ECDSA P-256 SubjectPublicKeyInfo). This build
    /// holds none: the key is empty, so it verifies no signature and every grant is refused.
    /// </summary>
    public static ReadOnlyMemory<byte> PublicKey { get; } = ReadOnlyMemory<byte>.Empty;
}
