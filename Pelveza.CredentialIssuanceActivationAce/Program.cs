/*
 * Resolves the issuance service's virtual account to a SID and checks that the activation service
 * exists and that its descriptor can be read. If ServiceAce.IsConverged does not already accept
 * that descriptor for the SID, it writes ServiceAce.Converge's result with sdset and reads it back
 * to confirm. Each outcome prints one tab-separated status line and returns an exit code: 0 if
 * applied or already present, 2 if a prerequisite service is missing, 3 if reading, writing or
 * verifying fails.
 */
using System.Security.Principal;
using Pelveza.EstablishmentAce;
internal class Program
{
    private static int Main(string[] args)
    {
        try
        {
            string issuanceSid;
            try
            {
                // The virtual account maps to a SID only once its service is registered, so a
                // mapping failure is reported as refused rather than failed.
                issuanceSid = ((SecurityIdentifier)new NTAccount(@"NT SERVICE\PelvezaCredentialIssuance").Translate(typeof(SecurityIdentifier))).Value;
            }
            catch (IdentityNotMappedException)
            {
                System.Console.WriteLine(@"CREDENTIAL-ISSUANCE-ACTIVATION-ACE-REFUSED	'NT SERVICE\PelvezaCredentialIssuance' cannot be resolved; its service is not registered yet.");
                return 2;
            }
            var registration = ServiceAce.Sc(["qc", "PelvezaCredentialActivation"]);
            // A zero exit code alone is not enough; the output must also contain SERVICE_NAME.
            if (registration.ExitCode != 0 || !registration.Output.Contains("SERVICE_NAME", System.StringComparison.Ordinal))
            {
                System.Console.WriteLine("CREDENTIAL-ISSUANCE-ACTIVATION-ACE-REFUSED\tthe activation service 'PelvezaCredentialActivation' is not registered.");
                return 2;
            }
            var read = ServiceAce.Sc(["sdshow", "PelvezaCredentialActivation"]);
            // "D:" starts the discretionary ACL section of SDDL text, so output without it gives
            // nothing to converge.
            if (read.ExitCode != 0 || !read.Output.Contains("D:", System.StringComparison.Ordinal))
            {
                System.Console.WriteLine("CREDENTIAL-ISSUANCE-ACTIVATION-ACE-FAILED\tthe descriptor for 'PelvezaCredentialActivation' could not be read.");
                return 3;
            }
            string descriptor = read.Output.Trim();
            // Returning early keeps repeated runs from rewriting a descriptor that needs no
            // change.
            if (ServiceAce.IsConverged(descriptor, issuanceSid))
            {
                System.Console.WriteLine("CREDENTIAL-ISSUANCE-ACTIVATION-ACE-ALREADY" + "\t" + "PelvezaCredentialActivation" + "\t" + issuanceSid + "\t" + ServiceAce.PermittedRights);
                return 0;
            }
            string converged = ServiceAce.Converge(descriptor, issuanceSid);
            var set = ServiceAce.Sc(["sdset", "PelvezaCredentialActivation", converged]);
            if (set.ExitCode != 0)
            {
                System.Console.WriteLine("CREDENTIAL-ISSUANCE-ACTIVATION-ACE-FAILED\tthe descriptor for 'PelvezaCredentialActivation' could not be set: " + set.Output);
                return 3;
            }
            var readBack = ServiceAce.Sc(["sdshow", "PelvezaCredentialActivation"]);
            string readBackDescriptor = readBack.Output.Trim();
            // A fresh read catches an sdset that exited with zero but does not satisfy
            // IsConverged.
            if (readBack.ExitCode != 0 || !ServiceAce.IsConverged(readBackDescriptor, issuanceSid))
            {
                System.Console.WriteLine("CREDENTIAL-ISSUANCE-ACTIVATION-ACE-FAILED\tthe descriptor for 'PelvezaCredentialActivation' was set and does not read back as intended.");
                return 3;
            }
            System.Console.WriteLine("CREDENTIAL-ISSUANCE-ACTIVATION-ACE-APPLIED" + "\t" + "PelvezaCredentialActivation" + "\t" + issuanceSid + "\t" + ServiceAce.PermittedRights);
            return 0;
        }
        catch (System.Exception problem) when (problem is System.InvalidOperationException or System.IO.IOException or System.UnauthorizedAccessException)
        {
            System.Console.WriteLine("CREDENTIAL-ISSUANCE-ACTIVATION-ACE-FAILED\t" + problem.GetType().Name);
            return 3;
        }
    }
}
