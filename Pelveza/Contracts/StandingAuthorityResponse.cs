/*
 * Immutable response record whose static factories set a fixed Status string and fill only the
 * fields that outcome uses, leaving the others null.
 */
namespace Pelveza.Contracts;

public sealed record StandingAuthorityResponse(
    string Status,
    Guid? SubjectPrincipalId,
    string? Act,
    string? Scope,
    string? Reason)
{
    public static StandingAuthorityResponse Accepted(Guid subjectId, string act, string scope) =>
        new("Accepted", subjectId, act, scope, null);

    /// <summary>
    /// A null reason falls back to a default message, so Reason is never null for this status.
    /// </summary>
    public static StandingAuthorityResponse Unauthorized(string? reason) =>
        new("Unauthorized", null, null, null, reason ?? "Not authorized to perform this operation.");

    public static StandingAuthorityResponse Invalid(string reason) =>
        new("Invalid", null, null, null, reason);

    public static StandingAuthorityResponse NotFound() =>
        new("NotFound", null, null, null, "The subject principal was not found.");

    public static StandingAuthorityResponse Failed(string reason) =>
        new("Failed", null, null, null, reason);
}
