using Pelveza.Kernel;
using Pelveza.Persistence;
using Pelveza.PrincipalCore;

namespace Pelveza.PrincipalAdministration;

/// <summary>
/// The <em>Establish Principal</em> effect (ADR-011 D8 addendum, ADR-012 D3 addendum) — one event to the Recovery
/// stream (<c>principal.established.v1</c>): the granted terminal is the apply of it. The §9.6 credentialed-outcome
/// contract is absent — per ADR-014 PA-3 the enrollment rides the Establish act in the caller's transaction and
/// does <em>not</em> enter the package effect's set (the pre-mint exception).
/// </summary>
public sealed record EstablishPrincipalEffect(Principal Principal) : StateEffect;

/// <summary>
/// The <em>Suspend / Restore / Retire Principal</em> effect (ADR-011 D8 addendum, ADR-012 D3 addendum) — one event,
/// the recorded prior version as <c>ExpectedVersion</c>, exactly-one in both orderings (ADR-010 D3); the granted
/// terminal is the apply of it.
/// </summary>
public sealed record SupersedePrincipalRecognitionEffect(Principal Principal, VersionToken ExpectedVersion)
    : StateEffect;
