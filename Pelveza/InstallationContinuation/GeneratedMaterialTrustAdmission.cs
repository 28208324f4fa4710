namespace Pelveza.InstallationContinuation;

using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using Pelveza.InstallationModel;
using Pelveza.InstallationProbes;
using Pelveza.MachineTrustGeneration;
using Pelveza.ProvenanceStore;

/// <summary>
/// Failure-naming results for the admission of material supplied from outside: a PKCS#12
/// certificate plus its key is checked against the intended host name, imported into the
/// named store, and its private key file is granted read use for the serving principal.
/// Every admission appends two entries: an Intent before the act and a Completion after,
/// visibly unpaired on failure (a failed act cannot record its own failure).
/// </summary>
[SupportedOSPlatform("windows")]
public static class MachineTrustAdmissionOperation
{
    /// <summary>The per-service serving principal the use grant names.</summary>
    public const string ServingPrincipal = @"NT SERVICE\Pelveza";

    /// <summary>
    /// Admits the material read from the named file: validated against the intended host name,
    /// required to carry a private key proved usable, refused if a current admission already
    /// records it, then imported, granted key use, confirmed in the store, and recorded as
    /// completed. Admission writes (the key file's ACL, the certificate store, and the
    /// ProvenanceStore locus).
    /// </summary>
    public static TrustAdmissionResult Admit(
        string pkcs12Path,
        string password,
        string intendedHostName,
        MachineTrustAdmissionLocus locus,
        string admissionTransactionId,
        LineageAssociation lineage,
        StoreLocation location = StoreLocation.LocalMachine,
        string storeName = "My",
        string servingPrincipal = ServingPrincipal)
    {
        // Both are used unconditionally below, so a null fails here before any store or locus is
        // touched.
        ArgumentNullException.ThrowIfNull(locus);
        ArgumentNullException.ThrowIfNull(lineage);
        X509Certificate2 certificate;
        try
        {
            // EphemeralKeySet: the supplied material is only inspected here and never
            // lands in a keyset; the import below loads it again deliberately.
            certificate = X509CertificateLoader.LoadPkcs12FromFile(
                pkcs12Path, password, X509KeyStorageFlags.EphemeralKeySet);
        }
        catch (Exception exception) when (
            exception is CryptographicException or IOException or UnauthorizedAccessException
                or ArgumentException)
        {
            // A refusal here leaves no trace: the locus is untouched and nothing was imported.
            return new(TrustAdmissionOutcome.RefusedSourceUnreadable,
                $"The supplied material could not be read: {exception.GetType().Name}. Nothing was recorded.");
        }

        // The thumbprint is kept past disposal because the identity, the grant and the store
        // lookup all key on it.
        string thumbprint;
        using (certificate)
        {
            thumbprint = certificate.Thumbprint;
            // Wildcards and the common name both count, so a certificate naming only
            // "*.example.org" in its subject still matches "host.example.org".
            if (!certificate.MatchesHostname(intendedHostName, allowWildcards: true, allowCommonName: true))
            {
                return new(TrustAdmissionOutcome.RefusedIntendedBindingMismatch,
                    $"'{certificate.Subject}' does not match the intended binding '{intendedHostName}'. Nothing was recorded.");
            }
            // Presence alone is not accepted; a key that cannot sign is refused before anything is
            // written.
            if (!certificate.HasPrivateKeyProvedByUse())
            {
                return new(TrustAdmissionOutcome.RefusedNoUsablePrivateKey,
                    "The supplied material carries no private key that could be used. Nothing was recorded.");
            }
        }
        string materialIdentity = MachineTrustProbe.MaterialIdentity(location, storeName, thumbprint);
        // Only entries not superseded block; a superseded admission of the same identity lets this
        // one proceed.
        if (locus.ReadAdmitted().Any(entry => !entry.Superseded &&
            string.Equals(entry.MaterialIdentity, materialIdentity, StringComparison.OrdinalIgnoreCase)))
        {
            return new(TrustAdmissionOutcome.RefusedAlreadyAdmitted,
                "A completed admission already records this material; nothing was recorded and nothing changed.", materialIdentity);
        }

        // The same act id links the intent and the completion, so the locus can pair them or show
        // one left unpaired.
        string actId = Guid.NewGuid().ToString("N");
        // The intent is written before the store changes, so an import or grant that fails still
        // leaves a trace.
        locus.AppendAdmissionIntent(
            location, storeName, thumbprint,
            ProvenanceCategory.ExternallySupplied, RecordedDisposition.Preserve,
            lineage, actId, "mta-i-" + actId, admissionTransactionId);
        try
        {
            // The file is loaded again with persisting flags; the ephemeral copy above never had a
            // keyset to import.
            Import(pkcs12Path, password, location, storeName);
            // The grant needs the key file that only exists once the import has persisted the key.
            GrantKeyUse(location, storeName, thumbprint, servingPrincipal);

            (ObservationOutcome outcome, IReadOnlyList<ObservedTrustMaterial> photo) =
                MachineTrustProbe.ObserveMaterial(location, storeName);
            ObservedTrustMaterial? landed = photo.FirstOrDefault(candidate =>
                string.Equals(candidate.MaterialIdentity, materialIdentity, StringComparison.OrdinalIgnoreCase));
            // The store is observed again rather than trusting the import, and the landed key must
            // have signed as well.
            if (outcome != ObservationOutcome.Committed || landed is null || !landed.KeyProvedUsableBySigning)
            {
                return new(TrustAdmissionOutcome.FailedAfterIntent,
                    "The material did not land in the store with a usable key. The intent stands and records no admission.", materialIdentity, actId);
            }
        }
        catch (Exception exception) when (
            exception is CryptographicException or IOException or UnauthorizedAccessException
                or InvalidOperationException
                or IdentityNotMappedException) // out-of-map grant principal: classified, never thrown past
        {
            // The act failed: the intent stands, the completion is withheld — visibly
            // unpaired in the locus file. The operation boundary names the failure in a
            // classified result, never an exception past it.
            return new(TrustAdmissionOutcome.FailedAfterIntent,
                $"The admission act failed: {exception.GetType().Name}: {exception.Message}. " +
                "The intent stands and records no admission.", materialIdentity, actId);
        }
        // Reached only when import, grant and observation all succeeded; every failure path
        // returns before this line.
        locus.AppendAdmissionCompletion(actId, "mta-c-" + actId);
        return new(TrustAdmissionOutcome.Admitted,
            $"Admitted {materialIdentity} as ExternallySupplied for '{intendedHostName}'; key use granted to {servingPrincipal}.", materialIdentity, actId);
    }

    /// <summary>
    /// Imports the PKCS#12 into the named store with a persisted key, in the machine keyset for
    /// the local-machine location and in the user keyset otherwise.
    /// </summary>
    private static void Import(string pkcs12Path, string password, StoreLocation location, string storeName)
    {
        // The keyset follows the store location, so a machine store never holds a key persisted in
        // one user's profile.
        X509KeyStorageFlags flags = location == StoreLocation.LocalMachine
            ? X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet
            : X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.PersistKeySet;

        using X509Certificate2 source = X509CertificateLoader.LoadPkcs12FromFile(pkcs12Path, password, flags);
        using X509Store store = new(storeName, location);
        store.Open(OpenFlags.ReadWrite);
        store.Add(source);
        store.Close();
    }

    /// <summary>Read grant only, on the key file of the imported certificate found by thumbprint.</summary>
    private static void GrantKeyUse(
        StoreLocation location,
        string storeName,
        string thumbprint,
        string servingPrincipal)
    {
        using X509Store store = new(storeName, location);
        store.Open(OpenFlags.ReadOnly);
        // Lookup is by thumbprint, ignoring case, in a fresh read-only store handle.
        X509Certificate2 imported = store.Certificates.FirstOrDefault(candidate =>
                string.Equals(candidate.Thumbprint, thumbprint, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("the imported certificate was not found in the store");
        // With no key file located, this throws and the caller classifies it as failing after the
        // intent.
        string keyFile = PrivateKeyFile(imported)
            ?? throw new InvalidOperationException("the private key file backing the imported certificate could not be located");

        FileInfo keyFileInfo = new(keyFile);
        FileSecurity security = keyFileInfo.GetAccessControl();
        // The existing rules are kept; one allow rule for read is added, with no write or full
        // control.
        security.AddAccessRule(new FileSystemAccessRule(
            new NTAccount(servingPrincipal), FileSystemRights.Read, AccessControlType.Allow));
        keyFileInfo.SetAccessControl(security);
    }

    /// <summary>
    /// The file backing the certificate's private key: the CNG key's `UniqueName` (RSA or ECDSA)
    /// or the legacy CSP's `UniqueKeyContainerName`, looked up under both the machine and the
    /// user profile roots; the first candidate that exists, or null.
    /// </summary>
    private static string? PrivateKeyFile(X509Certificate2 certificate)
    {
        using RSA? rsa = certificate.GetRSAPrivateKey();
        using ECDsa? ecdsa = certificate.GetECDsaPrivateKey();
        // A CNG key gives a unique name; a legacy CSP RSA key gives a container name; either may
        // be null.
        string? cngName = (rsa as RSACng)?.Key.UniqueName ?? (ecdsa as ECDsaCng)?.Key.UniqueName;
        string? legacyName = (rsa as RSACryptoServiceProvider)?.CspKeyContainerInfo.UniqueKeyContainerName;

        string machineProfile = Environment.GetFolderPath(
            Environment.SpecialFolder.CommonApplicationData);
        string userProfile = Environment.GetFolderPath(
            Environment.SpecialFolder.ApplicationData);
        List<string> candidates = [];
        // Machine and user roots are both tried because the key file's profile is not known here.
        if (cngName is not null)
        {
            candidates.Add(Path.Combine(machineProfile, @"Microsoft\Crypto\Keys", cngName));
            candidates.Add(Path.Combine(userProfile, @"Microsoft\Crypto\Keys", cngName));
        }
        if (legacyName is not null)
        {
            candidates.Add(Path.Combine(machineProfile, @"Microsoft\Crypto\RSA\MachineKeys", legacyName));
            // The per-user legacy key file lies in a subfolder named for the user's SID.
            using WindowsIdentity current = WindowsIdentity.GetCurrent();
            candidates.Add(Path.Combine(userProfile, @"Microsoft\Crypto\RSA", current.User?.Value ?? string.Empty, legacyName));
        }
        // Null when no candidate exists, including when neither kind of name was found.
        return candidates.FirstOrDefault(File.Exists);
    }
}

/// <summary>
/// Key *use* proved concretely: a sign and a verify with the certificate's private key.
/// </summary>
internal static class PrivateKeyUsabilityProof
{
    internal static bool HasPrivateKeyProvedByUse(this X509Certificate2 certificate)
    {
        // A fixed payload is enough; only the ability to sign and verify matters, not the content.
        ReadOnlySpan<byte> probe = "pelveza-admission-usability-check"u8;
        try
        {
            using RSA? rsa = certificate.GetRSAPrivateKey();
            if (rsa is not null)
            {
                byte[] signature = rsa.SignData(probe, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                return rsa.VerifyData(
                    probe,
                    signature,
                    HashAlgorithmName.SHA256,
                    RSASignaturePadding.Pkcs1);
            }
            using ECDsa? ecdsa = certificate.GetECDsaPrivateKey();
            // RSA is tried first; for a certificate with neither RSA nor ECDSA key, this is false.
            return ecdsa is not null
                && ecdsa.VerifyData(probe, ecdsa.SignData(probe, HashAlgorithmName.SHA256), HashAlgorithmName.SHA256);
        }
        catch (Exception exception) when (exception is CryptographicException or NotSupportedException)
        {
            // A key that throws on use counts as unusable rather than ending the admission with an
            // exception.
            return false;
        }
    }
}
