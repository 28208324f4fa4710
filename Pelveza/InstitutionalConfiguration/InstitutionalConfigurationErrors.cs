using Pelveza.Kernel;

namespace Pelveza.InstitutionalConfiguration;

/// <summary>
/// Why an institutional configuration change is refused — <see cref="Error"/>s,
/// never exceptions. Each names the type error staff actually make: a blank
/// name, a period too short to lend a book for, a period no book should run to,
/// a negative fine, grace, or maximum.
/// </summary>
public static class InstitutionalConfigurationErrors
{
    /// <summary>An institution has a name.</summary>
    public static readonly Error NameRequired = new(
        "InstitutionalConfiguration.NameRequired",
        "An institution has a name. Leaving it blank would put the product back to inventing one.");

    /// <summary>A loan runs for at least a day.</summary>
    public static readonly Error LoanPeriodTooShort = new(
        "InstitutionalConfiguration.LoanPeriodTooShort",
        "A loan period is at least one day.");

    /// <summary>No book is lent for longer than the product's own ceiling.</summary>
    public static readonly Error LoanPeriodTooLong = new(
        "InstitutionalConfiguration.LoanPeriodTooLong",
        $"A loan period of more than {InstitutionalConfiguration.MaximumLoanPeriodDays} days is a typing mistake rather than "
        + "a lending decision.");

    /// <summary>A fine is non-negative per day — zero means no fine is charged.</summary>
    public static readonly Error FineNegative = new(
        "InstitutionalConfiguration.FineNegative",
        "A fine per day cannot be negative. Set it to 0 to charge no overdue fines.");

    /// <summary>A grace period is non-negative — zero means no grace days.</summary>
    public static readonly Error FineGraceNegative = new(
        "InstitutionalConfiguration.FineGraceNegative",
        "A grace period cannot be negative. Set it to 0 for no grace days.");

    /// <summary>A maximum fine is non-negative — zero means no maximum.</summary>
    public static readonly Error FineMaximumNegative = new(
        "InstitutionalConfiguration.FineMaximumNegative",
        "A maximum fine cannot be negative. Set it to 0 for no maximum.");
}
