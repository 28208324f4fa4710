/*
 * Grants a service account an entry on another service's security descriptor through a fixed
 * sequence of steps. It resolves the account's SID, confirms with `sc qc` that the target service
 * exists, and reads its SDDL with `sc sdshow`. If the descriptor is not already converged, it
 * writes the result of ServiceAce.Converge with `sc sdset`. It then reads the descriptor back to
 * confirm it. Each outcome prints one tab-separated line that starts with a status token and maps
 * to an exit code.
 */
using System;
using System.IO;
using System.Security.Principal;
using Pelveza.EstablishmentAce;

// Applies the convergence entry for the restore service's account
// ('NT SERVICE\PelvezaRestore') to the descriptor of the migration
// authority service ('PelvezaMigrationAuthority'). The check is skipped
// when the descriptor already holds the entry.
//
// The account SID is resolved from the installed service at run time,
// never stored as a constant. After the descriptor is set, it is read
// back and checked again.
class Program
{
    /// <summary>
    /// Exits with 0 when the entry is present or applied, 2 when the account or the target service
    /// is missing, and 3 when reading, setting or verifying fails or one of the caught exception
    /// types escapes.
    /// </summary>
    static int Main(string[] arguments)
    {
        try
        {
            string sid;
            try
            {
                // Translate yields an IdentityReference that is cast to SecurityIdentifier; Value
                // is its string form, the shape SDDL uses for trustees.
                sid =
                    ((SecurityIdentifier)
                        new NTAccount("NT SERVICE\\PelvezaRestore")
                            .Translate(
                                typeof(SecurityIdentifier)))
                    !
                    .Value;
            }
            catch (IdentityNotMappedException)
            {
                Console.WriteLine(
                    $"{"RESTORE-ACE-REFUSED"}\t" +
                    $"'NT SERVICE\\PelvezaRestore' cannot be resolved; " +
                    $"its service is not registered yet.");

                return 2;
            }

            (int probeResult, string probe) =
                ServiceAce.Sc(
                    "qc",
                    "PelvezaMigrationAuthority");

            // A zero exit code alone is not taken as proof of registration; the output must also
            // name the service.
            if (probeResult != 0 ||
                probe.Contains(
                    "SERVICE_NAME",
                    StringComparison.Ordinal) == false)
            {
                Console.WriteLine(
                    $"{"RESTORE-ACE-REFUSED"}\t" +
                    $"the migration authority service '{"PelvezaMigrationAuthority"}' " +
                    $"is not registered.");

                return 2;
            }

            (int readResult, string current) =
                ServiceAce.Sc(
                    "sdshow",
                    "PelvezaMigrationAuthority");

            // "D:" marks the DACL section in SDDL, so output without it is treated as unreadable
            // rather than as an empty descriptor.
            if (readResult != 0 ||
                current.Contains(
                    "D:",
                    StringComparison.Ordinal) == false)
            {
                Console.WriteLine(
                    $"{"RESTORE-ACE-FAILED"}\t" +
                    $"the descriptor for '{"PelvezaMigrationAuthority"}' " +
                    $"could not be read.");

                return 3;
            }

            // Trimming strips the newlines that sc prints around the SDDL, so the string passed to
            // IsConverged and Converge holds only the descriptor.
            string descriptor = current.Trim();

            // When the entry is already present, nothing is written, so repeated runs exit 0 and
            // leave the descriptor untouched.
            if (ServiceAce.IsConverged(
                descriptor,
                sid))
            {
                Console.WriteLine(
                    $"{"RESTORE-ACE-ALREADY"}\t" +
                    $"{"PelvezaMigrationAuthority"}\t{sid}\t{ServiceAce.PermittedRights}");

                return 0;
            }

            string converged =
                ServiceAce.Converge(
                    descriptor,
                    sid);

            (int applyResult, string applyOutput) =
                ServiceAce.Sc(
                    "sdset",
                    "PelvezaMigrationAuthority",
                    converged);

            // sc's own output is appended so the cause of a refused write is visible.
            if (applyResult != 0)
            {
                Console.WriteLine(
                    $"{"RESTORE-ACE-FAILED"}\t" +
                    $"the descriptor for '{"PelvezaMigrationAuthority"}' could " +
                    $"not be set: {applyOutput}");

                return 3;
            }

            (int verifyResult, string verifyOutput) =
                ServiceAce.Sc(
                    "sdshow",
                    "PelvezaMigrationAuthority");

            string reread = verifyOutput.Trim();

            // A nonzero exit and a descriptor that IsConverged rejects are both reported as
            // failure; the descriptor already written is left as it is.
            if (verifyResult != 0 ||
                ServiceAce.IsConverged(
                    reread,
                    sid) == false)
            {
                Console.WriteLine(
                    $"{"RESTORE-ACE-FAILED"}\t" +
                    $"the descriptor for '{"PelvezaMigrationAuthority"}' was set and " +
                    $"does not read back as intended.");

                return 3;
            }

            Console.WriteLine(
                $"{"RESTORE-ACE-APPLIED"}\t" +
                $"{"PelvezaMigrationAuthority"}\t{sid}\t{ServiceAce.PermittedRights}");

            return 0;
        }
        catch (Exception error)
            when (error is InvalidOperationException
            or IOException
            or UnauthorizedAccessException)
        {
            Console.WriteLine(
                $"{"RESTORE-ACE-FAILED"}\t" +
                $"{error.GetType().Name}");

            return 3;
        }
    }
}
