/*
 * Works against the local machine "My" store and CNG key files. It finds certificates by exact
 * subject and reports whether each private key is present and exportable. It mints a self-signed
 * server-authentication certificate on a new non-exportable machine RSA key. It also checks or
 * grants a principal read access to a key's file. The ACL methods find the key file by thumbprint
 * through the store on every call, so the certificate must already be stored with a CNG-backed
 * key; otherwise the check returns false and the grant throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;

namespace Pelveza.MachineTrustGeneration;

/// <summary>
/// Machine-store implementation over the local machine certificate store and CNG keys.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsMachineCertStore
    : IMachineCertStore
{
    public IReadOnlyList<MachineTrustCandidate> FindBySubject(string subjectDistinguishedName) {
        using X509Store store = new(StoreName.My, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadOnly);
        List<MachineTrustCandidate> candidates = [];
        foreach (X509Certificate2 certificate in store.Certificates) {
            // Every enumerated certificate is disposed here, including those skipped by the
            // subject test.
            using (certificate) {
                if (!string.Equals(certificate.Subject, subjectDistinguishedName, StringComparison.OrdinalIgnoreCase)) {
                    continue;
                }

                (bool hasPrivateKey, bool keyIsExportable) = InspectKey(certificate);
                // NotAfter comes back in local time; converting it to UTC with a zero offset keeps
                // the same instant.
                candidates.Add(new(
                    certificate.Thumbprint,
                    new(certificate.NotAfter.ToUniversalTime(), TimeSpan.Zero),
                    hasPrivateKey,
                    keyIsExportable));
            }
        }

        return candidates;
    }

    private static (bool HasPrivateKey, bool KeyIsExportable) InspectKey(X509Certificate2 certificate) {
        using RSA? rsa = certificate.GetRSAPrivateKey();
        using ECDsa? ecdsa = certificate.GetECDsaPrivateKey();
        // Only CNG-backed keys expose an export policy, and an RSA key is looked at before an
        // ECDsa one.
        CngKey? key = (rsa as RSACng)?.Key ?? (ecdsa as ECDsaCng)?.Key;
        if (key is not null) {
            // Either export flag makes the key count as exportable.
            return (true, key.ExportPolicy.HasFlag(CngExportPolicies.AllowExport) || key.ExportPolicy.HasFlag(CngExportPolicies.AllowPlaintextExport));
        }

        // Without a CNG key the export policy cannot be read, so any private key found here is
        // reported as exportable.
        bool hasPrivateKey = rsa is not null || ecdsa is not null || certificate.HasPrivateKey;
        return (hasPrivateKey, hasPrivateKey);
    }

    public string CreateSelfSignedNonExportable(ServingIdentity identity) {
        // MachineKey stores the key machine-wide rather than per user, and an export policy of
        // None makes it non-exportable.
        CngKeyCreationParameters parameters = new() {
            KeyCreationOptions = CngKeyCreationOptions.MachineKey,
            ExportPolicy = CngExportPolicies.None,
            Provider = CngProvider.MicrosoftSoftwareKeyStorageProvider,
        };
        parameters.Parameters.Add(new("Length", BitConverter.GetBytes(MachineTrustGenerationPolicy.RsaKeySizeBits), CngPropertyOptions.None));
        // The "N" format gives 32 hex digits with no hyphens, so each call persists the key under
        // a fresh name.
        string keyName = "Pelveza-MachineTrust-" + Guid.NewGuid().ToString("N");
        CngKey key = CngKey.Create(CngAlgorithm.Rsa, keyName, parameters);
        try {
            using RSACng rsa = new(key);
            CertificateRequest request = new(
                identity.SubjectDistinguishedName, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Marks the certificate as not a CA, and the extension as critical.
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DigitalSignature, true));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
                new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false)); // server authentication
            SubjectAlternativeNameBuilder sanBuilder = new();
            foreach (string dnsName in identity.DnsNames) {
                sanBuilder.AddDnsName(dnsName);
            }

            request.CertificateExtensions.Add(sanBuilder.Build(false));
            // Backdated five minutes so a slightly slow peer clock still sees the certificate as
            // valid; at 12:00 this gives NotBefore 11:55 and NotAfter 11:55 five years later.
            DateTimeOffset now = DateTimeOffset.UtcNow.AddMinutes(-5);
            using X509Certificate2 certificate = request.CreateSelfSigned(now, now.AddYears(5));
            using X509Store store = new(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            store.Add(certificate);
            return certificate.Thumbprint;
        }
        catch {
            // The named key is already persisted, so it is removed on failure; a failed delete is
            // ignored so the original exception is rethrown.
            try {
                key.Delete();
            } catch {
            }
            throw;
        }
        finally {
            // Disposing only releases the handle; on success the persisted key stays for the
            // stored certificate.
            key.Dispose();
        }
    }

    public bool ServingPrincipalHasKeyRead(string thumbprint, string servingPrincipal) {
        string? path = LocateKeyFile(thumbprint);
        if (path is null) {
            return false;
        }

        NTAccount principal = new(servingPrincipal);
        // Both explicit and inherited rules are read, with identities translated to account names.
        foreach (FileSystemAccessRule rule in new FileInfo(path).GetAccessControl()
            .GetAccessRules(true, true, typeof(NTAccount))) {
            if (rule.AccessControlType != AccessControlType.Allow) {
                continue;
            }

            // Matching is on the name text, case aside, so the principal must be written in the
            // same form the translation produces.
            if (!string.Equals(rule.IdentityReference.Value, principal.Value, StringComparison.OrdinalIgnoreCase)) {
                continue;
            }

            // Every Read bit is needed: FullControl matches, ReadData alone does not.
            if ((rule.FileSystemRights & FileSystemRights.Read) == FileSystemRights.Read) {
                return true;
            }
        }

        return false;
    }

    public void GrantServingPrincipalKeyRead(string thumbprint, string servingPrincipal) {
        string path = LocateKeyFile(thumbprint) ?? throw new InvalidOperationException(
            "the private-key file for the material could not be located.");
        FileInfo file = new(path);
        FileSecurity security = file.GetAccessControl();
        security.AddAccessRule(new FileSystemAccessRule(
            new NTAccount(servingPrincipal),
            FileSystemRights.Read,
            AccessControlType.Allow));
        // Writes the whole descriptor back, with the new allow rule merged into any existing
        // rules.
        file.SetAccessControl(security);
    }

    private static string? LocateKeyFile(string thumbprint) {
        using X509Store store = new(StoreName.My, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadOnly);
        X509Certificate2? certificate = store.Certificates.FirstOrDefault(
            candidate => string.Equals(candidate.Thumbprint, thumbprint, StringComparison.OrdinalIgnoreCase));
        if (certificate is null) {
            return null;
        }

        using (certificate) {
            using RSA? rsa = certificate.GetRSAPrivateKey();
            using ECDsa? ecdsa = certificate.GetECDsaPrivateKey();
            // A CNG key's unique name is also the file name of its persisted machine key.
            string? uniqueName = ((rsa as RSACng)?.Key.UniqueName) ?? ((ecdsa as ECDsaCng)?.Key.UniqueName);
            if (uniqueName is null) {
                return null;
            }

            // Software-provider machine keys live under the common application data folder; null
            // is returned if the file is absent.
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                @"Microsoft\Crypto\Keys", uniqueName);
            return File.Exists(path) ? path : null;
        }
    }
}
