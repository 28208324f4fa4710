// Stand-in (Linux) for MachineTrustGeneration's WindowsMachineCertStore, the IMachineCertStore over LocalMachine\My and
// CNG machine keys. On Linux, .NET opens LocalMachine only for Root and CA (read-only) and has no CNG, so
// this keeps the serving certificate in the CurrentUser\My store of the account that runs it
// (~/.dotnet/corefx/cryptography/x509stores/my), with WindowsMachineCertStore's profile (RSA 2048,
// server authentication, the identity's DNS names, five years from five minutes ago).
// What differs here, and is not pretended:
// - No key is non-exportable: the key lives in a PKCS#12 file its owner can read. A key without a CNG
//   export policy reads as exportable, as in WindowsMachineCertStore, so a second ceremony is refused
//   by MachineTrustGeneration's own rule (RefusedConflicting) and the first run's material stands.
// - NT SERVICE\Pelveza does not exist and no key grant is made. The host runs here as the account that
//   owns this store, so ServingPrincipalHasKeyRead answers whether this account's key signs, and
//   GrantServingPrincipalKeyRead refuses.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Pelveza.MachineTrustGeneration;

namespace Pelveza.MachineTrustCeremony;

/// <summary>The machine's serving material in this account's CurrentUser\My store.</summary>
public sealed class CurrentUserMachineCertStore : IMachineCertStore
{
    public IReadOnlyList<MachineTrustCandidate> FindBySubject(string subjectDistinguishedName)
    {
        using var store = Open(OpenFlags.ReadOnly);
        return store.Certificates
            .Where(c => string.Equals(c.Subject, subjectDistinguishedName, StringComparison.OrdinalIgnoreCase))
            .Select(c => new MachineTrustCandidate(c.Thumbprint, new(c.NotAfter.ToUniversalTime(), TimeSpan.Zero),
                c.HasPrivateKey, KeyIsExportable: c.HasPrivateKey))
            .ToList();
    }

    public string CreateSelfSignedNonExportable(ServingIdentity identity)
    {
        using var rsa = RSA.Create(MachineTrustGenerationPolicy.RsaKeySizeBits);
        var request = new CertificateRequest(
            identity.SubjectDistinguishedName, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DigitalSignature, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false)); // server authentication
        var names = new SubjectAlternativeNameBuilder();
        foreach (var dnsName in identity.DnsNames) names.AddDnsName(dnsName);
        request.CertificateExtensions.Add(names.Build(false));
        var now = DateTimeOffset.UtcNow.AddMinutes(-5);
        using var certificate = request.CreateSelfSigned(now, now.AddYears(MachineTrustGenerationPolicy.ValidityYears));
        using var store = Open(OpenFlags.ReadWrite);
        store.Add(certificate);
        return certificate.Thumbprint;
    }

    public bool ServingPrincipalHasKeyRead(string thumbprint, string principalName)
    {
        using var store = Open(OpenFlags.ReadOnly);
        using var certificate = store.Certificates.FirstOrDefault(
            c => string.Equals(c.Thumbprint, thumbprint, StringComparison.OrdinalIgnoreCase));
        using var rsa = certificate?.GetRSAPrivateKey();
        ReadOnlySpan<byte> probe = "pelveza-serving-key-read"u8;
        return rsa is not null && rsa.VerifyData(probe,
            rsa.SignData(probe, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }

    public void GrantServingPrincipalKeyRead(string thumbprint, string principalName) =>
        throw new PlatformNotSupportedException(
            $"{principalName} is a Windows service account; this machine has none and no key grant is made.");

    private static X509Store Open(OpenFlags flags)
    {
        var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(flags);
        return store;
    }
}

/// <summary>
/// MachineTrustGeneration's selector carrier, naming the store the stand-in holds the material in: the selector it writes
/// says CurrentUser, and a CurrentUser selector reads back as the policy's LocalMachine, so MachineTrustGeneration's
/// agreement check sees its governed material named.
/// </summary>
public sealed class CurrentUserSelectorCarrier(ISelectorCarrier inner) : ISelectorCarrier
{
    public SelectorState Read()
    {
        var state = inner.Read();
        return string.Equals(state.StoreLocation, nameof(StoreLocation.CurrentUser), StringComparison.OrdinalIgnoreCase)
            ? state with { StoreLocation = MachineTrustGenerationPolicy.StoreLocation }
            : state;
    }

    public void Write(string subjectDistinguishedName, string storeName, string storeLocation) =>
        inner.Write(subjectDistinguishedName, storeName, nameof(StoreLocation.CurrentUser));
}
