/*
 * Ensures the account named by ActorAccount has an access entry on the credential service's
 * security descriptor, and prints one tab-separated status line with an exit code. Main resolves
 * the account to a SID, confirms the service exists and reads its descriptor. If
 * ServiceAce.IsConverged already holds, it returns early; otherwise it writes
 * ServiceAce.Converge's result and reads it back to verify. Exit 0 means applied or already
 * present, 2 means a prerequisite is absent, and 3 means reading, writing or verifying failed.
 */
using System;
using System.IO;
using Pelveza.EstablishmentAce;
using System.Security.Principal;

// Pelveza.HostCredentialAce — grants the credential actor its reach on the
// credential service's descriptor.
//
// The grant is idempotent: if the account already holds the rights on the
// service, the descriptor is left untouched.

namespace Pelveza.HostCredentialAce;

class Program
{
    const string ActorAccount = "NT SERVICE\\Pelveza";
    const string ServiceName = "PelvezaCredentialEstablishment";
    /// <summary>
    /// This value is only echoed in the status lines here; ServiceAce.Converge, which does the
    /// edit, is not passed this value.
    /// </summary>
    const string AceRights = "LCRPRC";
    const string DescribeVerb = "qc";
    const string ShowVerb = "sdshow";
    const string ReplaceVerb = "sdset";

    static int Main(string[] args)
    {
        try
        {
            string sid;
            try
            {
                // Translating fails with IdentityNotMappedException when the NT SERVICE account
                // does not exist yet, which is reported as a missing prerequisite (exit 2) rather
                // than as a failure.
                sid = new NTAccount(ActorAccount)
                    .Translate(typeof(SecurityIdentifier)).Value;
            }
            catch (IdentityNotMappedException)
            {
                Console.WriteLine($"HOST-CREDENTIAL-ACE-REFUSED\t"
                    + $"'{ActorAccount}' cannot be resolved; its "
                    + $"service is not registered yet.");
                return 2;
            }

            (int Code, string Output) described = ServiceAce.Sc(DescribeVerb, ServiceName);
            // The service counts as registered only when the query succeeds and its output
            // contains SERVICE_NAME, so a zero exit code alone is not enough.
            if (described.Code != 0 || !described.Output.Contains(
                    "SERVICE_NAME", StringComparison.Ordinal))
            {
                Console.WriteLine($"HOST-CREDENTIAL-ACE-REFUSED\t"
                    + $"the credential actor '{ServiceName}' is "
                    + $"not registered.");
                return 2;
            }

            (int Code, string Output) shown = ServiceAce.Sc(ShowVerb, ServiceName);
            // Output with no "D:" section is treated as unreadable, since the descriptor's DACL is
            // where the entry is checked and added.
            if (shown.Code != 0 || !shown.Output.Contains("D:",
                    StringComparison.Ordinal))
            {
                Console.WriteLine($"HOST-CREDENTIAL-ACE-FAILED\t"
                    + $"the descriptor for '{ServiceName}' could "
                    + $"not be read.");
                return 3;
            }
            // Trimming keeps trailing newlines from the tool's output out of the descriptor string
            // handed to IsConverged and Converge.
            var current = shown.Output.Trim();

            // This check makes reruns harmless: a second run prints ALREADY and exits 0 without
            // ever issuing the replace verb.
            if (ServiceAce.IsConverged(current, sid))
            {
                Console.WriteLine($"HOST-CREDENTIAL-ACE-ALREADY\t"
                    + $"{ServiceName}\t{sid}\t{AceRights}");
                return 0;
            }

            var converged = ServiceAce.Converge(current, sid);
            (int Code, string Output) set = ServiceAce.Sc(ReplaceVerb, ServiceName, converged);
            if (set.Code != 0)
            {
                Console.WriteLine($"HOST-CREDENTIAL-ACE-FAILED\t"
                    + $"the descriptor for '{ServiceName}' could "
                    + $"not be set: {set.Output}");
                return 3;
            }

            (int Code, string Output) after = ServiceAce.Sc(ShowVerb, ServiceName);
            // The descriptor is read again and tested with the same predicate, so a write that was
            // accepted but altered still ends in exit 3.
            if (after.Code != 0 || !ServiceAce.IsConverged(after.Output.Trim(), sid))
            {
                Console.WriteLine($"HOST-CREDENTIAL-ACE-FAILED\t"
                    + $"the descriptor for '{ServiceName}' was set "
                    + $"and does not read back as intended.");
                return 3;
            }

            Console.WriteLine($"HOST-CREDENTIAL-ACE-APPLIED\t{ServiceName}\t"
                + $"{sid}\t{AceRights}");
            return 0;
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException
            or UnauthorizedAccessException)
        {
            // 'sc.exe' missing or non-executable, Access Denied on the
            // descriptor, a disk failure.
            Console.WriteLine($"HOST-CREDENTIAL-ACE-FAILED\t{ex.GetType().Name}");
            // Caught exceptions are reported by type name only and share exit code 3 with the
            // other failures.
            return 3;
        }
    }
}
