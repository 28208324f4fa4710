using Microsoft.Extensions.Hosting;
using Pelveza.Licensing;

namespace Pelveza.ServiceHost.Licensing;

/// <summary>
/// This deployment's licence state: its edition and whether a grant for it is held.
/// <see cref="Refusal"/> says why no grant is held; <see cref="Seats"/> is what the grant grants.
/// </summary>
public sealed record LicenseState(string Edition, bool DevelopmentTolerance, bool Granted, string? Refusal, int Seats);

/// <summary>
/// Loads and verifies this machine's edition grant, once. Loading is tolerance-gated: when the
/// Development tolerance is enabled (the host's environment is Development) no grant file is read,
/// and none is held.
/// </summary>
public sealed class LicenseService
{
    /// <summary>No grant file is present on this machine.</summary>
    public const string NoGrantFile = "NoGrantFile";
    /// <summary>The grant file could not be read.</summary>
    public const string GrantUnreadable = "GrantUnreadable";
    /// <summary>The grant is for another edition than the one this deployment runs as.</summary>
    public const string EditionMismatch = "EditionMismatch";
    /// <summary>The grant was issued for another service binary.</summary>
    public const string BinaryMismatch = "BinaryMismatch";
    /// <summary>The Development tolerance is enabled, so no grant is loaded.</summary>
    public const string DevelopmentToleranceEnabled = "DevelopmentTolerance";

    readonly Lazy<LicenseState> _state;

    public LicenseService(
        MachineLicenseStore store,
        LicenseVerifier verifier,
        IConfiguration configuration,
        bool isEnterprise,
        Func<string> fingerprintProvider)
    {
        Edition = isEnterprise ? LicenseEdition.Enterprise : LicenseEdition.LocalInstitutionalDesk;
        var tolerance = string.Equals(configuration[HostDefaults.EnvironmentKey], Environments.Development, StringComparison.OrdinalIgnoreCase);
        _state = new(() => Load(store, verifier, tolerance, fingerprintProvider));
    }

    public LicenseEdition Edition { get; }

    public LicenseState State => _state.Value;

    LicenseState Load(MachineLicenseStore store, LicenseVerifier verifier, bool tolerance, Func<string> fingerprint)
    {
        LicenseState Refused(string why) => new(Edition.ToString(), tolerance, false, why, 0);

        if (tolerance) return Refused(DevelopmentToleranceEnabled);

        byte[]? file;
        try
        {
            file = store.Read();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Refused(GrantUnreadable);
        }

        if (file is null) return Refused(NoGrantFile);
        var verification = verifier.Verify(file);
        if (verification.Grant is not { } grant) return Refused(verification.Refusal!);
        if (!string.Equals(grant.Edition, Edition.ToString(), StringComparison.Ordinal)) return Refused(EditionMismatch);
        if (!string.Equals(grant.BinarySha256, fingerprint(), StringComparison.OrdinalIgnoreCase)) return Refused(BinaryMismatch);
        return new(Edition.ToString(), false, true, null, grant.Seats);
    }
}
