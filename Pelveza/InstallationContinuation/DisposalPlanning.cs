using System.Security.Cryptography;
using System.Text;
using Pelveza.InstallationModel;

namespace Pelveza.InstallationContinuation;

/// <summary>
/// The disposal plan: per artifact, exactly one basis per R10-039.3, with the role/disposition
/// difference preserved. Planning mutates nothing and establishes no <i>consumer</i> permission
/// (<c>R10-039.2</c>) — permission for a destructive act is separate and minted only by
/// <see cref="DisposalPlanner.Authorize"/>. <c>transitionInFlight</c> is the R12 R50
/// precondition: when true the authorization is empty and <see cref="DisposalExecutor"/>
/// refuses execution in whole.
/// </summary>
public static class DisposalPlanner
{
    // R10-039.2: "No such action may appear reversible where it is not" — and rollback is
    // created only by an explicit lifecycle transition, never by installation cleanup.
    public static DisposalPlan Plan(string scopeRoot, IReadOnlyList<ObservedArtifact> artifacts,
        IReadOnlyList<ProvenanceEntry> provenance, bool transitionInFlight,
        bool rollbackObligationEnded = false, bool ceremonyUninstallProtected = false,
        bool anythingJustifiedStillPreserved = true)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(scopeRoot);
        ArgumentNullException.ThrowIfNull(artifacts);
        ArgumentNullException.ThrowIfNull(provenance);

        List<DisposalPlanEntry> entries = [];
        foreach (var artifact in artifacts)
        {
            // Provenance is matched by ordinal equality, so references differing only in case are
            // treated as different artifacts and do not contribute records here.
            var records = provenance
                .Where(entry => string.Equals(entry.ArtifactRef, artifact.ArtifactRef, StringComparison.Ordinal))
                .ToList();
            // R10-039.7 contradiction resolution: two provenance entries carrying different
            // recorded dispositions for one artifact is a contradiction, and the prudent
            // basis then applies (§4.2).
            var contradiction = records
                .Select(entry => entry.Disposition)
                .Distinct()
                .Count() > 1;
            // Only the first matching record is passed on; when records disagree, the
            // contradiction flag carries that fact, and an artifact with no record at all is
            // passed null.
            var disposition = DispositionAuthority.MayDispose(
                artifact,
                records.FirstOrDefault(),
                contradiction,
                evidencePreserved: true,
                ceremonyUninstallProtected,
                anythingJustifiedStillPreserved,
                rollbackObligationEnded);
            entries.Add(new DisposalPlanEntry(artifact, Categorize(artifact, disposition), disposition,
                artifact.ArtifactRef));
        }

        // The scope root is normalized once here; authorization and execution compare against this
        // full path, never against the caller's original string.
        return new DisposalPlan(Path.GetFullPath(scopeRoot), entries, transitionInFlight);
    }

    /// <summary>
    /// Categorize only labels an entry for reporting; whether it may be removed is decided by the
    /// disposition alone, and a Replacement can land in either a retirable or a preserved category.
    /// </summary>
    private static DisposalCategory Categorize(ObservedArtifact artifact, TransitionDisposition disposition)
    {
        if (disposition.Kind is TransitionDispositionKind.Permitted)
        {
            return artifact.Class is ArtifactClass.Replacement
                ? DisposalCategory.TransitionResidueRetirable
                : DisposalCategory.InstallationOwnedDisposable;
        }

        // R10-025.4: disposability and value share one assessment record, not one category.
        return artifact.Class switch
        {
            ArtifactClass.InstitutionalContentVessel => DisposalCategory.InstitutionalPreserved,
            ArtifactClass.LocalSecurityEvidence => DisposalCategory.SecurityEvidencePreserved,
            ArtifactClass.Replacement => DisposalCategory.TransitionStatePreserved,
            _ => DisposalCategory.PreservedByRefusal,
        };
    }

    /// <summary>Authorization is computed from a plan but is a distinct record (R10-041).</summary>
    public static DisposalAuthorization Authorize(DisposalPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // An in-flight plan still lists every entry, but its authorization carries no removals, so
        // nothing from it can be executed.
        if (plan.TransitionInFlight)
        {
            // R12 R50: a transition in flight terminates an uninstall posture whose premise
            // was "nothing is being rolled back".
            return new DisposalAuthorization(plan.ScopeRoot, []);
        }

        List<AuthorizedRemoval> removals = [];
        foreach (var entry in plan.Disposable)
        {
            // Entries whose path falls outside the scope are dropped silently here; execution then
            // reports them as missing from the authorization.
            if (!IsWithin(plan.ScopeRoot, entry.Path))
            {
                continue; // R10-042.3: only under the scope's authority
            }

            // The fingerprint is taken at authorization time, and execution later refuses any
            // artifact whose fingerprint has changed since then.
            removals.Add(new AuthorizedRemoval(Path.GetFullPath(entry.Path!), entry.Artifact.Class,
                Fingerprint(entry.Path!)));
        }

        return new DisposalAuthorization(plan.ScopeRoot, removals);
    }

    /// <summary>Existence-and-content identity of the authorized state (R12 R21 applied to disposal).</summary>
    public static string Fingerprint(string path)
    {
        // A directory is identified by its sorted immediate child names only, so changes to child
        // contents or deeper levels leave its fingerprint unchanged.
        if (Directory.Exists(path))
        {
            // Ordinal ordering keeps the hash independent of enumeration order and culture, so an
            // unchanged directory yields the same fingerprint every time.
            var children = Directory.GetFileSystemEntries(path).Order(StringComparer.Ordinal);
            return "dir:" + Convert.ToHexString(
                SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\n', children))));
        }

        // A missing path yields "absent", so an artifact that was absent when authorized still
        // matches while it stays absent.
        if (!File.Exists(path))
        {
            return "absent";
        }

        try
        {
            var info = new FileInfo(path);
            // A file is identified by its length and its last write time in UTC, not by hashing
            // its bytes; the round-trip "O" format keeps sub-second precision.
            return $"file:{info.Length}:{info.LastWriteTimeUtc:O}";
        }
        catch (IOException)
        {
            // An I/O failure yields "unreadable", which matches only another "unreadable" reading.
            return "unreadable";
        }
    }

    public static bool IsWithin(string root, string candidate)
    {
        // Trimming a trailing separator keeps the root from ending in a doubled separator when one
        // is appended below, while a bare drive root keeps its separator.
        var fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        var fullCandidate = Path.GetFullPath(candidate);
        // The root itself counts as within; the appended separator stops a sibling such as "app2"
        // from matching the root "app". Comparison ignores case on every platform.
        return fullCandidate.Equals(fullRoot, StringComparison.OrdinalIgnoreCase)
               || fullCandidate.StartsWith(fullRoot + Path.DirectorySeparatorChar,
                   StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>Execution of an authorization. Stale authorization backs out (R12 R21 applied).</summary>
public static class DisposalExecutor
{
    /// <remarks>
    /// R10-041.7: a failure removes nothing else. R10-042.3: container ownership — a container
    /// whose members were not themselves authorized is refused whole; encountering an
    /// unauthorized member during container removal is grounds to stop, not to continue.
    /// </remarks>
    public static IReadOnlyList<DisposalResult> Execute(DisposalPlan plan, DisposalAuthorization authorization)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(authorization);

        List<DisposalResult> results = [];
        if (plan.TransitionInFlight)
        {
            results.Add(new DisposalResult(null, DisposalResultKind.RefusedBeforeMutation,
                "A transition is in flight; disposal is refused in whole before any mutation."));
            return results;
        }

        // ToDictionary throws on duplicate paths, and keys compare without regard to case, so two
        // removals that differ only in case make the whole execution fail before anything is
        // removed.
        var authorized = authorization.Removals.ToDictionary(r => r.Path, StringComparer.OrdinalIgnoreCase);
        foreach (var entry in plan.Entries)
        {
            // A PreservedByRefusal category is reported as ambiguous, and every other category is
            // reported as a refusal, because the category tells why the artifact was not
            // permitted.
            if (entry.Disposition.Kind is not TransitionDispositionKind.Permitted)
            {
                results.Add(new DisposalResult(entry.Path,
                    entry.Category is DisposalCategory.PreservedByRefusal
                        ? DisposalResultKind.PreservedBecauseUnknownOrRefused
                        : DisposalResultKind.PreservedByRule,
                    entry.Disposition.Explanation));
                continue;
            }

            // Entries are looked up by full path, which matches the normalization applied when the
            // authorization was built.
            if (entry.Path is null || !authorized.TryGetValue(Path.GetFullPath(entry.Path), out var removal))
            {
                results.Add(new DisposalResult(entry.Path, DisposalResultKind.RefusedBeforeMutation,
                    "The artifact is not present in the authorization; execution removes only what was authorized."));
                continue;
            }

            // Scope is checked again against the authorization's own root, so a removal list
            // carried into execution cannot reach beyond that root.
            if (!DisposalPlanner.IsWithin(authorization.ScopeRoot, removal.Path))
            {
                results.Add(new DisposalResult(removal.Path, DisposalResultKind.RefusedBeforeMutation,
                    "The artifact lies outside the authorized installation scope."));
                continue;
            }

            // A container's child names change as its authorized members are removed earlier in
            // plan order; any child not covered by the authorization still blocks it in Remove.
            var currentFingerprint = DisposalPlanner.Fingerprint(removal.Path);
            if (currentFingerprint != removal.Fingerprint
                && !(currentFingerprint.StartsWith("dir:", StringComparison.Ordinal)
                     && removal.Fingerprint.StartsWith("dir:", StringComparison.Ordinal)))
            {
                results.Add(new DisposalResult(removal.Path, DisposalResultKind.RefusedBeforeMutation,
                    "The artifact is not in the state it was authorized in; a stale authorization is not permission."));
                continue;
            }

            // Execution follows plan order; a failure on one entry does not stop later entries,
            // and each gets its own result.
            results.Add(Remove(removal, authorized));
        }

        return results;
    }

    private static DisposalResult Remove(AuthorizedRemoval removal, Dictionary<string, AuthorizedRemoval> authorized)
    {
        try
        {
            if (Directory.Exists(removal.Path))
            {
                // Only immediate children are checked, and a child counts only when it appears in
                // the authorization, so any unlisted child blocks the container.
                var unauthorizedMembers = Directory.GetFileSystemEntries(removal.Path)
                    .Where(child => !authorized.ContainsKey(Path.GetFullPath(child)))
                    .ToList();
                if (unauthorizedMembers.Count > 0)
                {
                    return new DisposalResult(removal.Path, DisposalResultKind.RefusedBeforeMutation,
                        $"The container holds {unauthorizedMembers.Count} artifact(s) that no authorization covers; container ownership does not confer member disposition.");
                }

                // A non-recursive delete throws on a non-empty directory, so a container is
                // removed only after its authorized members have already been removed earlier in
                // plan order.
                Directory.Delete(removal.Path, recursive: false);
                return new DisposalResult(removal.Path, DisposalResultKind.RemovedAsAuthorized, "container removed");
            }

            if (!File.Exists(removal.Path))
            {
                // A file that vanished after its fingerprint check is reported as removed, because
                // the authorized outcome already holds.
                return new DisposalResult(removal.Path, DisposalResultKind.RemovedAsAuthorized, "already absent");
            }

            File.Delete(removal.Path);
            return new DisposalResult(removal.Path, DisposalResultKind.RemovedAsAuthorized, "removed");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return new DisposalResult(removal.Path, DisposalResultKind.FailedToRemove,
                exception.GetType().Name + ": removal failed and nothing else is attempted on its behalf");
        }
    }
}
