using Pelveza.Kernel;
using Pelveza.Persistence;

namespace Pelveza.InstitutionalConfiguration;

/// <summary>
/// The one outcome a configuration change produces. Optimistic concurrency, as
/// everything here that is not woven into another stream is.
/// </summary>
public sealed record SetInstitutionalConfigurationEffect(
    string InstitutionName,
    int LoanPeriodDays,
    decimal FinePerDay,
    int FineGraceDays,
    decimal FineMaximumPerLoan,
    long ExpectedVersion,
    long NewVersion) : StateEffect;
