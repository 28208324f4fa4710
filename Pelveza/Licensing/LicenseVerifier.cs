using System.Security.Cryptography;
using System.Text.Json;

namespace Pelveza.Licensing;

/// <summary>
/// What a grant states: the edition it grants, the seats it grants for Enterprise, and the SHA-256
/// (hex) of the service binary it was issued for.
/// </summary>
public sealed record LicenseGrant(string Edition, int Seats, string BinarySha256);

/// <summary>The verified grant, or why the grant file was refused.</summary>
public sealed record LicenseVerification(LicenseGrant? Grant, string? Refusal)
{
    public bool Verified => Grant is not null;
}

/// <summary>
/// Verifies an edition grant file against the authority's public key. The file is JSON:
/// <c>{"grant": base64 of the grant's UTF-8 JSON, "signature": base64 ECDSA P-256/SHA-256 signature
/// over exactly those bytes}</c>.
/// </summary>
public sealed class LicenseVerifier(ReadOnlyMemory<byte> authorityPublicKey)
{
    /// <summary>The file is not a grant file, or the signed grant does not read as a grant.</summary>
    public const string Malformed = "Malformed";

    /// <summary>The grant's signature does not verify under the authority's key.</summary>
    public const string NotSignedByAuthority = "NotSignedByAuthority";

    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public LicenseVerification Verify(byte[] grantFile)
    {
        byte[] grantBytes, signature;
        try
        {
            using var file = JsonDocument.Parse(grantFile);
            grantBytes = Convert.FromBase64String(file.RootElement.GetProperty("grant").GetString() ?? "");
            signature = Convert.FromBase64String(file.RootElement.GetProperty("signature").GetString() ?? "");
        }
        catch (Exception ex) when (ex is JsonException or FormatException or KeyNotFoundException or InvalidOperationException)
        {
            return new(null, Malformed);
        }

        if (!SignedByAuthority(grantBytes, signature)) return new(null, NotSignedByAuthority);

        try
        {
            var grant = JsonSerializer.Deserialize<LicenseGrant>(grantBytes, Json);
            return grant is { Edition: not null, BinarySha256: not null } ? new(grant, null) : new(null, Malformed);
        }
        catch (JsonException)
        {
            return new(null, Malformed);
        }
    }

    bool SignedByAuthority(byte[] grantBytes, byte[] signature)
    {
        // An empty key verifies nothing.
        if (authorityPublicKey.IsEmpty) return false;
        using var key = ECDsa.Create();
        try
        {
            key.ImportSubjectPublicKeyInfo(authorityPublicKey.Span, out _);
        }
        catch (CryptographicException)
        {
            return false;
        }

        return key.VerifyData(grantBytes, signature, HashAlgorithmName.SHA256);
    }
}
