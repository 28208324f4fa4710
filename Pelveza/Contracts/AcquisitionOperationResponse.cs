/*
 * Describes the outcome of an acquisition order operation as a status with an optional order id,
 * version and message, created through static factory methods. Only Accepted fills OrderId and
 * Version; every other factory leaves both null and fills Message instead.
 */
namespace Pelveza.Contracts;

public sealed record AcquisitionOperationResponse(
    OperationStatus Status,
    Guid? OrderId = null,
    long? Version = null,
    string? Message = null)
{
    public static AcquisitionOperationResponse Accepted(Guid id, long version) =>
        new(OperationStatus.Accepted, id, version);

    public static AcquisitionOperationResponse IdentityUnknown() =>
        new(OperationStatus.IdentityUnknown,
            Message: "The acting principal identity is not recognized.");

    /// <summary>
    /// A null reason falls back to the default text, so this status always carries a message even
    /// though the parameter is declared non-nullable.
    /// </summary>
    public static AcquisitionOperationResponse Unauthorized(string reason) =>
        new(OperationStatus.Unauthorized, Message: reason ?? "Not authorized to perform this operation.");

    /// <summary>
    /// The message is passed through as given, with no fallback for null, unlike Unauthorized and
    /// Failed.
    /// </summary>
    public static AcquisitionOperationResponse Invalid(string message) =>
        new(OperationStatus.InvalidRequest, Message: message);

    public static AcquisitionOperationResponse NotFound() =>
        new(OperationStatus.NotFound, Message: "The acquisition order was not found.");

    /// <summary>
    /// This shares the DuplicateCode status with DuplicateBarcode, so only Message tells the two
    /// cases apart.
    /// </summary>
    public static AcquisitionOperationResponse DuplicateReference() =>
        new(OperationStatus.DuplicateCode, Message: "An order with this reference already exists.");

    public static AcquisitionOperationResponse DuplicateBarcode() =>
        new(OperationStatus.DuplicateCode,
            Message: "One of these barcodes is already in use. Nothing was received.");

    public static AcquisitionOperationResponse ConcurrencyConflict() =>
        new(OperationStatus.ConcurrencyConflict,
            Message: "The order was changed by someone else. Reload and try again.");

    public static AcquisitionOperationResponse Failed(string message) =>
        new(OperationStatus.Failed, Message: message ?? "The operation could not be accepted.");
}
