/*
 * Represents a binding attempt's outcome as a fixed status string plus an optional reason, created
 * only through four factory methods.
 */
namespace Pelveza.Contracts;

/// <summary>
/// binding result. Purely structured data.
/// </summary>
public sealed record EstablishBindingResponse(string Status, string Reason)
{
    /// <summary>
    /// Established and AlreadyEstablished pass null as Reason, so check Status before reading
    /// Reason.
    /// </summary>
    public static EstablishBindingResponse Established() => new("Established", null);
    public static EstablishBindingResponse AlreadyEstablished() => new("AlreadyEstablished", null);
    public static EstablishBindingResponse Refused(string reason) => new("Refused", reason);
    public static EstablishBindingResponse Failed(string reason) => new("Failed", reason);
}
