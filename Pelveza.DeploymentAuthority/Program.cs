/*
 * Dispatches one command-line verb to show, rebind or restore, each acting on the cluster this
 * machine has recorded; any other or missing verb prints usage and exits 1. show reads the
 * recorded descriptor and then asks the resolver to verify the answering cluster as the chosen
 * role. rebind passes the database name and role to the rebind routine. restore runs only after a
 * successful verification, using that descriptor's host and port. Options are found by Arg in the
 * raw process arguments.
 */
using Pelveza.DatabaseBackup;
using Pelveza.Deployment;
using System;

/// <summary>
/// The single operator verb for changing where the project's data is.
/// Host, port and cluster identifier are not changed here; only the database
/// within the cluster already bound.
/// </summary>
internal class Program
{
    private static int Main(string[] args)
    {
        // Index 0 of GetCommandLineArgs is the executable, so index 1 is the first user token;
        // with no arguments the verb is empty and falls to the usage text.
        string verb = Environment.GetCommandLineArgs().Length > 1 ? Environment.GetCommandLineArgs()[1] : string.Empty;
        // The default applies both when --as is absent and when it is the last token with no value
        // after it.
        string role = Arg("--as") ?? "pelveza_migrator";

        // Exit codes: 0 means verified, rebound or restored, 1 means usage error or no readable record,
        // and 2 means the resolver, rebind or restore refused.
        switch (verb)
        {
            case "show":
                {
                    // Shows what this machine has recorded and whether the
                    // answering cluster verifies, or why it is refused.
                    var (descriptor, reason) = DeploymentResolver.ReadRecorded();
                    // A null descriptor is reported through reason and exits 1 before
                    // ResolveVerified is ever called.
                    if (descriptor == null)
                    {
                        Console.WriteLine(reason!);
                        return 1;
                    }
                    Console.WriteLine($"DESCRIPTOR\t{DeploymentLocus.DescriptorPath}");
                    Console.WriteLine($"HOST\t{descriptor.Host}");
                    Console.WriteLine($"PORT\t{descriptor.Port}");
                    Console.WriteLine($"DATABASE\t{descriptor.Database}");
                    Console.WriteLine($"RECORDED-CLUSTER\t{descriptor.ClusterSystemIdentifier}");
                    // The recorded values are printed even when verification then fails, so the
                    // output shows what was recorded alongside the refusal, with exit code 2.
                    var answer = DeploymentResolver.ResolveVerified(role);
                    if (answer.Deployment is { } verified)
                    {
                        Console.WriteLine($"ANSWERING-CLUSTER\t{verified.AnsweringClusterIdentifier}");
                        Console.WriteLine("VERIFIED\tTrue");
                    }
                    else
                    {
                        Console.WriteLine("VERIFIED\tFalse");
                        Console.WriteLine(answer.Refusal!);
                    }
                    Console.WriteLine("AUTHORITY-END");
                    return answer.Deployment != null ? 0 : 2;
                }

            case "rebind":
                {
                    // Moves the database within the cluster already bound.
                    string? db = Arg("--database");
                    if (string.IsNullOrWhiteSpace(db))
                    {
                        Console.WriteLine("REFUSED. 'rebind' requires --database <name>.");
                        return 1;
                    }
                    // Empty or whitespace names were refused above, so ToDatabase only receives a
                    // non-blank name.
                    var (ok, message) = DeploymentRebind.ToDatabase(db, role);
                    Console.WriteLine(message);
                    Console.WriteLine("AUTHORITY-END");
                    return ok ? 0 : 2;
                }

            case "restore":
                {
                    // Restores an artifact into an empty database of the cluster already bound; host and
                    // port are the verified descriptor's.
                    string? artifact = Arg("--artifact");
                    string? db = Arg("--database");
                    if (string.IsNullOrWhiteSpace(artifact) || string.IsNullOrWhiteSpace(db))
                    {
                        Console.WriteLine("REFUSED. 'restore' requires --artifact <file> and --database <empty target>.");
                        return 1;
                    }
                    var answer = DeploymentResolver.ResolveVerified(role);
                    // Host and port for the restore come only from a descriptor that passed
                    // verification; an unverified answer stops here with exit 2.
                    if (answer.Deployment is not { } verified)
                    {
                        Console.WriteLine(answer.Refusal!);
                        Console.WriteLine("AUTHORITY-END");
                        return 2;
                    }
                    var check = RestoreOperation.Run(verified.Descriptor.Host, verified.Descriptor.Port, db, artifact);
                    // A multi-line Detail is flattened to one line: for example "bad\n  target\n"
                    // splits into "bad" and "target" and prints as "REFUSED. bad target".
                    Console.WriteLine(check.Passed
                        ? $"RESTORED. '{artifact}' is restored into '{db}' with the deployment's privileges; 'rebind --database {db}' makes it the deployment's."
                        : "REFUSED. " + string.Join(" ", check.Detail!.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)));
                    Console.WriteLine("AUTHORITY-END");
                    return check.Passed ? 0 : 2;
                }

            default:
                Console.WriteLine(
                    "Pelveza deployment authority.\n\n" +
                    "  show                          what is recorded, and whether the answering cluster matches\n" +
                    "  rebind --database <name>      move the database within the cluster already bound\n" +
                    "  restore --artifact <file> --database <empty target>\n" +
                    "                                restore a backup into an empty database of that cluster\n\n" +
                    "  --as <role>                   the role to authenticate as (SSPI); defaults to pelveza_migrator\n\n" +
                    "There is no argument for host, port or cluster identifier. Changing those is a\n" +
                    "deployment-binding change and is not performed here.");
                return 1;
        }
    }

    /// <summary>
    /// Scans every process argument, including the executable and verb, with an exact
    /// case-sensitive match and returns the token after the first match. The loop stops one short
    /// of the end, so a flag in last position yields null. For example, "restore --database x
    /// --database y" returns "x".
    /// </summary>
    internal static string? Arg(string name)
    {
        var commandLine = Environment.GetCommandLineArgs();
        for (int i = 0; i < commandLine.Length - 1; i++)
            if (string.Equals(commandLine[i], name, StringComparison.Ordinal)) return commandLine[i + 1];
        return null;
    }
}
