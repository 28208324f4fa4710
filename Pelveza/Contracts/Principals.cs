namespace Pelveza.Contracts;

/// <summary>A request to return a retired principal to active service.</summary>
/// <param name="SubjectPrincipalId">The retired principal to restore.</param>
/// <param name="ExpectedVersion">The principal's version as last seen; a stale replay is a conflict, not a silent edit.</param>
public sealed record RestorePrincipalRequest(Guid SubjectPrincipalId, long ExpectedVersion);

/// <summary>A request to retire a principal from future collaboration.</summary>
/// <param name="SubjectPrincipalId">The principal to retire.</param>
/// <param name="ExpectedVersion">The principal's version as last seen; a stale replay is a conflict, not a silent edit.</param>
public sealed record RetirePrincipalRequest(Guid SubjectPrincipalId, long ExpectedVersion);

/// <summary>The outcome of a principal restore or retire request.</summary>
/// <param name="Status">What happened: Accepted, Unauthorized, Invalid, NotFound, ConcurrencyConflict, or Failed.</param>
/// <param name="PrincipalId">The resulting principal's id, when the change was recognized.</param>
/// <param name="Recognition">What the successful response recognized (the event's semantic class), never an implementation detail.</param>
/// <param name="Version">The resulting principal row version, when meaningful.</param>
/// <param name="Reason">A determinate reason, for example why an unauthorized or invalid request was rejected.</param>
public sealed record PrincipalLifecycleResponse(
    string Status, Guid? PrincipalId, string? Recognition, long? Version, string? Reason)
{
    /// <summary>
    /// Only this factory sets PrincipalId, Recognition and Version; every other outcome leaves all
    /// three null. The Status strings are the values the Status parameter documents, so keep them
    /// identical.
    /// </summary>
    public static PrincipalLifecycleResponse Accepted(Guid id, string recognition, long version) =>
        new("Accepted", id, recognition, version, null);

    /// <summary>
    /// A null reason falls back to a generic message, so an Unauthorized response always carries a
    /// Reason; Invalid and Failed pass theirs through unchanged.
    /// </summary>
    public static PrincipalLifecycleResponse Unauthorized(string reason) =>
        new("Unauthorized", null, null, null, reason ?? "Not authorized to perform this operation.");

    public static PrincipalLifecycleResponse Invalid(string reason) =>
        new("Invalid", null, null, null, reason);

    public static PrincipalLifecycleResponse NotFound() =>
        new("NotFound", null, null, null, "The principal was not found.");

    /// <summary>
    /// The fixed wording asks the caller to reload because the ExpectedVersion it sent no longer
    /// matches.
    /// </summary>
    public static PrincipalLifecycleResponse ConcurrencyConflict() =>
        new("ConcurrencyConflict", null, null, null,
            "The principal was changed by someone else. Reload and try again.");

    public static PrincipalLifecycleResponse Failed(string reason) =>
        new("Failed", null, null, null, reason);
}
