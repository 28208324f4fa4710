/*
 * Defines the outcome of registering a circulation relationship as a Status string plus an
 * optional Reason. Each static factory fixes one Status spelling in a single place, so callers
 * compare against these exact strings rather than retyping them.
 */
namespace Pelveza.Contracts;

/// <summary>
/// Closed, bounded completion result of circulation relationship
/// registration.
/// </summary>
public sealed record CirculationRelationshipResponse(
    string Status,
    string? Reason = null)
{
    /// <summary>
    /// Acceptance is the only outcome here built with an explicit null Reason.
    /// </summary>
    public static CirculationRelationshipResponse Accepted() =>
        new(Status: "Accepted", Reason: null);

    /// <summary>
    /// A null reason is replaced by a fixed default message, so an Unauthorized result built here
    /// always carries text.
    /// </summary>
    public static CirculationRelationshipResponse Unauthorized(string? reason) =>
        new(Status: "Unauthorized", Reason: reason ?? "Not authorized to perform this operation.");

    public static CirculationRelationshipResponse Invalid(string reason) =>
        new(Status: "Invalid", Reason: reason);

    public static CirculationRelationshipResponse NotFound(string reason) =>
        new(Status: "NotFound", Reason: reason);

    public static CirculationRelationshipResponse RelationshipConflict(string reason) =>
        new(Status: "RelationshipConflict", Reason: reason);

    public static CirculationRelationshipResponse Refused(string reason) =>
        new(Status: "Refused", Reason: reason);

    public static CirculationRelationshipResponse Failed(string reason) =>
        new(Status: "Failed", Reason: reason);
}
