using System;
using System.IO;
using System.Security.Principal;
using Pelveza.EstablishmentAce;

/// <summary>
/// The credential activation service ACE step.
///
/// Resolves the 'NT SERVICE\PelvezaCredentialEstablishment' virtual account to its SID and
/// adds an entry for that SID to the security descriptor of the registered credential
/// activation service.
///
/// Exit codes:
///   0  converged (applied, or already present); stdout 'CREDENTIAL-ACE-APPLIED' or
///      'CREDENTIAL-ACE-ALREADY' names the granted SID.
///   2  refused: the service or account does not exist (stdout names which).
///   3  failed: the invocation could not complete (stdout names the error class).
/// </summary>
class Program
{
    static int Main(string[] args)
    {
        try
        {
            // Resolve the credential establishment virtual account to its SID.
            string sid;
            try
            {
                var account = (SecurityIdentifier)new NTAccount(
                    "NT SERVICE\\PelvezaCredentialEstablishment").Translate(typeof(SecurityIdentifier));
                sid = account.Value;
            }
            catch (IdentityNotMappedException)
            {
                Console.WriteLine("CREDENTIAL-ACE-REFUSED\t'NT SERVICE\\" + "PelvezaCredentialEstablishment"
                    + "' cannot be resolved; its service is not registered yet.");
                return 2;
            }

            // The credential activation service must already exist.
            var (queryExit, queryOut) = ServiceAce.Sc("qc", "PelvezaCredentialActivation");
            // A zero exit from qc is not trusted alone; the output must also name SERVICE_NAME
            // before the service counts as registered.
            if (queryExit != 0 || !queryOut.Contains("SERVICE_NAME", StringComparison.Ordinal))
            {
                Console.WriteLine("CREDENTIAL-ACE-REFUSED\tthe credential activation service '"
                    + "PelvezaCredentialActivation" + "' is not registered.");
                return 2;
            }

            var (exit, show) = ServiceAce.Sc("sdshow", "PelvezaCredentialActivation");
            // Output without a "D:" part has no DACL to extend, so it counts as a read failure and
            // exits 3, not as an empty descriptor.
            if (exit != 0 || !show.Contains("D:", StringComparison.Ordinal))
            {
                Console.WriteLine("CREDENTIAL-ACE-FAILED\tthe descriptor for '"
                    + "PelvezaCredentialActivation" + "' could not be read.");
                return 3;
            }
            string current = show.Trim();
            // Checking before writing keeps a rerun from calling sdset, so a descriptor that
            // already holds the grant is left untouched and the run reports ALREADY with exit 0.
            if (ServiceAce.IsConverged(current, sid))
            {
                Console.WriteLine($"CREDENTIAL-ACE-ALREADY\t{"PelvezaCredentialActivation"}\t{sid}\t{ServiceAce.PermittedRights}");
                return 0;
            }

            string proposed = ServiceAce.Converge(current, sid);
            var (setExit, setOutput) = ServiceAce.Sc("sdset", "PelvezaCredentialActivation", proposed);
            if (setExit != 0)
            {
                Console.WriteLine("CREDENTIAL-ACE-FAILED\tthe descriptor for '"
                    + "PelvezaCredentialActivation" + "' could not be set: " + setOutput);
                return 3;
            }
            var (readBackExit, readBack) = ServiceAce.Sc("sdshow", "PelvezaCredentialActivation");
            // The write is read back and checked again, because a zero exit from sdset alone does
            // not show that the stored descriptor holds the grant.
            if (readBackExit != 0 || !ServiceAce.IsConverged(readBack.Trim(), sid))
            {
                Console.WriteLine("CREDENTIAL-ACE-FAILED\tthe descriptor for '"
                    + "PelvezaCredentialActivation" + "' was set and does not read back as intended.");
                return 3;
            }
            Console.WriteLine($"CREDENTIAL-ACE-APPLIED\t{"PelvezaCredentialActivation"}\t{sid}\t{ServiceAce.PermittedRights}");
            return 0;
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            Console.WriteLine($"CREDENTIAL-ACE-FAILED\t{ex.GetType().Name}");
            return 3;
        }
    }
}
