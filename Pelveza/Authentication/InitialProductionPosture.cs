using System;
using Pelveza.PrincipalCore;

namespace Pelveza.Authentication;

// Pelveza's initial-production authentication posture is itself SUPPLIED — by whatever constructs
// the host — and this class names the production-decided values so there is ONE canonical place to
// construct the decider and every host begins consistent.
//
// `Policy` requires Knowledge, and NOTHING ELSE, scoped to Human Principals.
//
// `Renewable` is false, so a long-running process must RE-AUTHENTICATE to extend —
// `MaximumContextLifetime` is then the operative bound.
public static class InitialProductionPosture
{
    /// <summary>
    /// A const is copied into referencing assemblies at compile time, so changing it requires
    /// recompiling those callers too.
    /// </summary>
    public const bool Renewable = false;

    // Bounds an established context's use; because the posture is not renewable, a context is used
    // for at most this term.
    public static readonly TimeSpan MaximumContextLifetime = TimeSpan.FromHours(8);

    /// <summary>
    /// Static property initializers run in textual order, but Policy and Composition are
    /// independent, so reordering them is harmless.
    /// </summary>
    public static AuthenticationPredicate Policy { get; } = AuthenticationPredicate
        .Require(EvidenceClass.Knowledge)
        .ScopedTo(PrincipalCategory.Human);

    /// <summary>
    /// Built with the same single class the policy requires, so this composition satisfies Policy;
    /// changing one without the other breaks that match.
    /// </summary>
    public static EvidenceClassSet Composition { get; } =
        EvidenceClassSet.Establish(PrincipalCategory.Human, EvidenceClass.Knowledge);
}
