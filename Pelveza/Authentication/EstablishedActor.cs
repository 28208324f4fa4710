using Pelveza.PrincipalCore;

namespace Pelveza.Authentication;

// A Principal that established something (ADR-016, ATS-14, ATS-17).
//
// THIS IS NOT A GRANT-BEARING ACTOR, and that is the whole point of the type. "Establishes" and
// "receives authority" must not collapse into one noun: a development context carries an
// establishment and no grant.
//
// `internal` is what DOES the work: a `public` constructor here would let anything that
// references this assembly mint one — which would make the prohibition a comment rather than a fact.
public sealed record EstablishedActor
{
    /// <summary>
    /// Only code in this assembly, such as DevelopmentToleranceContext.Actor, can create one.
    /// </summary>
    internal EstablishedActor(PrincipalId principal) => Principal = principal;

    public PrincipalId Principal { get; }

    public override string ToString() => Principal.ToString();
}
