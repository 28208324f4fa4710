/*
 * Resolves the SID of the PelvezaEstablishment service account, then takes each governed service
 * in turn. For each service it confirms the service is registered, reads its SDDL descriptor
 * through sc, and checks two things: the grantee's ACE and the Interactive-User start ACE. Target
 * services must hold exactly the permitted ACE for the grantee, and other services must hold none.
 * Only the availability target may carry the ordinary Interactive-User start ACE. A service that
 * is not yet converged has its descriptor rewritten, set, and read back to confirm. The first
 * refusal or failure ends the run with its exit code, and services handled before it keep their
 * changes.
 */
using System.Security.Principal;
using Pelveza.EstablishmentAce;

return Run(args);

/// <summary>Converges the start access of every governed service.</summary>
partial class Program
{
    private const int ExitSucceeded = 0;
    private const int ExitRefused = 2;
    private const int ExitFailed = 3;

    private static int Run(string[] args)
    {
        try
        {
            string granteeSid;
            try
            {
                // Translate throws IdentityNotMappedException when no such account exists, so the
                // run refuses before any descriptor is read or changed.
                granteeSid = new NTAccount(
                    "NT SERVICE\\PelvezaEstablishment")
                    .Translate(typeof(SecurityIdentifier)).Value;
            }
            catch (IdentityNotMappedException)
            {
                Console.WriteLine(
                    "ACE-REFUSED\t'NT SERVICE\\PelvezaEstablishment' " +
                    "cannot be resolved; its service is not registered yet.");
                return ExitRefused;
            }

            foreach (var service in GovernedServices.All)
            {
                var isTarget = GovernedServices.Targets.Contains(
                    service, StringComparer.OrdinalIgnoreCase);
                var queried = ServiceAce.Sc("qc", service);
                // Exit code 0 alone is not trusted. The output must also name SERVICE_NAME before
                // the service counts as registered.
                if (queried.ExitCode != 0 ||
                    !queried.Output.Contains("SERVICE_NAME", StringComparison.Ordinal))
                {
                    Console.WriteLine(
                        $"ACE-REFUSED\tthe governed service '{service}' is not registered.");
                    return ExitRefused;
                }

                var shown = ServiceAce.Sc("sdshow", service);
                // An output without "D:" has no DACL, and the Converge and GrantOrdinaryStart
                // methods would throw on it.
                if (shown.ExitCode != 0 ||
                    !shown.Output.Contains("D:", StringComparison.Ordinal))
                {
                    Console.WriteLine(
                        $"ACE-FAILED\tthe descriptor for '{service}' could not be read.");
                    return ExitFailed;
                }

                var sddl = shown.Output.Trim();
                var isAvailability =
                    service.Equals(GovernedServices.AvailabilityTarget,
                        StringComparison.OrdinalIgnoreCase);
                var ordinaryConverged = isAvailability
                    ? ServiceAce.HasOrdinaryStart(sddl)
                    : ServiceAce.HasNoOrdinaryStart(sddl);
                // The service is skipped only when both the grantee axis and the ordinary axis
                // already hold. If either one differs, both transforms run again.
                var startConverged =
                    (isTarget
                        ? ServiceAce.IsConverged(sddl, granteeSid)
                        : ServiceAce.IsStripped(sddl, granteeSid)) &&
                    ordinaryConverged;
                if (startConverged)
                {
                    Console.WriteLine(
                        isTarget
                            ? $"ACE-ALREADY\t{service}\t{granteeSid}\t" +
                              $"{ServiceAce.PermittedRights}"
                            : $"ACE-ABSENT-ALREADY\t{service}\t{granteeSid}");
                    continue;
                }

                var converged = isTarget
                    ? ServiceAce.Converge(sddl, granteeSid)
                    : ServiceAce.Strip(sddl, granteeSid);
                // The ordinary-start transform works on the output of the grantee transform, so a
                // single sdset call carries both changes.
                var final = isAvailability
                    ? ServiceAce.GrantOrdinaryStart(converged)
                    : ServiceAce.RemoveOrdinaryStart(converged);
                var set = ServiceAce.Sc("sdset", service, final);
                if (set.ExitCode != 0)
                {
                    Console.WriteLine(
                        $"ACE-FAILED\tthe descriptor for '{service}' could not be set: " +
                        $"{set.Output}");
                    return ExitFailed;
                }

                // The read-back uses the same predicates as the skip check. A failed sdshow here
                // fails through its exit code, not through the descriptor text.
                var read = ServiceAce.Sc("sdshow", service);
                var after = read.Output.Trim();
                var startApplied = read.ExitCode == 0 &&
                    (isTarget
                        ? ServiceAce.IsConverged(after, granteeSid)
                        : ServiceAce.IsStripped(after, granteeSid)) &&
                    (isAvailability
                        ? ServiceAce.HasOrdinaryStart(after)
                        : ServiceAce.HasNoOrdinaryStart(after));
                if (!startApplied)
                {
                    Console.WriteLine(
                        $"ACE-FAILED\tthe descriptor for '{service}' was set and does not " +
                        "read back as intended.");
                    return ExitFailed;
                }

                Console.WriteLine(
                    isTarget
                        ? $"ACE-APPLIED\t{service}\t{granteeSid}\t" +
                          $"{ServiceAce.PermittedRights}"
                        : $"ACE-REMOVED\t{service}\t{granteeSid}");
            }

            return ExitSucceeded;
        }
        catch (Exception ex) when (
            ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            Console.WriteLine($"ACE-FAILED\t{ex.GetType().Name}");
            return ExitFailed;
        }
    }
}
