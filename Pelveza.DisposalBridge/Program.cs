using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Pelveza.InstallationContinuation;
using Pelveza.InstallationModel;

// Pelveza.DisposalBridge — the native-side executor of the installation library's
// disposal authority.
//
// The native driver never re-implements the authority: it points it at the native
// driver's already-resolved scope and records the result, so disposal either happens
// through the authority or stops.
//
// Exit codes: 0 uninstall finished; 2 disposal stopped by the authority (uninstall
// stays resumable); 3 the bridge could not be reached or could not read its scope.
return Run(args);

static int Run(string[] args)
{
    string? scope = Normalize(Flag("--scope"));
    string? machineState = Normalize(Flag("--machine-state"));
    string? evidence = Normalize(Flag("--evidence"));
    // Normalize leaves an empty or whitespace-only value as given, so only a missing flag is
    // caught here.
    if (scope is null || machineState is null)
    {
        Console.Error.WriteLine("--scope and --machine-state are required.");
        return 3;
    }

    try
    {
        // The machine-state tree is not a registered installation scope, so it is
        // recorded as the installation library's own classification of that tree.
        List<ObservedArtifact> artifacts =
        [
            new(Path.Combine(machineState, "provenance"), Present: true, ArtifactClass.ProvenanceRecord),
            new(Path.Combine(machineState, "evidence"), Present: true, ArtifactClass.LocalSecurityEvidence),
            new(Path.Combine(machineState, "checkpoints"), Present: true, ArtifactClass.TransactionCheckpoint)
        ];

        // Entries beneath the scope are scope-owned content of that installation.
        if (Directory.Exists(scope))
        {
            // Ordinal ordering keeps the artifact list, and so the plan and evidence, the same
            // across runs whatever order the file system returns.
            foreach (string child in Directory.GetFileSystemEntries(scope).Order(StringComparer.Ordinal))
            {
                artifacts.Add(new ObservedArtifact(child, Present: true, ArtifactClass.Ordinary));
            }
        }

        IReadOnlyList<ProvenanceEntry> provenance = ReadProvenance(machineState, scope);
        DisposalPlan plan = DisposalPlanner.Plan(
            scope,
            artifacts,
            provenance,
            HasLiveCheckpoint(machineState),
            rollbackObligationEnded: false,
            ceremonyUninstallProtected: false,
            anythingJustifiedStillPreserved: true);

        DisposalAuthorization authorization = DisposalPlanner.Authorize(plan);
        IReadOnlyList<DisposalResult> results = DisposalExecutor.Execute(plan, authorization);
        WriteEvidence(evidence, plan, results);

        // A refusal without a path is read as the authority refusing the whole plan rather than
        // one item, so it stops the uninstall with exit 2.
        if (results.Any(r => r.Kind == DisposalResultKind.RefusedBeforeMutation && r.Path is null))
        {
            Console.Error.WriteLine(
                "Disposal refused by the installation disposal authority; uninstall stops here.");
            return 2;
        }

        // A removal the authority authorized and this process could not carry out is recorded,
        // not hidden. It is never a reason to step outside the authority: the result stands,
        // nothing else is removed for it, and the uninstall stops (exit 2).
        int failed = results.Count(r => r.Kind == DisposalResultKind.FailedToRemove);
        if (failed > 0)
        {
            Console.Error.WriteLine($"{failed} authorized removal(s) failed; uninstall stops rather than continuing past them.");
            return 2;
        }
        return 0;
    }
    catch (Exception ex)
    {
        // Any failure while gathering, planning or executing yields exit 3, including one after
        // some removals were carried out.
        Console.Error.WriteLine($"The disposal bridge could not run: {ex.GetType().Name}: {ex.Message}");
        return 3;
    }

    string? Flag(string name)
    {
        int at = Array.IndexOf(args, name);
        // The value must follow the flag; a flag given last, or absent, yields null, and only the
        // first occurrence counts.
        return at >= 0 && at + 1 < args.Length ? args[at + 1] : null;
    }
}

internal partial class Program
{
    // The shell and PowerShell hand over Windows paths that may carry a trailing
    // separator. The bridge normalizes what it is given to a full path without the
    // trailing separator (a root such as `C:\` keeps it) before it plans. A path the
    // OS will not normalize is left as given.
    internal static string? Normalize(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return path;
        }
        try
        {
            // GetFullPath resolves a relative path against the current directory, so the same
            // argument can name different trees from different working directories.
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return path;
        }
    }

    // The driver drops the scope's per-transition checkpoint once the scope is gone;
    // a left-behind record means partial work a resumption may still need.
    internal static bool HasLiveCheckpoint(string machineState)
    {
        string active = Path.Combine(machineState, "checkpoints", "active");
        // An empty active directory counts as no live checkpoint, the same as a missing one.
        return Directory.Exists(active) && Directory.EnumerateFiles(active).Any();
    }

    // The driver's per-installation manifest lists the installation's owned
    // artifacts as `<path>\t<category>`. A path that is not absolute is a scope-local
    // member of that scope. Lines without a known category are skipped.
    internal static IReadOnlyList<ProvenanceEntry> ReadProvenance(string machineState, string scope)
    {
        string manifest = Path.Combine(machineState, "provenance", "installation-manifest.tsv");
        if (!File.Exists(manifest))
        {
            return Array.Empty<ProvenanceEntry>();
        }

        List<ProvenanceEntry> entries = [];
        foreach (string line in File.ReadAllLines(manifest))
        {
            string[] fields = line.Split('\t');
            if (fields.Length < 2)
            {
                continue;
            }
            // A relative path is joined to the normalized scope, so "bin\\a.dll" under scope
            // C:\App records C:\App\bin\a.dll.
            string recorded = Path.IsPathRooted(fields[0]) ? fields[0] : Path.Combine(scope, fields[0]);
            // Enum.TryParse is case-sensitive here and also accepts numeric text, so "3" maps to
            // whatever member has that value.
            if (!Enum.TryParse(fields[1], out ProvenanceCategory category))
            {
                continue;
            }
            // Every manifest entry is recorded as a completed entry of an installation-owned
            // artifact; whether it is removed is left to the planner, which reads its category.
            entries.Add(new ProvenanceEntry(
                recorded,
                category,
                ProvenanceEntryState.Completed,
                RecordedDisposition.InstallationOwned));
        }
        return entries;
    }

    internal static void WriteEvidence(
        string? path, DisposalPlan plan, IReadOnlyList<DisposalResult> results)
    {
        if (path is null)
        {
            return;
        }
        List<string> lines = ["scope\t" + plan.ScopeRoot, $"transitionInFlight\t{plan.TransitionInFlight}"];
        lines.AddRange(plan.Entries.Select(e => $"plan\t{e.Category}\t{e.Disposition.Kind}\t{e.Path}"));
        lines.AddRange(results.Select(r => $"result\t{r.Kind}\t{r.Path}\t{r.Detail}"));
        try
        {
            // Any failure here, including a path with no directory part, falls to the catch in Run
            // and gives exit 3 after disposal has already run.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllLines(path, lines);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine("evidence not written: " + ex.GetType().Name);
        }
    }
}
