namespace Pelveza.Contracts;

/// <summary>
/// Retire a Resource. Identifies what to act on and the version the caller last saw, for the
/// optimistic-concurrency guard.
/// </summary>
public sealed record RetireResourceRequest(Guid ResourceId, long ExpectedVersion);

/// <summary>The result of asking for an operation.</summary>
public sealed record ResourceOperationResponse(
    OperationStatus Status,
    Guid? ResourceId,
    long? Version,
    string? Message)
{
    /// <summary>
    /// This is the only outcome that carries an id and version; every other factory leaves both
    /// null.
    /// </summary>
    public static ResourceOperationResponse Accepted(Guid id, long version) =>
        new(OperationStatus.Accepted, id, version, null);

    /// <summary>The acting principal is not recognised. Distinct from <see cref="Unauthorized"/>.</summary>
    public static ResourceOperationResponse IdentityUnknown() =>
        new(OperationStatus.IdentityUnknown, null, null, "The acting principal identity is not recognized.");

    /// <summary>The identity is recognised but the ability was not held.</summary>
    public static ResourceOperationResponse Unauthorized(string reason) =>
        new(OperationStatus.Unauthorized, null, null, reason ?? "Not authorized to perform this operation.");

    /// <summary>
    /// The message is passed through as given, with no fallback text.
    /// </summary>
    public static ResourceOperationResponse Invalid(string message) =>
        new(OperationStatus.InvalidRequest, null, null, message);

    public static ResourceOperationResponse NotFound() =>
        new(OperationStatus.NotFound, null, null, "The resource was not found.");

    public static ResourceOperationResponse ConcurrencyConflict() =>
        new(OperationStatus.ConcurrencyConflict, null, null, "The resource was changed by someone else. Reload and try again.");

    /// <summary>
    /// A null message falls back to fixed text, as Unauthorized does.
    /// </summary>
    public static ResourceOperationResponse Failed(string message) =>
        new(OperationStatus.Failed, null, null, message ?? "The operation could not be accepted.");
}

/// <summary>A Resource as the catalogue shows it: the title, whose it is, and where it stands.</summary>
public sealed record ResourceView(Guid Id, string Title, string? Author, string Status, long Version)
{
    /// <summary>
    /// Only a null Author is left out: Title "T" with Author "A" gives "T by A", and with Author
    /// null gives "T".
    /// </summary>
    public override string ToString() => Author is null ? Title : $"{Title} by {Author}";
}
