/*
 * Defines the fixed OperationName values for location actions, each a dotted string prefixed with
 * Location and shared as a static readonly field.
 */
using Pelveza.Kernel;

namespace Pelveza.DomainCore;

public static class LocationActs
{
    public static readonly OperationName Create     = new("Location.Create");
    public static readonly OperationName Update     = new("Location.Update");
    public static readonly OperationName Deactivate = new("Location.Deactivate");
    public static readonly OperationName Read       = new("Location.Read");
    public static readonly OperationName History    = new("Location.History");
}
