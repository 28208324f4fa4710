/*
 * Models a bibliographic resource as an immutable value, created Active, that holds a required
 * trimmed title and an optional author. Revise replaces both title and author, and Retire moves
 * the resource to Retired; once it is retired, both methods fail. Each change returns a new
 * Resource whose version is the caller's expected token advanced by Next. Rehydrate restores
 * stored state without checks.
 */
using System;
using Pelveza.Kernel;

namespace Pelveza.DomainCore;

public readonly record struct ResourceId(Guid Value)
{
    public static ResourceId New() => new(Guid.NewGuid());
    public override string ToString() => Value.ToString();
}

public enum ResourceStatus { Active, Retired }

/// <summary>The bibliographic resource aggregate.</summary>
public sealed class Resource
{
    public ResourceId Id { get; }
    public string Title { get; }
    public string? Author { get; }
    public ResourceStatus Status { get; }
    public VersionToken Version { get; }

    private Resource(ResourceId id, string title, string? author, ResourceStatus status, VersionToken version)
    {
        Id = id; Title = title; Author = author; Status = status; Version = version;
    }

    public static Result<Resource> Create(string? title, string? author)
    {
        var t = (title ?? string.Empty).Trim();
        // A null, empty or whitespace-only author becomes null rather than an empty string; any
        // other author is trimmed, so " X " becomes "X".
        var a = string.IsNullOrWhiteSpace(author) ? null : author!.Trim();
        if (t.Length == 0) return Result.Failure<Resource>(DomainErrors.ResourceTitleRequired);
        return Result.Success(new Resource(ResourceId.New(), t, a, ResourceStatus.Active, VersionToken.Initial));
    }

    public Result<Resource> Revise(string? title, string? author, VersionToken expected)
    {
        // Revise replaces the author as well, so passing a null or blank author clears an existing
        // one; status is checked before the title.
        if (Status != ResourceStatus.Active) return Result.Failure<Resource>(DomainErrors.ResourceNotActive);
        var t = (title ?? string.Empty).Trim();
        var a = string.IsNullOrWhiteSpace(author) ? null : author!.Trim();
        if (t.Length == 0) return Result.Failure<Resource>(DomainErrors.ResourceTitleRequired);
        return Result.Success(new Resource(Id, t, a, Status, expected.Next()));
    }

    public Result<Resource> Retire(VersionToken expected)
    {
        if (Status != ResourceStatus.Active) return Result.Failure<Resource>(DomainErrors.ResourceAlreadyRetired);
        return Result.Success(new Resource(Id, Title, Author, ResourceStatus.Retired, expected.Next()));
    }

    /// <summary>Reconstitutes a resource from stored state.</summary>
    public static Resource Rehydrate(ResourceId id, string title, string? author, ResourceStatus status, VersionToken version) =>
        new(id, title, author, status, version);
}
