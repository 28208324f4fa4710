/*
 * Defines the location-creation outcome as an OperationStatus enum value, the new location's id,
 * and an optional Message. Each factory pairs one status with either a caller-supplied message or
 * a fixed default text. Only Accepted sets LocationId.
 */
namespace Pelveza.Contracts;

/// <summary>
/// Response envelope for location creation.
/// </summary>
public sealed record CreateLocationResponse(
    OperationStatus Status,
    Guid? LocationId = null,
    string? Message = null)
{
    /// <summary>
    /// This is the only factory that fills LocationId, and it is the only one whose Message is
    /// null.
    /// </summary>
    public static CreateLocationResponse Accepted(Guid locationId) =>
        new(
            Status: OperationStatus.Accepted,
            LocationId: locationId,
            Message: null);

    /// <summary>
    /// Takes no arguments, so every IdentityUnknown result built here carries the same fixed
    /// message.
    /// </summary>
    public static CreateLocationResponse IdentityUnknown() =>
        new(
            Status: OperationStatus.IdentityUnknown,
            LocationId: null,
            Message: "The acting principal identity is not recognized.");

    public static CreateLocationResponse Unauthorized(string? reason) =>
        new(
            Status: OperationStatus.Unauthorized,
            LocationId: null,
            Message: reason ?? "Not authorized to perform this operation.");

    public static CreateLocationResponse Invalid(string message) =>
        new(
            Status: OperationStatus.InvalidRequest,
            LocationId: null,
            Message: message);

    /// <summary>
    /// Parameterless, so the message does not say which code collided.
    /// </summary>
    public static CreateLocationResponse DuplicateCode() =>
        new(
            Status: OperationStatus.DuplicateCode,
            LocationId: null,
            Message: "A location with this code already exists.");

    public static CreateLocationResponse ConcurrencyConflict() =>
        new(
            Status: OperationStatus.ConcurrencyConflict,
            LocationId: null,
            Message: "The operation conflicted with a concurrent change.");

    /// <summary>
    /// Failed: the operation could not be accepted; no acceptance was
    /// produced. Falls back to a default message when none is given.
    /// </summary>
    public static CreateLocationResponse Failed(string? message) =>
        new(
            Status: OperationStatus.Failed,
            LocationId: null,
            Message: message ?? "The operation could not be accepted.");
}
