using Pelveza.Kernel;
using Pelveza.PrincipalCore;

namespace Pelveza.Authorization;

/// <summary>
/// The Authorization Service: an act is allowed only for an Active principal, and only when one
/// of the authority sources holds it. Each source is evaluated on its own; none widens another.
/// </summary>
public sealed class PolicyAuthorizationService : IAuthorizationService
{
    private readonly IReadOnlyList<IAuthoritySource> _sources;

    /// <summary>The sources are asked in the order given, the first that holds the act decides.</summary>
    public PolicyAuthorizationService(IEnumerable<IAuthoritySource> sources) => _sources = sources.ToList();

    public AuthorizationDecision Authorize(Principal principal, OperationName act, string? instance = null)
    {
        // A suspended or retired principal holds nothing, whatever its assignments say.
        if (principal.Recognition != PrincipalRecognition.Active)
        {
            return AuthorizationDecision.Deny(
                $"The principal is {principal.Recognition}, not Active; it may perform no act.");
        }

        return _sources.Any(s => s.Holds(principal, act, instance))
            ? AuthorizationDecision.Allow()
            : AuthorizationDecision.Deny($"The principal holds no authority for '{act.Value}'"
                + (instance is null ? "." : $" on '{instance}'."));
    }
}

/// <summary>
/// Authority held by standing assignment: an unscoped assignment holds the act everywhere, a
/// scoped one only for the instance it names. Constitutive acts are never held this way.
/// </summary>
public sealed class StandingAssignmentAuthority : IAuthoritySource
{
    private readonly IStandingAuthoritySource _assignments;

    public StandingAssignmentAuthority(IStandingAuthoritySource assignments) => _assignments = assignments;

    public bool Holds(Principal principal, OperationName act, string? instance)
        => act != ConstitutiveActs.RecoverInstitutionalAdministration
           && _assignments.For(principal.Id).Any(a => a.Act == act && (a.Scope is null || a.Scope == instance));
}

/// <summary>
/// The single evaluator of constitutive acts: it holds the constitutive act for the principal that
/// holds it constitutively, and nothing else for anyone.
/// </summary>
public sealed class ConstitutiveAuthority : IAuthoritySource
{
    private readonly IConstitutiveAuthoritySource _constitutive;

    public ConstitutiveAuthority(IConstitutiveAuthoritySource constitutive) => _constitutive = constitutive;

    public bool Holds(Principal principal, OperationName act, string? instance)
        => act == ConstitutiveActs.RecoverInstitutionalAdministration
           && _constitutive.HoldsConstitutively(principal.Id, act);
}
