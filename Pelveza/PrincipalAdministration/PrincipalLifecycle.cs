using Pelveza.Kernel;
using Pelveza.PrincipalCore;

namespace Pelveza.PrincipalAdministration;

/// <summary>The principal's lifecycle together with its version <em>and whether it is the Recovery System Principal</em>
/// (the constitutive-Active constant, ADR-012 D2, PA-6, ADR-022).</summary>
public sealed record PrincipalLifecycleSubject(Principal Principal, VersionToken Version, bool IsConstitutiveRecovery);

/// <summary>
/// The <em>load and evaluate</em> seam over a principal's recorded event tape (ADR-012 D3 architecture) — an
/// <em>active</em> seam: a command queries it for the subject whose typed <see cref="Principal"/> the decision
/// function consumes. The Recovery System Principal is not in the event tape (AR7), so a lifecycle command against
/// it projects a constitutive-Active subject and its lifecycle transitions fail cleanly (PA-6).
/// </summary>
public interface IPrincipalLifecycleSubjects
{
    /// <summary>
    /// Returns a subject, not a nullable, so how an unknown id is handled is left to the
    /// implementation.
    /// </summary>
    Task<PrincipalLifecycleSubject> FindAsync(PrincipalId id, CancellationToken ct = default);
}

/// <summary>
/// The <em>composition surface</em> over the same tape (the Principal Surface Composition Seam, the
/// passive counterpart to <see cref="IPrincipalLifecycleSubjects"/>), listing the lifecycle subjects.
/// </summary>
public interface IPrincipalRegistry
{
    Task<IReadOnlyList<PrincipalLifecycleSubject>> ListAsync(
        string? search = null, CancellationToken ct = default);
}

/// <summary>
/// The pure <em>Suspend / Restore / Retire Principal</em> decisions (ADR-014 PA-6, PA-14) — the lifecycle graph is
/// total and explicit (Active↔Suspended→Retired), so an invalid transition is a non-throwing failure; the capability
/// and the inhabitation block (PA-14, enforced by the command's guard-sets) are the caller's gates.
/// </summary>
public static class PrincipalLifecycle
{
    public static Result<Principal> Suspend(PrincipalLifecycleSubject subject) =>
        TransitionTo(subject, PrincipalRecognition.Suspended);

    public static Result<Principal> Restore(PrincipalLifecycleSubject subject) =>
        TransitionTo(subject, PrincipalRecognition.Active);

    public static Result<Principal> Retire(PrincipalLifecycleSubject subject) =>
        TransitionTo(subject, PrincipalRecognition.Retired);

    /// <summary>
    /// The table is the whole graph: anything not listed fails, including self-transitions and
    /// every move out of Retired, which makes Retired terminal.
    /// </summary>
    private static readonly (PrincipalRecognition From, PrincipalRecognition To)[] ValidTransitions =
    [
        (PrincipalRecognition.Active, PrincipalRecognition.Suspended),
        (PrincipalRecognition.Active, PrincipalRecognition.Retired),
        (PrincipalRecognition.Suspended, PrincipalRecognition.Active),
        (PrincipalRecognition.Suspended, PrincipalRecognition.Retired),
    ];

    private static Result<Principal> TransitionTo(PrincipalLifecycleSubject subject, PrincipalRecognition to)
    {
        var from = subject.Principal.Recognition;
        // Checked before the table, so even Active → Suspended, a listed move, fails for the
        // Recovery principal, and it gets the Recovery error rather than an invalid-transition
        // one.
        if (subject.IsConstitutiveRecovery)
            return Result.Failure<Principal>(PrincipalAdministrationErrors.RecoveryShallNotTransition);
        if (!ValidTransitions.Contains((from, to)))
            return Result.Failure<Principal>(PrincipalAdministrationErrors.InvalidTransition(from, to));
        // Only Recognition changes; id, category and name carry over through the record copy. The
        // version is not advanced here; the effect carries the prior version as ExpectedVersion.
        return Result.Success(subject.Principal with { Recognition = to });
    }
}
