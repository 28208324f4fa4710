using System;
using System.IO;
using System.Security.Principal;
using Pelveza.EstablishmentAce;

/// <summary>
/// The operator-run companion that adds access entries for the Pelveza broker's service SID onto
/// the security descriptors of the services it governs, and reads each descriptor back afterwards.
/// Run this once, elevated, after the services have been registered.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Exit codes: 0 when every descriptor is applied or already converged, 2 when a service or
    /// account is not registered, 3 when a descriptor cannot be read, set or verified.
    /// </summary>
    private static int Main(string[] args)
    {
        var targets = new[] { "PelvezaBackup", "PelvezaRestore", "PelvezaEstablishment" };

        try
        {
            // The SID is resolved before any descriptor is touched, so an unregistered broker
            // account stops the run with nothing changed.
            string brokerSid;
            try
            {
                var account = new NTAccount("NT SERVICE\\PelvezaOperator");
                brokerSid = ((SecurityIdentifier)account.Translate(typeof(SecurityIdentifier))).Value;
            }
            catch (IdentityNotMappedException)
            {
                Console.WriteLine(
                    "OPERATOR-ACE-REFUSED\t'NT SERVICE\\PelvezaOperator' cannot be resolved; its service " +
                    "is not registered yet.");
                return 2;
            }

            // The first non-zero status ends the run, so services handled before the failing one
            // keep their new entries; a rerun skips them as ALREADY.
            foreach (var target in targets)
            {
                var targetStatus = ApplyRights(target, brokerSid, "LCRPRC");
                if (targetStatus != 0)
                {
                    return targetStatus;
                }
            }

            // Unlike the three governed services, the daemon's set adds WP, which in service SDDL
            // is the stop right.
            var daemonStatus = ApplyRights("Pelveza", brokerSid, "LCRPRCWP");
            if (daemonStatus != 0)
            {
                return daemonStatus;
            }

            // Interactive users are granted ordinary start of the broker service. Ordinary service
            // start is not service configuration, and interactive users do not hold it by default.
            var brokerStatus = ApplyOrdinaryStart("PelvezaOperator");
            if (brokerStatus != 0)
            {
                return brokerStatus;
            }

            // The daemon's own service account gets read access to the broker service: it can query
            // and start it, but not stop, reconfigure or delete it.
            string daemonSid;
            try
            {
                daemonSid = ((SecurityIdentifier)new NTAccount("NT SERVICE\\Pelveza").Translate(typeof(SecurityIdentifier))).Value;
            }
            catch (IdentityNotMappedException)
            {
                Console.WriteLine(
                    "OPERATOR-ACE-REFUSED\t'NT SERVICE\\Pelveza' cannot be resolved; its service is not registered yet.");
                return 2;
            }

            var operatorStatus = ApplyRights("PelvezaOperator", daemonSid, "LCRPRC");
            if (operatorStatus != 0)
            {
                return operatorStatus;
            }

            return 0;
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            Console.WriteLine($"OPERATOR-ACE-FAILED\t{ex.GetType().Name}");
            return 3;
        }
    }

    /// <summary>
    /// Add the given rights for the SID onto the target's existing descriptor and read the result back.
    /// Checking first is what lets an already-converged host say so honestly instead of guessing.
    /// </summary>
    internal static int ApplyRights(string target, string sid, string rights)
    {
        var query = ServiceAce.Sc(new[] { "qc", target });
        // A "qc" that succeeds but lacks SERVICE_NAME is treated as not registered, giving exit
        // code 2 rather than 3.
        if (query.ExitCode != 0 || !query.Output.Contains("SERVICE_NAME", StringComparison.Ordinal))
        {
            Console.WriteLine($"OPERATOR-ACE-REFUSED\tthe governed service '{target}' is not registered.");
            return 2;
        }

        var before = ServiceAce.Sc(new[] { "sdshow", target });
        // Without a "D:" section the output is not a usable descriptor, and converging onto it
        // could replace the DACL.
        if (before.ExitCode != 0 || !before.Output.Contains("D:", StringComparison.Ordinal))
        {
            Console.WriteLine($"OPERATOR-ACE-FAILED\tthe descriptor for '{target}' could not be read.");
            return 3;
        }

        var description = before.Output.Trim();

        // Leaving a converged descriptor untouched makes reruns idempotent: the host reports
        // ALREADY and no sdset is issued.
        if (ServiceAce.IsConvergedRights(description, sid, rights))
        {
            Console.WriteLine($"OPERATOR-ACE-ALREADY\t{target}\t{sid}\t{rights}");
            return 0;
        }

        var result = ServiceAce.ConvergeRights(description, sid, rights);
        var applied = ServiceAce.Sc(new[] { "sdset", target, result });
        if (applied.ExitCode != 0)
        {
            Console.WriteLine($"OPERATOR-ACE-FAILED\tthe descriptor for '{target}' could not be set: {applied.Output}");
            return 3;
        }

        var after = ServiceAce.Sc(new[] { "sdshow", target });
        var converged = after.Output.Trim();
        // The read-back runs even after sdset reports success, so a descriptor the service manager
        // accepted but rewrote still fails with 3 rather than being reported as applied.
        if (after.ExitCode != 0 || !ServiceAce.IsConvergedRights(converged, sid, rights))
        {
            Console.WriteLine($"OPERATOR-ACE-FAILED\tthe descriptor for '{target}' was set and does not read back as intended.");
            return 3;
        }

        Console.WriteLine($"OPERATOR-ACE-APPLIED\t{target}\t{sid}\t{rights}");
        return 0;
    }

    internal static int ApplyOrdinaryStart(string service)
    {
        var query = ServiceAce.Sc(new[] { "qc", service });
        if (query.ExitCode != 0 || !query.Output.Contains("SERVICE_NAME", StringComparison.Ordinal))
        {
            Console.WriteLine($"OPERATOR-ACE-REFUSED\tthe broker service '{service}' is not registered.");
            return 2;
        }

        var before = ServiceAce.Sc(new[] { "sdshow", service });
        if (before.ExitCode != 0 || !before.Output.Contains("D:", StringComparison.Ordinal))
        {
            Console.WriteLine($"OPERATOR-ACE-FAILED\tthe descriptor for '{service}' could not be read.");
            return 3;
        }

        var description = before.Output.Trim();

        // This path checks a fixed interactive-users entry instead of a SID-specific rights
        // string, so the output always names IU.
        if (ServiceAce.HasOrdinaryStart(description))
        {
            Console.WriteLine($"OPERATOR-ACE-ALREADY\t{service}\tIU\t(A;;RP;;;IU)");
            return 0;
        }

        var result = ServiceAce.GrantOrdinaryStart(description);
        var applied = ServiceAce.Sc(new[] { "sdset", service, result });
        if (applied.ExitCode != 0)
        {
            Console.WriteLine($"OPERATOR-ACE-FAILED\tthe descriptor for '{service}' could not be set: {applied.Output}");
            return 3;
        }

        var after = ServiceAce.Sc(new[] { "sdshow", service });
        var converged = after.Output.Trim();
        if (after.ExitCode != 0 || !ServiceAce.HasOrdinaryStart(converged))
        {
            Console.WriteLine($"OPERATOR-ACE-FAILED\tthe descriptor for '{service}' was set and does not read back as intended.");
            return 3;
        }

        Console.WriteLine($"OPERATOR-ACE-APPLIED\t{service}\tIU\t(A;;RP;;;IU)");
        return 0;
    }
}
