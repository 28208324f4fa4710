using System.Security.Cryptography;

namespace Pelveza.ServiceHost.Licensing;

/// <summary>The fingerprint a grant names: the SHA-256 of the service binary that is running.</summary>
public static class BinaryFingerprint
{
    /// <summary>Lower-case hex SHA-256 of the host assembly's file.</summary>
    public static string ComputeSha256Hex()
    {
        using var binary = File.OpenRead(typeof(BinaryFingerprint).Assembly.Location);
        return Convert.ToHexStringLower(SHA256.HashData(binary));
    }
}
