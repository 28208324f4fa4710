/*
 * Observes machine certificate trust on Windows without changing any store. MachineTrustProbe
 * lists each certificate in a named store and tests whether its private key can actually sign,
 * tagging every result with the current user as observer. TrustSelectorProbe reads one JSON
 * carrier file and walks to its selector section. It classifies that section as a file-path form,
 * a store lookup, or an unrecognized or empty form, and for a store lookup it resolves subject
 * matches in the named store. Both classes build material identities through the same
 * MaterialIdentity helper, so an identity from a selector lookup can be compared with one from a
 * store enumeration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text.Json;
using System.Runtime.Versioning;
using Pelveza.InstallationModel;

namespace Pelveza.InstallationProbes;

/// <summary>Object Two's machine-trust reads with per-material usability
/// and carrier-local selector observation over the existing Windows
/// substrate. MEMBERS: object-2-machine-trust, machine-trust-publication,
/// authenticode-trust, package-selection-rule, machine-spki-pin.</summary>
[SupportedOSPlatform("windows")]
public static class MachineTrustProbe
{
    public static string MaterialIdentity(StoreLocation location, string storeName, string thumbprint) =>
        MachineTrustProvenance.MaterialIdentity(location, storeName, thumbprint);

    /// <summary>
    /// On Windows the observer is the account name of the current Windows identity; elsewhere it
    /// falls back to the environment user name.
    /// </summary>
    public static ObserverIdentity CurrentObserver() => new(
        OperatingSystem.IsWindows() ? WindowsIdentity.GetCurrent().Name : Environment.UserName);

    /// <summary>Enumerate a machine store WITHOUT a private-key password:
    /// existing surface and its enumeration outcome are both evidence;
    /// usability is the material's own claim, observed separately.</summary>
    public static (ObservationOutcome Outcome, IReadOnlyList<Pelveza.InstallationModel.ObservedTrustMaterial> Material) ObserveMaterial(
        StoreLocation location,
        string storeName)
    {
        var observer = CurrentObserver();
        X509Store? store = null;
        try
        {
            store = new X509Store(storeName, location);
            // OpenExistingOnly keeps a missing store from being created; if the open fails, the
            // result is Refused with no material.
            store.Open(OpenFlags.OpenExistingOnly);
        }
        catch (Exception caught) when (
            caught is CryptographicException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            // Disposal here covers the case where the constructor succeeded but Open threw; the
            // finally below only guards the enumeration.
            store?.Dispose();
            return (ObservationOutcome.Refused, Array.Empty<Pelveza.InstallationModel.ObservedTrustMaterial>());
        }

        try
        {
            var materials = new List<Pelveza.InstallationModel.ObservedTrustMaterial>();
            foreach (var certificate in store.Certificates)
            {
                materials.Add(new Pelveza.InstallationModel.ObservedTrustMaterial(
                    MaterialIdentity(location, storeName, certificate.Thumbprint),
                    KeyProvedUsableBySigning(certificate),
                    observer));
            }
            // An opened but empty store reads as Absent, so Absent here means no certificates
            // rather than no store.
            return (materials.Count == 0 ? ObservationOutcome.Absent : ObservationOutcome.Committed, materials);
        }
        finally
        {
            store.Close();
            store.Dispose();
        }
    }

    /// <summary>Present a sign-then-verify operation to material's own
    /// claim. Digital signature does not imply key exchange, so the key is
    /// acquired for use rather than inferred from KeyUsage.</summary>
    private static bool KeyProvedUsableBySigning(X509Certificate2 certificate)
    {
        var message = "pelveza-machine-trust-usability-probe"u8;
        try
        {
            // RSA is tried first, with SHA-256 and PKCS#1 v1.5 padding; a certificate without an
            // accessible RSA private key yields null and falls through to ECDSA.
            using var rsa = certificate.GetRSAPrivateKey();
            if (rsa is not null)
            {
                var rsaSignature = rsa.SignData(message, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                return rsa.VerifyData(message, rsaSignature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }

            using var ecdsa = certificate.GetECDsaPrivateKey();
            if (ecdsa is not null)
            {
                var ecdsaSignature = ecdsa.SignData(message, HashAlgorithmName.SHA256);
                return ecdsa.VerifyData(message, ecdsaSignature, HashAlgorithmName.SHA256);
            }

            // Certificates with no private key, or whose key is neither RSA nor ECDSA, count as
            // not usable.
            return false;
        }
        catch (Exception caught) when (
            caught is CryptographicException or NotSupportedException or UnauthorizedAccessException or ArgumentException)
        {
            // Key-access and signing errors, such as denied access to the key, are reported as
            // unusable rather than thrown.
            return false;
        }
    }
}

/// <summary>The trust-root CARRIER's selector, observed carrier-locally
/// (detail 10 — no HKCU->HKLM fallback). MEMBER:
/// trust-root-selector-carrier.</summary>
[SupportedOSPlatform("windows")]
public static class TrustSelectorProbe
{
    /// <summary><paramref name="carrierPath"/> is the exact JSON file whose
    /// absence or failed read is observed as HKCU absence / probe failure —
    /// never as an unproven HKLM selection.</summary>
    public static ObservedTrustSelector Observe(
        string carrierPath,
        StoreLocation defaultLocation = StoreLocation.LocalMachine)
    {
        // Outcomes are decided in a fixed order: missing file, unreadable file, invalid JSON,
        // missing selector section, then the selector fields. Each step returns at the first case
        // that applies.
        var observer = MachineTrustProbe.CurrentObserver();
        string raw;
        try
        {
            if (!File.Exists(carrierPath))
            {
                return new ObservedTrustSelector(
                    ObservationOutcome.Absent, TrustSelectorForm.None, null, 0, observer);
            }
            // A file deleted after the existence check throws an IOException-derived error and is
            // reported as Refused, not Absent.
            raw = File.ReadAllText(carrierPath);
        }
        catch (Exception caught) when (caught is UnauthorizedAccessException or IOException)
        {
            return new ObservedTrustSelector(
                ObservationOutcome.Refused, TrustSelectorForm.None, null, 0, observer);
        }

        JsonElement root;
        try
        {
            using var document = JsonDocument.Parse(raw);
            // The root is cloned so it stays valid after the using block disposes the parsed
            // document.
            root = document.RootElement.Clone();
        }
        catch (JsonException)
        {
            return new ObservedTrustSelector(
                ObservationOutcome.Malformed, TrustSelectorForm.Unrecognized, null, 0, observer);
        }

        // A missing section, or any segment on its path that is not a JSON object, reads as
        // Absent, the same as a missing file.
        var mtls = Descend(root, MachineTrustProvenance.SelectorConfigPath.ToArray());
        if (mtls is null)
        {
            return new ObservedTrustSelector(
                ObservationOutcome.Absent, TrustSelectorForm.None, null, 0, observer);
        }

        // Only string-valued properties count; a number or null in any of these fields reads as
        // missing.
        var path = Text(mtls.Value, "Path");
        var password = Text(mtls.Value, "Password");
        var subject = Text(mtls.Value, "Subject");
        var store = Text(mtls.Value, "Store");
        var locationText = Text(mtls.Value, "Location");

        // A non-blank Path takes precedence over Subject and Store, so a carrier that sets all
        // three is classified as a file-path selector. Without a non-blank Password, that selector
        // is Unrecognized.
        if (!string.IsNullOrWhiteSpace(path))
        {
            return new ObservedTrustSelector(
                ObservationOutcome.Committed,
                string.IsNullOrWhiteSpace(password) ? TrustSelectorForm.Unrecognized : TrustSelectorForm.FilePathWithPassword,
                path,
                0,
                observer);
        }
        // If Subject and Store are both blank, there is no selector (None); if exactly one is
        // blank, the store lookup is incomplete (Unrecognized).
        if (string.IsNullOrWhiteSpace(subject) || string.IsNullOrWhiteSpace(store))
        {
            return new ObservedTrustSelector(
                ObservationOutcome.Committed,
                string.IsNullOrWhiteSpace(subject) && string.IsNullOrWhiteSpace(store)
                    ? TrustSelectorForm.None
                    : TrustSelectorForm.Unrecognized,
                null,
                0,
                observer);
        }

        // A missing or unparsable Location falls back to defaultLocation. Parsing ignores case, so
        // "currentuser" selects CurrentUser.
        var location = Enum.TryParse(locationText, ignoreCase: true, out StoreLocation parsed)
            ? parsed
            : defaultLocation;
        var (outcome, matches) = Resolve(location, store, subject);
        // With no match, the selector text records the lookup itself, such as
        // "LocalMachine/My/subject:CN=Example", with a count of 0. With matches, it carries the
        // first identity in ordinal order and the total match count.
        return outcome == ObservationOutcome.Refused
            ? new ObservedTrustSelector(
                ObservationOutcome.Refused,
                TrustSelectorForm.StoreLookup,
                null,
                0,
                observer)
            : matches.Count == 0
            ? new ObservedTrustSelector(
                ObservationOutcome.Committed,
                TrustSelectorForm.StoreLookup,
                $"{location}/{store}/subject:{subject}",
                0,
                observer)
            : new ObservedTrustSelector(
                ObservationOutcome.Committed,
                TrustSelectorForm.StoreLookup,
                matches[0],
                matches.Count,
                observer);
    }

    private static (ObservationOutcome Outcome, IReadOnlyList<string> Matches) Resolve(StoreLocation location, string storeName, string subject)
    {
        X509Store? store = null;
        try
        {
            store = new X509Store(storeName, location);
            store.Open(OpenFlags.OpenExistingOnly);
        }
        catch (Exception caught) when (
            caught is CryptographicException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            store?.Dispose();
            return (ObservationOutcome.Refused, Array.Empty<string>());
        }

        try
        {
            // Subjects match only as whole distinguished-name strings, ignoring case; sorting the
            // identities makes the first match the same on every call for the same store contents.
            var matches = store.Certificates
                .Where(certificate => string.Equals(certificate.Subject, subject, StringComparison.OrdinalIgnoreCase))
                .Select(certificate => MachineTrustProbe.MaterialIdentity(location, storeName, certificate.Thumbprint))
                .OrderBy(identity => identity, StringComparer.Ordinal)
                .ToList();
            return (ObservationOutcome.Committed, matches);
        }
        finally
        {
            store.Close();
            store.Dispose();
        }
    }

    private static JsonElement? Descend(JsonElement root, params string[] names)
    {
        var current = root;
        foreach (var name in names)
        {
            // Returns null as soon as a path segment is missing or the current element is not an
            // object; with no names it returns the root itself.
            if (current.ValueKind != JsonValueKind.Object || !current.TryGetProperty(name, out var next))
            {
                return null;
            }
            current = next;
        }
        return current;
    }

    private static string? Text(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object ||
            !element.TryGetProperty(name, out var value) ||
            value.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        return value.GetString();
    }
}
