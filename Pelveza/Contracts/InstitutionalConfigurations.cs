/*
 * Defines the data shapes for reading and changing an institution's settings: its name, loan
 * period and fine rules. The view carries a Version and the set request an ExpectedVersion, which
 * pairs with the ConcurrencyConflict outcome. All three fine fields default to zero when omitted.
 * Each response is built through a factory that fixes its Status string.
 */
namespace Pelveza.Contracts;

public sealed record InstitutionalConfigurationView(
    string InstitutionName,
    int LoanPeriodDays,
    bool IsConfigured,
    long Version,
    decimal FinePerDay = 0m,
    int FineGraceDays = 0,
    decimal FineMaximumPerLoan = 0m);

public sealed record SetInstitutionalConfigurationRequest(
    string InstitutionName,
    int LoanPeriodDays,
    long ExpectedVersion,
    decimal FinePerDay = 0m,
    int FineGraceDays = 0,
    decimal FineMaximumPerLoan = 0m);

public sealed record InstitutionalConfigurationResponse(
    string Status,
    InstitutionalConfigurationView? Configuration,
    string? Reason)
{
    /// <summary>
    /// Accepted is the only factory that carries a configuration; every other outcome has a null
    /// Configuration and a reason.
    /// </summary>
    public static InstitutionalConfigurationResponse Accepted(InstitutionalConfigurationView view) =>
        new("Accepted", view, null);

    /// <summary>
    /// A null reason is replaced with a generic message, so Reason is never null here.
    /// </summary>
    public static InstitutionalConfigurationResponse Unauthorized(string reason) =>
        new("Unauthorized", null, reason ?? "Not authorized to perform this operation.");

    public static InstitutionalConfigurationResponse Invalid(string reason) =>
        new("Invalid", null, reason);

    public static InstitutionalConfigurationResponse ConcurrencyConflict() =>
        new("ConcurrencyConflict", null, "The configuration was changed by someone else. Reload and decide again against what it now says.");

    public static InstitutionalConfigurationResponse Failed(string reason) =>
        new("Failed", null, reason);
}
