using System;
using System.IO;
using System.Security.Principal;
using Pelveza.EstablishmentAce;

/// <summary>Host-establishment recovery ACE step (idempotent apply).
///
/// Grants the daemon's service identity ('NT SERVICE\Pelveza') exactly
/// query status, start, and read control ('LCRPRC') on the recovery service,
/// and nothing more (no stop, pause, change-config, or service-delete rights).
///
/// Idempotent: a descriptor already converged on this grant is reported
/// without applying again. The target is the canonical recovery service name.
/// </summary>
internal class Program
{
    /// <summary>
    /// Exit codes: 0 when the grant is present (already or newly applied), 2 when the account or
    /// recovery service is not registered, 3 when reading, setting or verifying the descriptor
    /// fails.
    /// </summary>
    private static int Main(string[] args)
    {
        try
        {
            // Resolve the service account to its SID; nothing is created or changed.
            string sid;
            try
            {
                // The virtual account maps only once its service exists, so failure here means the
                // daemon is not installed, not a transient error.
                sid = ((SecurityIdentifier)new NTAccount("NT SERVICE\\Pelveza")
                    .Translate(typeof(SecurityIdentifier))).Value;
            }
            catch (IdentityNotMappedException)
            {
                Console.WriteLine("HOST-RECOVERY-ACE-REFUSED\t" +
                    "'NT SERVICE\\Pelveza' cannot be resolved; its service is not registered yet.");
                return 2;
            }

            // Refuse unless the recovery service is registered.
            var queried = ServiceAce.Sc(new[] { "qc", "PelvezaRecovery" });
            // The exit code alone is not enough; the SERVICE_NAME field must also appear in the
            // query output.
            if (queried.ExitCode != 0 || !queried.Output.Contains("SERVICE_NAME", StringComparison.Ordinal))
            {
                Console.WriteLine($"HOST-RECOVERY-ACE-REFUSED\t" +
                    $"the recovery service '{"PelvezaRecovery"}' is not registered.");
                return 2;
            }

            var read = ServiceAce.Sc(new[] { "sdshow", "PelvezaRecovery" });
            if (read.ExitCode != 0 || !read.Output.Contains("D:", StringComparison.Ordinal))
            {
                Console.WriteLine($"HOST-RECOVERY-ACE-FAILED\t" +
                    $"the descriptor for '{"PelvezaRecovery"}' could not be read.");
                return 3;
            }

            // The text must start with the SDDL itself; the guard above only proves "D:" appears
            // somewhere in the output.
            string current = read.Output.Trim(); // the trimmed 'sc sdshow' output is the SDDL

            // Already converged -> nothing applied.
            if (ServiceAce.IsConverged(current, sid))
            {
                Console.WriteLine(string.Format(
                    "HOST-RECOVERY-ACE-ALREADY\t{0}\t{1}\t{2}",
                    "PelvezaRecovery", sid, ServiceAce.PermittedRights));
                return 0;
            }

            // Converge the descriptor on the grant and write it back.
            string updated = ServiceAce.Converge(current, sid);

            // The whole converged descriptor is written back, replacing the current one in a
            // single sdset call.
            var set = ServiceAce.Sc(new[] { "sdset", "PelvezaRecovery", updated });
            if (set.ExitCode != 0)
            {
                Console.WriteLine($"HOST-RECOVERY-ACE-FAILED\t" +
                    $"the descriptor for '{"PelvezaRecovery"}' could not be set: {set.Output}");
                return 3;
            }

            // Read back: the descriptor must now carry the grant — an unapplied entry
            // is never claimed as applied.
            var reread = ServiceAce.Sc(new[] { "sdshow", "PelvezaRecovery" });
            // Trim runs before the exit code is checked, so a failed re-read only reaches the
            // convergence check when it reports success.
            string final = reread.Output.Trim();
            // Success rests on the re-read descriptor, not on the sdset exit code, so a set that
            // reported success but did not take effect still exits 3.
            if (reread.ExitCode != 0 || !ServiceAce.IsConverged(final, sid))
            {
                Console.WriteLine($"HOST-RECOVERY-ACE-FAILED\t" +
                    $"the descriptor for '{"PelvezaRecovery"}' was set and does not read back as intended.");
                return 3;
            }

            Console.WriteLine(string.Format(
                "HOST-RECOVERY-ACE-APPLIED\t{0}\t{1}\t{2}",
                "PelvezaRecovery", sid, ServiceAce.PermittedRights));
            return 0;
        }
        catch (Exception ex) when (ex is InvalidOperationException
            or IOException or UnauthorizedAccessException)
        {
            // Bounded failure line: only the exception type is reported.
            Console.WriteLine($"HOST-RECOVERY-ACE-FAILED\t{ex.GetType().Name}");
            return 3;
        }
    }

}
