namespace Pelveza.Contracts;

/// <summary>
/// Request describing the desired outcome of creating a location.
/// </summary>
public sealed record CreateLocationRequest(
    string Code,
    string Name);
