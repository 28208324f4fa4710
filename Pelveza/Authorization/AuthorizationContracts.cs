using Pelveza.Kernel;
using Pelveza.Persistence;
using Pelveza.PrincipalCore;

namespace Pelveza.Authorization;

/// <summary>Whether an act is allowed; a refusal says why.</summary>
public sealed record AuthorizationDecision(bool Allowed, string? Reason)
{
    public static AuthorizationDecision Allow() => new(true, null);
    public static AuthorizationDecision Deny(string reason) => new(false, reason);
}

/// <summary>Decides whether a principal may perform an act, optionally on one instance.</summary>
public interface IAuthorizationService
{
    AuthorizationDecision Authorize(Principal principal, OperationName act, string? instance = null);
}

/// <summary>Thrown by a read that the acting principal is not authorized to perform.</summary>
public sealed class AuthorizationDeniedException(OperationName act) : Exception($"Not authorized: {act.Value}")
{
    public OperationName Act { get; } = act;
}

/// <summary>The protected acts over which standing authority may be assigned.</summary>
public interface IProtectedActCatalog
{
    bool Contains(OperationName act);
    IReadOnlyList<OperationName> All();
}

/// <summary>A standing assignment: the principal holds the act, everywhere or only on <paramref name="Scope"/>.</summary>
public sealed record StandingAssignment(PrincipalId Principal, OperationName Act, string? Scope);

/// <summary>Lists a principal's standing assignments for administration.</summary>
public interface IStandingAssignmentRegistry
{
    Task<IReadOnlyList<StandingAssignment>> ListForAsync(PrincipalId principal, CancellationToken ct = default);
}

/// <summary>The standing assignments that authorization evaluates.</summary>
public interface IStandingAuthoritySource
{
    IReadOnlyList<StandingAssignment> For(PrincipalId principal);
}

/// <summary>Whether a principal holds an act constitutively (the recovery principal's one act).</summary>
public interface IConstitutiveAuthoritySource
{
    bool HoldsConstitutively(PrincipalId principal, OperationName act);
}

/// <summary>One source of authority; the policy asks each in turn whether it holds the act.</summary>
public interface IAuthoritySource
{
    bool Holds(Principal principal, OperationName act, string? instance);
}

public static class AuthorizationPolicyActs
{
    public static readonly OperationName Read   = new("AuthorizationPolicy.Read");
    public static readonly OperationName Assign = new("AuthorizationPolicy.Assign");
    public static readonly OperationName Revoke = new("AuthorizationPolicy.Revoke");
}

/// <summary>Constitutive acts: held by constitution, never assigned, so not in the catalog.</summary>
public static class ConstitutiveActs
{
    public static readonly OperationName RecoverInstitutionalAdministration = new("Constitutive.RecoverInstitutionalAdministration");
}

public sealed record AssignStandingAuthorityEffect(Guid PrincipalId, string Act, string? Scope) : StateEffect;

public sealed record RevokeStandingAuthorityEffect(Guid PrincipalId, string Act, string? Scope) : StateEffect;
