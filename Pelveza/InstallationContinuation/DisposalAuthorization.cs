using Pelveza.InstallationModel;
using Pelveza.ProvenanceStore;

namespace Pelveza.InstallationContinuation;

/// <summary>One candidate for disposal: an observed artifact, the category it
/// proposes to satisfy, the transition disposition over that category, and its
/// path when it resolves under the scope. The part of the plan that constitutes
/// deletion authority is restricted to entries the authority permitted and that
/// carry a path; the rest are context the plan carries for the evidence it
/// asserts and is produced alongside.</summary>
public sealed record DisposalPlanEntry(
    ObservedArtifact Artifact,
    DisposalCategory Category,
    TransitionDisposition Disposition,
    string? Path);

/// <summary>The disposal plan Installerr assembles from the phase's
/// classification before a delete phase runs.</summary>
public sealed record DisposalPlan(
    string ScopeRoot,
    IReadOnlyList<DisposalPlanEntry> Entries,
    bool TransitionInFlight = false)
{
    /// <summary>The entries that constitute deletion authority: only
    /// permitted entries with a resolved path under the scope. Others
    /// are carried for the plan's evidence but never become an
    /// AuthorizedRemoval.</summary>
    public IReadOnlyList<DisposalPlanEntry> Disposable =>
        Entries.Where(e => e.Disposition.Kind == TransitionDispositionKind.Permitted
                        && e.Path is not null).ToList();
}

/// <summary>The deletion capability issued for one disposal plan: each removal
/// names an artifact the owner observed, by path, class, and content.</summary>
public sealed record DisposalAuthorization(
    string ScopeRoot,
    IReadOnlyList<AuthorizedRemoval> Removals);

/// <summary>One artifact the owner directed Installerr to remove. The fingerprint
/// binds the removal to the current content this run; K112 refuses when the file
/// has changed since it was observed.</summary>
public sealed record AuthorizedRemoval(
    string Path,
    ArtifactClass Class,
    string Fingerprint);

/// <summary>The per-artifact outcome Installerr reports back to the owner.</summary>
public sealed record DisposalResult(
    string Path,
    DisposalResultKind Kind,
    string Detail);
