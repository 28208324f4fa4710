using System;
using System.IO;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;

namespace Pelveza.RecoveryKeyGeneration;

// ECDSA recovery key held under the governed name 'Pelveza-Recovery-RSP' in the software key storage
// provider. It signs the recovery challenge and exports its public SubjectPublicKeyInfo.
[SupportedOSPlatform("windows")]
public sealed class WindowsRecoveryKey
{
    public const string KeyName = "Pelveza-Recovery-RSP";

    private static readonly CngProvider Provider = CngProvider.MicrosoftSoftwareKeyStorageProvider;

    // These wrappers pin the internal scope to the machine: the production decision is the machine key,
    // never the calling user's own view (e.g. an elevated administrator's).
    public static bool Exists() => Exists(machineScope: true);

    public static byte[] ExportPublicSubjectPublicKeyInfo() => ExportPublicSubjectPublicKeyInfo(machineScope: true);

    public static byte[] SignChallenge(ReadOnlySpan<byte> challenge) => SignChallenge(challenge, machineScope: true);

    /// <summary>
    /// MachineKey looks in the machine store; None looks in the calling user's store, which holds a
    /// separate key under the same name.
    /// </summary>
    internal static bool Exists(bool machineScope) =>
        CngKey.Exists(KeyName, Provider, machineScope ? CngKeyOpenOptions.MachineKey : CngKeyOpenOptions.None);

    internal static byte[] ExportPublicSubjectPublicKeyInfo(bool machineScope)
    {
        using CngKey key = OpenKey(machineScope);
        using ECDsaCng dsa = new(key);
        // Only public material is exported, so this works even though the key is non-exportable.
        return dsa.ExportSubjectPublicKeyInfo();
    }

    internal static byte[] SignChallenge(ReadOnlySpan<byte> challenge, bool machineScope)
    {
        using CngKey key = OpenKey(machineScope);
        using ECDsaCng dsa = new(key);
        // SHA-256 digest, then ECDSA. 'SignData' expects the raw challenge bytes.
        return dsa.SignData(challenge.ToArray(), HashAlgorithmName.SHA256);
    }

    // 'machineScope' = true keys the machine store; false keys the user store. A user-scope key is a
    // distinct container and must never be confused with the machine key.
    private static CngKey OpenKey(bool machineScope) =>
        CngKey.Open(KeyName, Provider, machineScope ? CngKeyOpenOptions.MachineKey : CngKeyOpenOptions.None);
}

// The outcomes of the recovery-key generation decision.
public enum RecoveryKeyGenerationOutcome
{
    Generated,
    Converged,
    /// <summary>
    /// A key exists under the governed name but is not a valid non-exportable ECDSA recovery key.
    /// Governed custody never attaches to arbitrary existing machine material.
    /// </summary>
    RefusedConflicting,
    /// <summary>Generation or the access grant failed.</summary>
    Failed
}

// Governed constants of the recovery-key generation component.
public static class RecoveryKeyGenerationPolicy
{
    /// <summary>The governed key name.</summary>
    public const string KeyName = WindowsRecoveryKey.KeyName;

    /// <summary>The recovery actor principal to which key-use is granted.</summary>
    public const string RecoveryPrincipal = @"NT SERVICE\PelvezaRecovery";

    /// <summary>The serving host that must never be able to sign the recovery challenge.</summary>
    public const string ServingPrincipal = @"NT SERVICE\Pelveza";
}

// What is found in the machine key store at the governed name.
public sealed record RecoveryKeyInspection(bool Present, bool IsEcdsa, bool Exportable)
{
    /// <summary>True only for a key that is present, is ECDSA, and is not exportable.</summary>
    public bool IsGovernedValid => Present && IsEcdsa && !Exportable;
}

public interface IRecoveryKeyStore
{
    RecoveryKeyInspection Inspect();

    void CreateNonExportableMachineKey();

    /// <summary>True if <paramref name="principal"/> currently has readable key-use on the key.</summary>
    bool PrincipalHasKeyUse(string principal);

    /// <summary>Grant of key-use (Read) on the key's container file to the principal.</summary>
    void GrantKeyUse(string principal);
}

// Windows CNG implementation. The key lives in the machine key store; principals access it through a
// DACL granting read on the per-key container file.
[SupportedOSPlatform("windows")]
public sealed class WindowsRecoveryKeyStore : IRecoveryKeyStore
{
    private static readonly CngProvider Provider = CngProvider.MicrosoftSoftwareKeyStorageProvider;

    public RecoveryKeyInspection Inspect()
    {
        if (!CngKey.Exists(RecoveryKeyGenerationPolicy.KeyName, Provider, CngKeyOpenOptions.MachineKey))
        {
            // An absent key reports false for every field, so IsGovernedValid is false and
            // Converge creates the key.
            return new RecoveryKeyInspection(false, false, false);
        }

        using CngKey key = Open();
        // The comparison is ordinal on the algorithm name, so only a P-256 ECDSA key counts as
        // ECDSA; other curves make the key conflicting.
        bool isEcdsa = string.Equals(key.Algorithm.Algorithm, CngAlgorithm.ECDsaP256.Algorithm, StringComparison.Ordinal);

        // NCRYPT_ALLOW_EXPORT_FLAG or NCRYPT_ALLOW_PLAINTEXT_EXPORT_FLAG both make the material exportable.
        bool exportable = key.ExportPolicy.HasFlag(CngExportPolicies.AllowExport)
            || key.ExportPolicy.HasFlag(CngExportPolicies.AllowPlaintextExport);

        return new RecoveryKeyInspection(true, isEcdsa, exportable);
    }

    public void CreateNonExportableMachineKey()
    {
        // ExportPolicy None makes the key non-exportable from creation, so it passes Inspect's
        // exportable test on later runs.
        CngKeyCreationParameters parameters = new()
        {
            KeyCreationOptions = CngKeyCreationOptions.MachineKey,
            ExportPolicy = CngExportPolicies.None,
            Provider = Provider
        };

        using CngKey key = CngKey.Create(CngAlgorithm.ECDsaP256, RecoveryKeyGenerationPolicy.KeyName, parameters);
    }

    public bool PrincipalHasKeyUse(string principal)
    {
        string? path = LocateKeyFile();
        if (path is null)
        {
            return false;
        }

        NTAccount account = new(principal);
        // Inherited rules are included because access inherited from the Keys directory also lets
        // the principal read the key file.
        foreach (FileSystemAccessRule rule in new FileInfo(path)
                     .GetAccessControl()
                     .GetAccessRules(includeExplicit: true, includeInherited: true, typeof(NTAccount)))
        {
            // Only Allow rules whose rights include every Read bit count; a Deny rule is not
            // weighed against them. The name match ignores case, as Windows account names do.
            if (rule.AccessControlType == AccessControlType.Allow
                && string.Equals(rule.IdentityReference.Value, account.Value, StringComparison.OrdinalIgnoreCase)
                && (rule.FileSystemRights & FileSystemRights.Read) == FileSystemRights.Read)
            {
                return true;
            }
        }

        return false;
    }

    public void GrantKeyUse(string principal)
    {
        string path = LocateKeyFile()
            ?? throw new InvalidOperationException(
                "the recovery key's container file could not be located.");
        FileInfo file = new(path);
        FileSecurity security = file.GetAccessControl();
        // AddAccessRule merges with the rules already on the file rather than replacing the DACL,
        // so existing access stays in place.
        security.AddAccessRule(new FileSystemAccessRule(
            new NTAccount(principal),
            FileSystemRights.Read,
            AccessControlType.Allow));
        file.SetAccessControl(security);
    }

    private static CngKey Open() =>
        CngKey.Open(RecoveryKeyGenerationPolicy.KeyName, Provider, CngKeyOpenOptions.MachineKey);

    private static string? LocateKeyFile()
    {
        if (!CngKey.Exists(RecoveryKeyGenerationPolicy.KeyName, Provider, CngKeyOpenOptions.MachineKey))
        {
            return null;
        }

        using CngKey key = Open();
        // A null unique name means the container file cannot be found, which is treated the same
        // as a missing file.
        string? unique = key.UniqueName;
        if (unique is null)
        {
            return null;
        }

        string keysDirectory = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Microsoft",
            "Crypto",
            "Keys");

        // The key file is looked up by the key's unique name under the machine Keys directory;
        // when it is not there the method returns null, so PrincipalHasKeyUse answers false and
        // GrantKeyUse throws.
        string candidate = System.IO.Path.Combine(keysDirectory, unique);
        return System.IO.File.Exists(candidate) ? candidate : null;
    }
}

/// <summary>
/// Owns custody of the governed <c>Pelveza-Recovery-RSP</c> recovery key and nothing else: it
/// guarantees a non-exportable ECDSA P-256 key under the governed name that the recovery actor's
/// <c>NT SERVICE\PelvezaRecovery</c> principal can use, idempotently, and stops there.
/// </summary>
/// <remarks>
/// Order is create-or-verify key, then the recovery actor's grant, then the serving host's no-key-use
/// assertion. The serving host is never granted key-use and must never be able to sign the recovery
/// challenge.
/// </remarks>
public sealed class RecoveryKeyGenerationOperation
{
    private readonly IRecoveryKeyStore store;

    public RecoveryKeyGenerationOperation(IRecoveryKeyStore store)
    {
        this.store = store;
    }

    public RecoveryKeyGenerationResult Converge()
    {
        RecoveryKeyInspection inspection;
        // A failure to inspect is reported as Failed before anything is created or granted.
        try
        {
            inspection = store.Inspect();
        }
        catch (Exception failure)
        {
            return new RecoveryKeyGenerationResult(
                RecoveryKeyGenerationOutcome.Failed,
                $"the machine key store could not be inspected ({failure.GetType().Name}); nothing was generated.");
        }

        // A present key that fails validation is reported and left untouched; only an absent key
        // reaches creation below, so an existing key is never overwritten.
        if (inspection.Present && !inspection.IsGovernedValid)
        {
            return new RecoveryKeyGenerationResult(
                RecoveryKeyGenerationOutcome.RefusedConflicting,
                $"a key exists under '{RecoveryKeyGenerationPolicy.KeyName}' that is not a valid non-exportable ECDSA recovery key; refusing rather than replacing it.");
        }

        try
        {
            RecoveryKeyGenerationOutcome outcome;
            if (inspection.IsGovernedValid)
            {
                outcome = RecoveryKeyGenerationOutcome.Converged;
            }
            else
            {
                store.CreateNonExportableMachineKey();
                outcome = RecoveryKeyGenerationOutcome.Generated;
            }

            // Checked before granting so a rerun does not append a duplicate allow rule to the
            // DACL; this keeps Converge idempotent.
            if (!store.PrincipalHasKeyUse(RecoveryKeyGenerationPolicy.RecoveryPrincipal))
            {
                store.GrantKeyUse(RecoveryKeyGenerationPolicy.RecoveryPrincipal);
            }

            // The serving host must never be able to sign the recovery challenge. Fail closed if it holds
            // key-use.
            if (store.PrincipalHasKeyUse(RecoveryKeyGenerationPolicy.ServingPrincipal))
            {
                return new RecoveryKeyGenerationResult(
                    RecoveryKeyGenerationOutcome.Failed,
                    $"the serving host '{RecoveryKeyGenerationPolicy.ServingPrincipal}' holds key-use on the recovery key; that principal must never be able to sign the RSP challenge.");
            }

            // Converged and Generated differ only in this detail text; both map to exit code 0.
            string detail = outcome == RecoveryKeyGenerationOutcome.Generated
                ? $"generated the recovery key '{RecoveryKeyGenerationPolicy.KeyName}'; usable by the recovery actor, not the serving host, not enrolled."
                : $"converged custody of the existing recovery key '{RecoveryKeyGenerationPolicy.KeyName}'; not enrolled.";

            return new RecoveryKeyGenerationResult(outcome, detail);
        }
        catch (Exception failure)
        {
            return new RecoveryKeyGenerationResult(
                RecoveryKeyGenerationOutcome.Failed,
                $"the recovery-key generation effect could not be completed ({failure.GetType().Name}); nothing was enrolled.");
        }
    }
}

// The whole result: which outcome is reported and the one detail line.
public sealed record RecoveryKeyGenerationResult(RecoveryKeyGenerationOutcome Outcome, string Detail)
{
    /// <summary>
    /// The exit code for the outcome. Converged is deliberately exit 0, the same as Generated, since the
    /// operation is idempotent.
    /// </summary>
    public int ExitCode => Outcome switch
    {
        RecoveryKeyGenerationOutcome.Generated => 0,
        RecoveryKeyGenerationOutcome.Converged => 0,
        RecoveryKeyGenerationOutcome.RefusedConflicting => 2,
        _ => 3
    };
}
