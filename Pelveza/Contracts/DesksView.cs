namespace Pelveza.Contracts;

/// <summary>
/// The cockpit Desks page view.
/// </summary>
public sealed record DesksView(bool Applies, IReadOnlyList<DeskView> Desks);

/// <summary>
/// Decision is carried as free text, and nothing in this record constrains which values are
/// accepted.
/// </summary>
public sealed record DecideDeskRequest(string DeskId, string Decision);
