namespace Pelveza.Contracts;

/// <summary>Create one new, unguarded standing authority for an existing user.</summary>
/// <param name="SubjectPrincipalId">The user identifier whose principal the authority is granted to.</param>
/// <param name="Act">The canonical act identifier being granted.</param>
/// <param name="Scope">The canonical scope identifier, or <see langword="null"/> for an act with no scope (eg. <c>config.roles.author</c>).</param>
public sealed record AssignStandingAuthorityRequest(Guid SubjectPrincipalId, string Act, string? Scope);

/// <summary>Soft-revoke an unguarded standing authority by its natural key.</summary>
/// <param name="SubjectPrincipalId">The user identifier whose principal holds the authority.</param>
/// <param name="Act">The canonical act identifier being revoked.</param>
/// <param name="Scope">The canonical scope identifier, or <see langword="null"/> for an act with no scope.</param>
public sealed record RevokeStandingAuthorityRequest(Guid SubjectPrincipalId, string Act, string? Scope);

/// <summary>Self-assign one unguarded standing authority to one's own logged-in principal.</summary>
/// <param name="Act">The canonical act identifier being granted.</param>
/// <param name="Scope">The canonical scope identifier, or <see langword="null"/> for an act with no scope (eg. <c>config.roles.author</c>).</param>
public sealed record SelfAssignStandingAuthorityRequest(string Act, string? Scope);

/// <summary>An unguarded standing authority as the authoring surface presents it.</summary>
/// <param name="Act">The canonical act identifier being granted.</param>
/// <param name="Scope">The canonical scope identifier, or <see langword="null"/> for an act with no scope.</param>
/// <param name="ScopeIsInert">Whether the scope has no meaning for this act.</param>
public sealed record StandingAuthorityView(string Act, string? Scope, bool ScopeIsInert)
{
    /// <summary>The act, followed by its scope when it has one.</summary>
    public override string ToString() => Scope != null ? Act + " for " + Scope : Act;
}

/// <summary>One canonical act the authoring surface may offer as grantable standing authority, with the shipped module that protects it.</summary>
/// <param name="Act">The canonical act identifier.</param>
/// <param name="Module">The shipped module that protects this act.</param>
public sealed record ProtectedActView(string Act, string Module);
