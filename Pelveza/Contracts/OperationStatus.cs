namespace Pelveza.Contracts;

/// <summary>
/// Accepted is the zero value, so an unset status reads as Accepted.
/// </summary>
public enum OperationStatus
{
    Accepted,
    /// <summary>The acting principal is not recognised: "we don't know you".</summary>
    IdentityUnknown,
    /// <summary>The identity is known but the ability was not held: "you can't, and here is why".</summary>
    Unauthorized,
    InvalidRequest,
    NotFound,
    ConcurrencyConflict,
    Failed
}
