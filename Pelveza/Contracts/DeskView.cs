namespace Pelveza.Contracts;

/// <summary>One desk as the Desks page lists it; State is one of <see cref="DeskStates"/>.</summary>
public sealed record DeskView(
    string DeskId,
    string Name,
    string State,
    DateTimeOffset FirstSeenAt,
    DateTimeOffset LastSeenAt,
    DateTimeOffset? DecidedAt,
    bool Online);
