namespace Pelveza.Contracts;

/// <summary>
/// Wire read model: the resolved (default, overridable) circulation policy the server applies when
/// issuing loans. Advisory for the UI — the server enforces it authoritatively at issue.
/// </summary>
public sealed record EffectiveCirculationPolicyView(int LoanPeriodDays);
