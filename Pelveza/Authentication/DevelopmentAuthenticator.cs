using Pelveza.PrincipalCore;

namespace Pelveza.Authentication;

// Establishes the ONE fallback context in development, or nothing (ADR-009, ADR-016).
//
// Why this is the referenced principal and not whoever resolves:
// development is ONE operator using the tool without ceremony, and resolving to a Principal that
// is not the bound one would let a fallback act as some other principal. Establishing the
// configured reference is what keeps the fallback a person.
//
// The three conditions are what make it a BACKSTOP and not a second door.
public sealed class DevelopmentAuthenticator(
    PrincipalId configuredPrincipal,
    IPrincipalDirectory directory) : IDevelopmentTolerance
{
    /// <summary>
    /// Returns null rather than throwing whenever any condition fails, so a caller treats null as
    /// "no fallback" and never as an error.
    /// </summary>
    public DevelopmentToleranceContext? Establish(AuthenticationAttempt attempt)
    {
        // 1. Read the physical condition, never a declaration.
        if (!attempt.Conditions.IsLoopback) return null;
        // 2. No person is named. A named attempt that fails has already been refused;
        //    silently becoming the operator here would be the weakening.
        if (attempt.Selector is not null) return null;
        // 3. The configured reference must exist and be ordinary. If it does not resolve or
        //    is not ordinary, there is no fallback.
        var resolved = directory.Resolve(configuredPrincipal);
        // An unresolved principal and a resolved but non-Active one refuse alike, so a
        // configured reference that is suspended or special cannot be the fallback.
        if (resolved is null || resolved.Recognition != PrincipalRecognition.Active)
            return null;

        // The configured id is used, not the resolved record's, so the context names exactly the
        // bound principal.
        return new DevelopmentToleranceContext(configuredPrincipal);
    }
}

// A tolerance context proves tolerance and NOTHING else (ADR-016). This type is what makes the
// prohibition structural: it has no grant projection and exposes no way to assign or issue a grant.
public sealed record DevelopmentToleranceContext(PrincipalId Principal)
{
    // The only thing it can become — and `EstablishedActor` is not grant-bearing.
    public EstablishedActor Actor => new(Principal);
}
