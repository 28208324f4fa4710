/*
 * Defines the fixed OperationName values for resource actions, each a dotted string prefixed with
 * Resource and shared as a static readonly field.
 */
using Pelveza.Kernel;

namespace Pelveza.DomainCore;

public static class ResourceActs
{
    public static readonly OperationName Create    = new("Resource.Create");
    public static readonly OperationName Update    = new("Resource.Update");
    public static readonly OperationName Retire    = new("Resource.Retire");
    public static readonly OperationName Read      = new("Resource.Read");
    public static readonly OperationName History   = new("Resource.History");
}
