/*
 * Request shapes for creating, linking and transferring inventory items; link and transfer carry
 * an ExpectedVersion.
 */
using System;

namespace Pelveza.Contracts;

public sealed record CreateItemRequest(
    string Barcode,
    Guid? ResourceId,
    Guid? LocationId);

public sealed record LinkItemRequest(
    Guid ItemId,
    Guid? ResourceId,
    long ExpectedVersion);

public sealed record TransferItemRequest(
    Guid ItemId,
    Guid? LocationId,
    long ExpectedVersion);
