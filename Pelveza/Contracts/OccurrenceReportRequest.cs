namespace Pelveza.Contracts;

/// <summary>The request model of the operator Report query (OPS-001 §2.2) — AUDIT-001 Query B.</summary>
public sealed record OccurrenceReportRequest(
    DateTimeOffset? From = null, DateTimeOffset? To = null,
    string? Type = null, Guid? Actor = null, int Limit = 200);
