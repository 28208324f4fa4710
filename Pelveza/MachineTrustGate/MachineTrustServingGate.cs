using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace Pelveza.MachineTrustGate;

/// <summary>
/// The serving material the configuration selects: the <c>MachineTrust:Certificate</c> section
/// (Subject, Store, Location) that the machine-trust ceremony writes through its selector carrier.
/// </summary>
/// <param name="Certificate">The one selected certificate, with a private key proved usable; null otherwise.</param>
/// <param name="Location">The store location the selector names.</param>
/// <param name="StoreName">The store name the selector names.</param>
/// <param name="Detail">Why nothing was selected, or what was.</param>
public sealed record SelectedServingMaterial(
    X509Certificate2? Certificate, StoreLocation Location, string? StoreName, string Detail);

/// <summary>Resolves the serving certificate Machine Trust selects for this machine.</summary>
public static class MachineTrustServingGate
{
    /// <summary>The selector section (InstallationModel's MachineTrustProvenance.SelectorConfigSection).</summary>
    public const string SelectorSection = "MachineTrust:Certificate";

    /// <summary>
    /// The selected certificate, or null when the selector selects no single usable certificate.
    /// A null result is not a refusal here: the admission gate that follows refuses it.
    /// </summary>
    public static X509Certificate2? ResolveServingCertificate(
        IConfiguration configuration, IHostEnvironment context) =>
        Select(configuration, context).Certificate;

    /// <summary>
    /// Reads the selector and the store it names. A store-lookup selector must name exactly one
    /// certificate by subject, and that certificate must carry a private key that signs.
    /// </summary>
    public static SelectedServingMaterial Select(IConfiguration configuration, IHostEnvironment environment)
    {
        var section = configuration.GetSection(SelectorSection);
        var subject = section["Subject"];
        var storeName = section["Store"];
        // An absent or unrecognised location falls back to the local machine, as the trust-selector
        // probe reads it.
        var location = Enum.TryParse(section["Location"], ignoreCase: true, out StoreLocation parsed)
            ? parsed
            : StoreLocation.LocalMachine;
        if (string.IsNullOrWhiteSpace(subject) || string.IsNullOrWhiteSpace(storeName))
            return new(null, location, storeName,
                $"No serving certificate is selected: {SelectorSection} needs Subject and Store " +
                $"(environment {environment.EnvironmentName}).");

        List<X509Certificate2> matches;
        try
        {
            using var store = new X509Store(storeName, location);
            // OpenExistingOnly keeps a read from creating a store that does not exist.
            store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
            matches = store.Certificates
                .Where(c => string.Equals(c.Subject, subject, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }
        catch (Exception e) when (e is CryptographicException or UnauthorizedAccessException
                                      or PlatformNotSupportedException)
        {
            return new(null, location, storeName,
                $"The store {location}/{storeName} could not be read ({e.GetType().Name}).");
        }

        if (matches.Count != 1)
        {
            matches.ForEach(c => c.Dispose());
            return new(null, location, storeName, matches.Count == 0
                ? $"No certificate '{subject}' is present in {location}/{storeName}."
                : $"'{subject}' resolves to {matches.Count} certificates in {location}/{storeName}; " +
                  "there is no single serving certificate.");
        }

        var certificate = matches[0];
        if (!SignsWithPrivateKey(certificate))
        {
            certificate.Dispose();
            return new(null, location, storeName,
                $"The selected certificate '{subject}' carries no private key this process can use.");
        }
        return new(certificate, location, storeName,
            $"Selected {location}/{storeName}/{certificate.Thumbprint}.");
    }

    /// <summary>Key use proved concretely by a sign and a verify, not by the key's presence.</summary>
    private static bool SignsWithPrivateKey(X509Certificate2 certificate)
    {
        ReadOnlySpan<byte> probe = "pelveza-serving-usability-check"u8;
        try
        {
            using var rsa = certificate.GetRSAPrivateKey();
            if (rsa is not null)
                return rsa.VerifyData(probe, rsa.SignData(probe, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1),
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using var ecdsa = certificate.GetECDsaPrivateKey();
            return ecdsa is not null
                && ecdsa.VerifyData(probe, ecdsa.SignData(probe, HashAlgorithmName.SHA256), HashAlgorithmName.SHA256);
        }
        catch (Exception e) when (e is CryptographicException or NotSupportedException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
