/*
 * Defines immutable records for location operations, location and occurrence views, and migration
 * imports. Static factories on LocationOperationResponse build each outcome: only acceptance
 * carries an id and version, and the others carry a message instead.
 */
using System;
using System.Collections.Generic;

namespace Pelveza.Contracts;

public sealed record DeactivateLocationRequest(Guid LocationId, long ExpectedVersion);

public sealed record LocationOperationResponse(
    OperationStatus Status,
    Guid? LocationId,
    long? Version,
    string? Message)
{
    /// <summary>
    /// Only this factory fills LocationId and Version; every other factory leaves both null.
    /// </summary>
    public static LocationOperationResponse Accepted(Guid id, long version) => new(OperationStatus.Accepted, id, version, null);
    public static LocationOperationResponse IdentityUnknown() => new(OperationStatus.IdentityUnknown, null, null, "The acting principal identity is not recognized.");
    /// <summary>
    /// A null reason falls back to the generic text, while Invalid passes its message through
    /// unchanged, even when null.
    /// </summary>
    public static LocationOperationResponse Unauthorized(string reason) => new(OperationStatus.Unauthorized, null, null, reason ?? "Not authorized to perform this operation.");
    public static LocationOperationResponse Invalid(string message) => new(OperationStatus.InvalidRequest, null, null, message);
    public static LocationOperationResponse NotFound() => new(OperationStatus.NotFound, null, null, "The location was not found.");
    public static LocationOperationResponse ConcurrencyConflict() => new(OperationStatus.ConcurrencyConflict, null, null, "The location was changed by someone else. Reload and try again.");
    public static LocationOperationResponse Failed(string message) => new(OperationStatus.Failed, null, null, message ?? "The operation could not be accepted.");
}

public sealed record LocationView(Guid Id, string Code, string Name, string Status, long Version)
{
    public override string ToString() => $"{Code}, {Name}";
}

public sealed record OccurrenceView(Guid Id, string Type, Guid Actor, DateTimeOffset OccurredAt, string Summary)
{
    /// <summary>
    /// No format provider is given, so the month abbreviation follows the current culture.
    /// </summary>
    public override string ToString() => $"{OccurredAt:d MMM yyyy HH:mm}, {Summary}";
}

public sealed record MigrationDataset(MigrationFamily Family, string Csv);

/// <summary>
/// Holds several datasets, each tagged with its migration family.
/// </summary>
public sealed record ImportRequest(IReadOnlyList<MigrationDataset> Datasets);

public sealed record MigrationRefusal(MigrationFamily Family, int Line, string Reason);
