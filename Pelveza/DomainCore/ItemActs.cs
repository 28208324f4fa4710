/*
 * Defines the fixed operation names for item actions, one OperationName per act, each a dotted
 * string prefixed with Item. As static readonly fields they are built once and shared wherever
 * they are referenced.
 */
using Pelveza.Kernel;

namespace Pelveza.DomainCore;

public static class ItemActs
{
    public static readonly OperationName Create      = new("Item.Create");
    public static readonly OperationName Link        = new("Item.Link");
    public static readonly OperationName Transfer    = new("Item.Transfer");
    public static readonly OperationName Withdraw    = new("Item.Withdraw");
    public static readonly OperationName MarkMissing = new("Item.MarkMissing");
    public static readonly OperationName MarkFound   = new("Item.MarkFound");
    public static readonly OperationName WriteOff    = new("Item.WriteOff");
    public static readonly OperationName Read        = new("Item.Read");
    public static readonly OperationName History     = new("Item.History");
}
