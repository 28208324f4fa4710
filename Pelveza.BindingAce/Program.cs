/*
 * Resolves the account to a SID, checks that the service is registered, and reads the service's
 * security descriptor. If the descriptor is not yet converged for that SID, it writes the
 * converged form and reads it back to confirm. Missing prerequisites (account or service) give
 * exit 2, read or write problems give exit 3, and each outcome prints one tab-separated status
 * line.
 */
using Pelveza.EstablishmentAce;

/// <summary>Grants the binding establishment account its ACE on the binding activation service. Exit 0 converged or applied;
/// 2 refused (binding cannot stand yet); 3 failed.</summary>
static class Program
{
    private const string ServiceName = "PelvezaBindingAuthority";
    private const string Account = @"NT SERVICE\PelvezaBindingEstablishment";
    private const string Rights = "LCRPRC";

    static int Main(string[] args)
    {
        try
        {
            string sid;
            // Translating a name with no matching account throws IdentityNotMappedException. That
            // is reported as refused rather than failed, because the account is not there yet.
            try { sid = ((System.Security.Principal.SecurityIdentifier)new System.Security.Principal.NTAccount(Account).Translate(typeof(System.Security.Principal.SecurityIdentifier))).Value; }
            catch (System.Security.Principal.IdentityNotMappedException)
            {
                System.Console.WriteLine($"BINDING-ACE-REFUSED\t'{Account}' cannot be resolved; its service is not registered yet.");
                return 2;
            }
            // The service must exist before it can carry an ACE.
            var (queryExit, queryOut) = ServiceAce.Sc("qc", ServiceName);
            if (queryExit != 0 || !queryOut.Contains("SERVICE_NAME", System.StringComparison.Ordinal))
            {
                System.Console.WriteLine($"BINDING-ACE-REFUSED\tthe binding activation service '{ServiceName}' is not registered.");
                return 2;
            }
            var (readExit, before) = ServiceAce.Sc("sdshow", ServiceName);
            // Requiring "D:" means the output carries a DACL section in SDDL form. Without it
            // there is nothing to check or converge against.
            if (readExit != 0 || !before.Contains("D:"))
            {
                System.Console.WriteLine($"BINDING-ACE-FAILED\tthe descriptor for '{ServiceName}' could not be read.");
                return 3;
            }
            // Trimming drops surrounding whitespace and newlines from the output, so IsConverged
            // and Converge see only the descriptor text.
            string current = before.Trim();
            // An already converged descriptor is never rewritten, so a rerun exits 0 without
            // calling sdset.
            if (ServiceAce.IsConverged(current, sid))
            {
                System.Console.WriteLine($"BINDING-ACE-ALREADY\t{ServiceName}\t{sid}\t{Rights}");
                return 0;
            }
            string wanted = ServiceAce.Converge(current, sid);
            var (setExit, setOut) = ServiceAce.Sc("sdset", ServiceName, wanted);
            if (setExit != 0)
            {
                System.Console.WriteLine($"BINDING-ACE-FAILED\tthe descriptor for '{ServiceName}' could not be set: {setOut}");
                return 3;
            }
            // A second read checks the stored result, because a zero exit from sdset alone is not
            // taken as proof.
            var (afterExit, after) = ServiceAce.Sc("sdshow", ServiceName);
            if (afterExit != 0 || !ServiceAce.IsConverged(after.Trim(), sid))
            {
                System.Console.WriteLine($"BINDING-ACE-FAILED\tthe descriptor for '{ServiceName}' was set and does not read back as intended.");
                return 3;
            }
            System.Console.WriteLine($"BINDING-ACE-APPLIED\t{ServiceName}\t{sid}\t{Rights}");
            return 0;
        }
        catch (System.Exception ex) when (ex is System.InvalidOperationException
                                              or System.IO.IOException or System.UnauthorizedAccessException)
        {
            // Only these three exception types map to exit 3; any other exception propagates out
            // of Main.
            System.Console.WriteLine("BINDING-ACE-FAILED\t" + ex.GetType().Name);
            return 3;
        }
    }
}
