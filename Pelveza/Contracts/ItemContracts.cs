namespace Pelveza.Contracts;

/// <summary>Requests a concurrency-checked withdrawal of an item.</summary>
public sealed record WithdrawItemRequest(System.Guid ItemId, long ExpectedVersion);

/// <summary>Requests a concurrency-checked Loaned-to-Missing transition.</summary>
public sealed record MarkItemMissingRequest(System.Guid ItemId, long ExpectedVersion);

/// <summary>Requests a concurrency-checked transition that undoes a Missing state.</summary>
public sealed record MarkItemFoundRequest(System.Guid ItemId, long ExpectedVersion);

/// <summary>Requests a concurrency-checked write-off of an item.</summary>
public sealed record WriteOffItemRequest(System.Guid ItemId, long ExpectedVersion);

/// <summary>
/// The operation response contract. <see cref="Accepted"/> carries the item id and new version;
/// the other outcomes carry a message only.
/// </summary>
public sealed record ItemOperationResponse(
    OperationStatus Status,
    System.Guid? ItemId = null,
    long? Version = null,
    string? Message = null)
{
    /// <summary>
    /// This is the only factory that sets ItemId and Version. Message stays null, so success is
    /// read from Status.
    /// </summary>
    public static ItemOperationResponse Accepted(System.Guid id, long version) => new(OperationStatus.Accepted, id, version);

    public static ItemOperationResponse IdentityUnknown() => new(OperationStatus.IdentityUnknown, Message: "The acting principal identity is not recognized.");

    /// <summary>
    /// A null reason is replaced by the default text, so this outcome always carries a message even
    /// though the parameter is declared non-nullable.
    /// </summary>
    public static ItemOperationResponse Unauthorized(string reason) => new(OperationStatus.Unauthorized, Message: reason ?? "Not authorized to perform this operation.");

    /// <summary>
    /// There is no fallback here, so a null message stays null.
    /// </summary>
    public static ItemOperationResponse Invalid(string message) => new(OperationStatus.InvalidRequest, Message: message);

    public static ItemOperationResponse NotFound() => new(OperationStatus.NotFound, Message: "The item was not found.");

    public static ItemOperationResponse DuplicateBarcode() => new(OperationStatus.DuplicateCode, Message: "An item with this barcode already exists.");

    public static ItemOperationResponse ConcurrencyConflict() => new(OperationStatus.ConcurrencyConflict, Message: "The item was changed by someone else. Reload and try again.");

    /// <summary>
    /// Uses the same null fallback as Unauthorized, so Failed always has a message.
    /// </summary>
    public static ItemOperationResponse Failed(string message) => new(OperationStatus.Failed, Message: message ?? "The operation could not be accepted.");
}
