/*
 * Holds the fixed Error values that the Location, Resource and Item factories and state-change
 * methods return on failure. Each pairs a dotted code, such as location.code_required, with a
 * readable message. Because they are static readonly fields, every failure of one kind hands back
 * the same shared instance.
 */
using Pelveza.Kernel;

namespace Pelveza.DomainCore;

public static class DomainErrors
{
    public static readonly Error LocationCodeRequired = new("location.code_required", "A location code is required.");
    public static readonly Error LocationNameRequired = new("location.name_required", "A location name is required.");
    public static readonly Error LocationNotActive = new("location.not_active", "The location is not active and cannot be changed.");
    public static readonly Error LocationAlreadyRetired = new("location.already_retired", "The location is already retired.");
    public static readonly Error ResourceTitleRequired = new("resource.title_required", "A title is required.");
    public static readonly Error ResourceNotActive = new("resource.not_active", "The resource is not active and cannot be changed.");
    public static readonly Error ResourceAlreadyRetired = new("resource.already_retired", "The resource is already retired.");
    public static readonly Error ItemBarcodeRequired = new("item.barcode_required", "A barcode is required.");
    /// <summary>
    /// Returned by Item.LinkToResource, TransferTo and MarkMissing when the item's status isn't
    /// Active.
    /// </summary>
    public static readonly Error ItemNotActive = new("item.not_active", "The item is not in active service and cannot be changed.");
    public static readonly Error ItemAlreadyWithdrawn = new("item.already_withdrawn", "The item is already withdrawn.");
    public static readonly Error ItemNotMissing = new("item.not_missing", "The item is not marked missing.");
}
