using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Pelveza.EstablishmentAce;

/// <summary>
/// The installation-service identities as the service control manager names
/// them. The start-access targets are a subset of every governed service;
/// every other member is a service the grant must never name.
/// </summary>
public static class GovernedServices
{
    /// <summary>The availability target, where interactive users may start the service.</summary>
    public const string AvailabilityTarget = "PelvezaEstablishment";

    /// <summary>The start-access grant's targets.</summary>
    public static readonly string[] Targets =
    [
        "PelvezaMigrationAuthority",
        "PelvezaMigration",
        "PelvezaBindingAuthority",
        "PelvezaBindingEstablishment",
        "Pelveza",
        "PelvezaRecovery",
    ];

    /// <summary>Every governed service, targets and bystanders alike.</summary>
    public static readonly string[] All =
    [
        "Pelveza", "PelvezaMigration", "PelvezaEstablishment",
        "PelvezaMigrationAuthority", "PelvezaBindingAuthority",
        "PelvezaBindingEstablishment", "PelvezaRecovery",
        "PelvezaRecoveryActivation", "PelvezaCredentialActivation",
        "PelvezaCredentialEstablishment", "PelvezaCredentialIssuance",
        "PelvezaBackupActivation", "PelvezaBackup", "PelvezaRestore",
        "PelvezaOperator",
    ];

    /// <summary>Every governed service the grant never names.</summary>
    public static IEnumerable<string> NonTargets =>
        All.Where(service => !Targets.Contains(service, StringComparer.OrdinalIgnoreCase));
}

/// <summary>
/// The convergence of one service-manager descriptor. The grantee's ACE is
/// added or removed without rewriting any other ACE:
///
/// <code>
///   start on:  converge(current, sid)                                  then set if different
///   start off: strip(current, sid)                                     then set if different
///   already on/off: current                                            the unchanged point
/// </code>
///
/// Running either way twice changes nothing again.
/// </summary>
public static class ServiceAce
{
    /// <summary>The permitted access — query status, user-defined control,
    /// start, read control.</summary>
    public const string PermittedRights = "LCRPRC";

    /// <summary>The ordinary start-access ACE, exactly: start rights
    /// to the interactive users alone.</summary>
    public const string OrdinaryStartAce = "(A;;RP;;;IU)";

    /// <summary>The rights that touch the ordinary start axis.</summary>
    private static readonly string[] OrdinaryAxisRights = ["RP", "WP", "DC", "SD", "WD", "WO", "GA", "GW"];

    /// <summary>An Interactive-User allow-ACE, capturing its rights.</summary>
    private static readonly Regex IuAllowAce =
        new(@"\(A;[^;]*;([^;]*);[^;]*;[^;]*;IU\)", RegexOptions.IgnoreCase);

    /// <summary>The named identity's allow-access ACE, anywhere in a descriptor.</summary>
    private static Regex AceFor(string sid) =>
        new(@"\(A;[^;]*;[^;]*;[^;]*;[^;]*;" + Regex.Escape(sid) + @"\)",
            RegexOptions.IgnoreCase);

    /// <summary>
    /// Converges a service descriptor so the grantee holds exactly the
    /// permitted access: every existing ACE for the identity is dropped and
    /// the permitted ACE is inserted at the head of the DACL.
    /// </summary>
    public static string Converge(string currentSddl, string granteeSid)
    {
        // The grantee's ACE is always placed first in the DACL, so a second run on the result
        // strips that ACE and puts the same one back: the output is unchanged.
        ArgumentException.ThrowIfNullOrWhiteSpace(currentSddl);
        ArgumentException.ThrowIfNullOrWhiteSpace(granteeSid);
        var ace = $"(A;;{PermittedRights};;;{granteeSid})";
        // Every allow-ACE for the identity is dropped before insertion, so whatever rights it held
        // before, exactly one ACE remains afterwards.
        var stripped = AceFor(granteeSid).Replace(currentSddl, string.Empty);
        // Ordinal search for the first "D:"; a descriptor with only an SACL or owner part is
        // refused rather than given a DACL of its own.
        var dacl = stripped.IndexOf("D:", StringComparison.Ordinal);
        if (dacl < 0)
        {
            throw new InvalidOperationException(
                "the service descriptor carries no DACL to converge.");
        }

        // Skips any DACL flags such as "P" or "AI" between "D:" and the first ACE, so the new ACE
        // never lands inside the flag run. For "D:P(A;;..." the insert point is just after "P".
        var insert = dacl + 2;
        while (insert < stripped.Length && stripped[insert] != '(' && !stripped.AsSpan(insert).StartsWith("S:"))
        {
            insert++;
        }

        // When the DACL is empty the loop stops at the end of the string or at "S:", and the ACE
        // still lands directly after "D:" and its flags.
        return stripped[..insert] + ace + stripped[insert..];
    }

    /// <summary>Removes the grantee's ACE anywhere in the descriptor.</summary>
    public static string Strip(string currentSddl, string granteeSid)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(currentSddl);
        ArgumentException.ThrowIfNullOrWhiteSpace(granteeSid);
        return AceFor(granteeSid).Replace(currentSddl, string.Empty);
    }

    /// <summary>True when the grantee holds no ACE in the descriptor.</summary>
    public static bool IsStripped(string sddl, string granteeSid) =>
        AceFor(granteeSid).Matches(sddl).Count == 0;

    /// <summary>True when the permitted ACE is present and the grantee
    /// holds no other ACE.</summary>
    public static bool IsConverged(string sddl, string granteeSid) =>
        sddl.Contains($"(A;;{PermittedRights};;;{granteeSid})", StringComparison.OrdinalIgnoreCase) &&
        AceFor(granteeSid).Matches(sddl).Count == 1;

    /// <summary>
    /// Converges a service descriptor so the grantee holds exactly the
    /// given rights, inserted at the head of the DACL.
    /// </summary>
    public static string ConvergeRights(string currentSddl, string granteeSid, string rights)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(currentSddl);
        ArgumentException.ThrowIfNullOrWhiteSpace(granteeSid);
        ArgumentException.ThrowIfNullOrWhiteSpace(rights);
        var ace = $"(A;;{rights};;;{granteeSid})";
        // Same strip-then-insert order as in Converge, with the rights supplied by the caller
        // instead of the permitted constant.
        var stripped = AceFor(granteeSid).Replace(currentSddl, string.Empty);
        var dacl = stripped.IndexOf("D:", StringComparison.Ordinal);
        if (dacl < 0)
        {
            throw new InvalidOperationException(
                "the service descriptor carries no DACL to converge.");
        }

        var insert = dacl + 2;
        while (insert < stripped.Length && stripped[insert] != '(' && !stripped.AsSpan(insert).StartsWith("S:"))
        {
            insert++;
        }

        return stripped[..insert] + ace + stripped[insert..];
    }

    /// <summary>True when the grantee's single ACE carries exactly the given rights.</summary>
    public static bool IsConvergedRights(string sddl, string granteeSid, string rights)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sddl);
        ArgumentException.ThrowIfNullOrWhiteSpace(granteeSid);
        ArgumentException.ThrowIfNullOrWhiteSpace(rights);
        var matches = AceFor(granteeSid).Matches(sddl);
        if (matches.Count != 1)
        {
            return false;
        }

        // Reads the third field of the single ACE, its rights run, and compares it as a set of
        // tokens, so "RPLC" and "LCRP" count as equal.
        var found = Regex.Match(matches[0].Value, @"\(A;[^;]*;(?<r>[^;]*);");
        return found.Success && RightsTokens(found.Groups["r"].Value)
            .SetEquals(RightsTokens(rights));
    }

    /// <summary>Splits an SDDL rights run into its two-letter tokens.</summary>
    private static HashSet<string> RightsTokens(string rights)
    {
        var tokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Steps two characters at a time; a trailing odd character is ignored, and an empty run
        // gives an empty set.
        for (var i = 0; i + 1 < rights.Length; i += 2)
        {
            tokens.Add(rights[i..(i + 2)]);
        }

        return tokens;
    }

    /// <summary>True when an ACE's rights touch the ordinary start axis
    /// — start, stop, change config, delete, write DACL, write owner,
    /// generic all/write.</summary>
    private static bool TouchesOrdinaryAxis(string rights)
    {
        // Any single token from the axis list is enough; a run such as "LCRC" with no axis token
        // returns false.
        for (var i = 0; i + 1 < rights.Length; i += 2)
        {
            if (OrdinaryAxisRights.Contains(
                    rights[i..(i + 2)], StringComparer.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Every Interactive-User allow-ACE on the service's start axis
    /// in a descriptor.</summary>
    private static List<Match> InstallationIuAces(string sddl) =>
        [.. IuAllowAce.Matches(sddl).Cast<Match>()
            .Where(m => TouchesOrdinaryAxis(m.Groups[1].Value))];

    /// <summary>True when the descriptor has exactly the ordinary access:
    /// one Interactive-User ACE on the start axis, allowing start only.</summary>
    public static bool HasOrdinaryStart(string sddl)
    {
        // Exactly one axis-touching IU ACE with rights "RP" alone is required; a second ACE, or an
        // ACE holding "RPWP", fails the check.
        ArgumentException.ThrowIfNullOrWhiteSpace(sddl);
        var installation = InstallationIuAces(sddl);
        return installation.Count == 1 &&
            installation[0].Groups[1].Value.Equals("RP", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>True when the descriptor holds no Interactive-User ACE
    /// touching the ordinary start axis. An ACE that never names the axis
    /// is ignored.</summary>
    public static bool HasNoOrdinaryStart(string sddl)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sddl);
        return InstallationIuAces(sddl).Count == 0;
    }

    /// <summary>
    /// Converges a descriptor to exactly the ordinary access: every
    /// Interactive-User allow-ACE that touches the ordinary start axis is
    /// dropped and the ordinary ACE inserted at the head of the DACL. An
    /// Interactive-User ACE on an unrelated axis is left as it was.
    /// </summary>
    public static string GrantOrdinaryStart(string currentSddl)
    {
        // Removing every axis-touching IU ACE first leaves no rival ACE beside the inserted one,
        // so HasOrdinaryStart holds on the result.
        var stripped = RemoveOrdinaryStart(currentSddl);
        var dacl = stripped.IndexOf("D:", StringComparison.Ordinal);
        if (dacl < 0)
        {
            throw new InvalidOperationException(
                "the service descriptor carries no DACL to converge.");
        }

        var insert = dacl + 2;
        while (insert < stripped.Length && stripped[insert] != '(' && !stripped.AsSpan(insert).StartsWith("S:"))
        {
            insert++;
        }

        return stripped[..insert] + OrdinaryStartAce + stripped[insert..];
    }

    /// <summary>Removes every Interactive-User allow-ACE in the descriptor
    /// that touches the ordinary start axis.</summary>
    public static string RemoveOrdinaryStart(string currentSddl)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(currentSddl);
        // Non-axis IU ACEs are returned unchanged, so read-only rights for interactive users
        // survive.
        return IuAllowAce.Replace(currentSddl, m =>
            TouchesOrdinaryAxis(m.Groups[1].Value) ? string.Empty : m.Value);
    }

    /// <summary>Runs the system service manager and returns its exit code and
    /// trimmed output.</summary>
    public static (int ExitCode, string Output) Sc(params string[] arguments)
    {
        // The full path under the system folder is used, so sc.exe is never resolved through the
        // search path or the working directory.
        var info = new ProcessStartInfo(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.System), "sc.exe"))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var argument in arguments)
        {
            info.ArgumentList.Add(argument);
        }

        using var process = Process.Start(info) ??
            throw new InvalidOperationException("sc.exe could not be started.");
        // Standard output is read to the end before standard error; both must be read before
        // WaitForExit, or a full pipe can leave the child blocked.
        var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output.Trim());
    }
}
