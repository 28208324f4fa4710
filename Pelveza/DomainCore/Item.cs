/*
 * Models a physical copy as an immutable value whose status changes only through the
 * result-returning methods. Active goes to Missing or Withdrawn, Missing goes back to Active or on
 * to Withdrawn, and Withdrawn accepts no further change. Every change builds a new Item and leaves
 * the receiver untouched, carrying identity and barcode over and setting the version to the
 * caller's expected token advanced by Next. Rehydrate skips all checks to restore stored state.
 */
using System;
using Pelveza.Kernel;

namespace Pelveza.DomainCore;

public readonly record struct ItemId(Guid Value)
{
    public static ItemId New() => new(Guid.NewGuid());
    public override string ToString() => Value.ToString();
}

public enum ItemStatus { Active, Missing, Withdrawn }

/// <summary>The physical item (copy) aggregate.</summary>
public sealed class Item
{
    public ItemId Id { get; }
    public string Barcode { get; }
    public ResourceId? ResourceId { get; }
    public LocationId? LocationId { get; }
    public ItemStatus Status { get; }
    public VersionToken Version { get; }

    private Item(ItemId id, string barcode, ResourceId? resourceId, LocationId? locationId, ItemStatus status, VersionToken version)
    {
        Id = id; Barcode = barcode; ResourceId = resourceId; LocationId = locationId; Status = status; Version = version;
    }

    public static Result<Item> Create(string? barcode, ResourceId? resourceId, LocationId? locationId)
    {
        // A null barcode counts as empty and surrounding whitespace is cut, so "  AB12 " is stored
        // as "AB12" while "   " fails with ItemBarcodeRequired.
        barcode = (barcode ?? string.Empty).Trim();
        if (barcode.Length == 0) return Result.Failure<Item>(DomainErrors.ItemBarcodeRequired);
        return Result.Success(new Item(ItemId.New(), barcode, resourceId, locationId, ItemStatus.Active, VersionToken.Initial));
    }

    public Result<Item> LinkToResource(ResourceId? resourceId, VersionToken expected)
    {
        if (Status != ItemStatus.Active) return Result.Failure<Item>(DomainErrors.ItemNotActive);
        // The new version is built from the passed token, not from this instance's Version, and
        // passing a null resourceId leaves the item with no linked resource.
        return Result.Success(new Item(Id, Barcode, resourceId, LocationId, Status, expected.Next()));
    }

    public Result<Item> TransferTo(LocationId? locationId, VersionToken expected)
    {
        if (Status != ItemStatus.Active) return Result.Failure<Item>(DomainErrors.ItemNotActive);
        return Result.Success(new Item(Id, Barcode, ResourceId, locationId, Status, expected.Next()));
    }

    public Result<Item> Withdraw(VersionToken expected)
    {
        if (Status != ItemStatus.Active) return Result.Failure<Item>(DomainErrors.ItemAlreadyWithdrawn);
        return Result.Success(new Item(Id, Barcode, ResourceId, LocationId, ItemStatus.Withdrawn, expected.Next()));
    }

    public Result<Item> MarkMissing(VersionToken expected)
    {
        if (Status != ItemStatus.Active) return Result.Failure<Item>(DomainErrors.ItemNotActive);
        return Result.Success(new Item(Id, Barcode, ResourceId, LocationId, ItemStatus.Missing, expected.Next()));
    }

    public Result<Item> MarkFound(VersionToken expected)
    {
        // Only a Missing item can be found again or written off; an Active or Withdrawn item
        // yields ItemNotMissing here and in WriteOff.
        if (Status != ItemStatus.Missing) return Result.Failure<Item>(DomainErrors.ItemNotMissing);
        return Result.Success(new Item(Id, Barcode, ResourceId, LocationId, ItemStatus.Active, expected.Next()));
    }

    public Result<Item> WriteOff(VersionToken expected)
    {
        if (Status != ItemStatus.Missing) return Result.Failure<Item>(DomainErrors.ItemNotMissing);
        return Result.Success(new Item(Id, Barcode, ResourceId, LocationId, ItemStatus.Withdrawn, expected.Next()));
    }

    /// <summary>
    /// Restores stored state exactly as given, with no trimming, status rule or version change.
    /// </summary>
    public static Item Rehydrate(ItemId id, string barcode, ResourceId? resourceId, LocationId? locationId, ItemStatus status, VersionToken version) =>
        new(id, barcode, resourceId, locationId, status, version);
}
