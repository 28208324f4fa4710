/*
 * Models a physical location as an immutable value created Active with a trimmed code and name.
 * Rename swaps only the name, and Deactivate moves the location to Retired, after which both
 * methods fail. Each change returns a new Location whose version is the caller's expected token
 * advanced by Next. Rehydrate restores stored state without checks.
 */
using System;
using Pelveza.Kernel;

namespace Pelveza.DomainCore;

public readonly record struct LocationId(Guid Value)
{
    public static LocationId New() => new(Guid.NewGuid());
    public override string ToString() => Value.ToString();
}

public enum LocationStatus { Active, Retired }

/// <summary>The physical location aggregate.</summary>
public sealed class Location
{
    public LocationId Id { get; }
    public string Code { get; }
    public string Name { get; }
    public LocationStatus Status { get; }
    public VersionToken Version { get; }

    private Location(LocationId id, string code, string name, LocationStatus status, VersionToken version)
    {
        Id = id; Code = code; Name = name; Status = status; Version = version;
    }

    public static Result<Location> Create(string? code, string? name)
    {
        var c = (code ?? string.Empty).Trim();
        var n = (name ?? string.Empty).Trim();
        // The code is checked before the name, so when both are blank or null the failure is
        // LocationCodeRequired.
        if (c.Length == 0) return Result.Failure<Location>(DomainErrors.LocationCodeRequired);
        if (n.Length == 0) return Result.Failure<Location>(DomainErrors.LocationNameRequired);
        return Result.Success(new Location(LocationId.New(), c, n, LocationStatus.Active, VersionToken.Initial));
    }

    public Result<Location> Rename(string? newName, VersionToken expected)
    {
        // Status is checked before the name, so renaming a retired location to a blank name
        // reports LocationNotActive; the code itself is never changed after Create.
        if (Status != LocationStatus.Active) return Result.Failure<Location>(DomainErrors.LocationNotActive);
        var n = (newName ?? string.Empty).Trim();
        if (n.Length == 0) return Result.Failure<Location>(DomainErrors.LocationNameRequired);
        return Result.Success(new Location(Id, Code, n, Status, expected.Next()));
    }

    public Result<Location> Deactivate(VersionToken expected)
    {
        if (Status != LocationStatus.Active) return Result.Failure<Location>(DomainErrors.LocationAlreadyRetired);
        return Result.Success(new Location(Id, Code, Name, LocationStatus.Retired, expected.Next()));
    }

    /// <summary>Reconstitutes a location from stored state.</summary>
    public static Location Rehydrate(LocationId id, string code, string name, LocationStatus status, VersionToken version) =>
        new(id, code, name, status, version);
}
