using Pelveza.Kernel;

namespace Pelveza.InstitutionalConfiguration;

/// <summary>
/// The institution's own, recorded agreement with the product: what it is called
/// and how it lends — how long a loan runs and what an overdue item costs. The
/// one fact from which the product must never invent any of those, and the one
/// fact that must outlive the process.
/// </summary>
/// <remarks>
/// <para>
/// The fine is <em>decimal</em>, never float — a loan's cost is money. The fine
/// per day, the grace days and the maximum are each non-negative; those are the
/// only constraints on them, and they are deliberately so. A fine of <c>0.01</c>
/// per day for a year on one item is 3.65 — capping it at a "realistic" figure
/// would be an institution's choice to make, and silently inventing one is
/// precisely what this product exists to refuse. A maximum of <c>0</c> means
/// <em>no maximum</em> and a grace period of <c>0</c> means <em>none</em>; both
/// are the honest defaults until a librarian says otherwise.
/// </para>
/// <para>
/// This is the <em>institution</em> surface's own "not created yet" row: the
/// name, the day a loan runs, the fine that accrues and the grace and maximum
/// beside it — one row that is never missing, only waiting to be recorded.
/// </para>
/// </remarks>
public sealed class InstitutionalConfiguration
{
    /// <summary>The longest loan that is a lending decision rather than a typing mistake.</summary>
    public const int MaximumLoanPeriodDays = 400;

    /// <summary>The loan period an institution that has not said differently lends for.</summary>
    public const int InitialLoanPeriodDays = 14;

    /// <summary>The name an institution that has not recorded one has.</summary>
    public const string UnnamedInstitution = "Institution not yet named";

    /// <summary>The fine an institution that has not recorded one charges: none.</summary>
    public const decimal InitialFinePerDay = 0m;

    /// <summary>The grace days an institution that has not recorded one allows: none.</summary>
    public const int InitialFineGraceDays = 0;

    /// <summary>The maximum fine an institution that has not recorded one allows: none (no maximum).</summary>
    public const decimal InitialFineMaximumPerLoan = 0m;

    /// <summary>The institution's name.</summary>
    public string InstitutionName { get; }

    /// <summary>How long a loan runs, in days.</summary>
    public int LoanPeriodDays { get; }

    /// <summary>
    /// The fine an overdue item accrues per day, after grace.
    /// </summary>
    public decimal FinePerDay { get; }

    /// <summary>
    /// How many days after a loan's due date the fine begins to accrue — a slack
    /// period the institution grants before charging. Zero means no grace days.
    /// </summary>
    public int FineGraceDays { get; }

    /// <summary>
    /// The maximum fine a single loan can accrue. Zero means no maximum; a
    /// positive value means fine accrual stops once it reaches this amount.
    /// </summary>
    public decimal FineMaximumPerLoan { get; }

    /// <summary>
    /// Whether a recorded event put these rules here, or the product found them
    /// empty. The same row either way.
    /// </summary>
    public ConfigurationSource Source { get; }

    /// <summary>The version these rules are at — the optimistic-concurrency token.</summary>
    public VersionToken Version { get; }

    /// <summary>
    /// Private so that every instance comes from Initial, Rehydrate or Set. Only Set validates, so
    /// Rehydrate trusts its arguments to have passed Set when they were recorded.
    /// </summary>
    private InstitutionalConfiguration(
        string institutionName,
        int loanPeriodDays,
        decimal finePerDay,
        int fineGraceDays,
        decimal fineMaximumPerLoan,
        ConfigurationSource source,
        VersionToken version)
    {
        // Values are stored exactly as given, with no rounding of the decimal fine, so a rule read
        // back matches the rule that was recorded.
        InstitutionName = institutionName;
        LoanPeriodDays = loanPeriodDays;
        FinePerDay = finePerDay;
        FineGraceDays = fineGraceDays;
        FineMaximumPerLoan = fineMaximumPerLoan;
        Source = source;
        Version = version;
    }

    /// <summary>
    /// The rules on a system that has never run Configuration: no name,
    /// 14 days, no fine, no grace, no maximum — a row to be changed, never one
    /// that is missing.
    /// </summary>
    public static InstitutionalConfiguration Initial() =>
        new(
            UnnamedInstitution,
            InitialLoanPeriodDays,
            InitialFinePerDay,
            InitialFineGraceDays,
            InitialFineMaximumPerLoan,
            ConfigurationSource.InitialDefault,
            VersionToken.Initial);

    /// <summary>
    /// The same configuration off a log — the stream's own truth, as recorded
    /// by <see cref="SetInstitutionalConfigurationEffect"/>.
    /// </summary>
    public static InstitutionalConfiguration Rehydrate(
        string institutionName, int loanPeriodDays,
        decimal finePerDay, int fineGraceDays, decimal fineMaximumPerLoan,
        VersionToken version) =>
        new(institutionName, loanPeriodDays,
            finePerDay, fineGraceDays, fineMaximumPerLoan,
            ConfigurationSource.Configured, version);

    /// <summary>
    /// Records the institution's rules — optimistically concurrent, as
    /// everything here that is not woven into another stream is.
    /// </summary>
    /// <remarks>
    /// Refuses a blank name and a period shorter than one day or longer than
    /// <see cref="MaximumLoanPeriodDays"/>, and refuses any negative fine, grace
    /// day count, or maximum — but nothing more, because a longer period, a
    /// heavier fine or a larger grace or maximum is the institution's point of
    /// view and not the product's to second-guess, while every one of those is a
    /// type error staff make.
    /// </remarks>
    public static Result<InstitutionalConfiguration> Set(
        string institutionName, int loanPeriodDays,
        decimal finePerDay, int fineGraceDays, decimal fineMaximumPerLoan,
        VersionToken expected)
    {
        // A null name is treated as empty and surrounding whitespace is dropped first, so a name
        // of only spaces fails the blank check below and the stored name never carries leading or
        // trailing spaces.
        institutionName = (institutionName ?? string.Empty).Trim();

        if (institutionName.Length == 0)
            return Result.Failure<InstitutionalConfiguration>(
                InstitutionalConfigurationErrors.NameRequired);

        // The checks run in a fixed order and stop at the first failure, so input that is wrong in
        // several ways reports only the earliest error: the name first, then the period, fine,
        // grace and maximum.
        if (loanPeriodDays < 1)
            return Result.Failure<InstitutionalConfiguration>(
                InstitutionalConfigurationErrors.LoanPeriodTooShort);

        // The bound is inclusive: 400 days is accepted and 401 is refused with LoanPeriodTooLong.
        if (loanPeriodDays > MaximumLoanPeriodDays)
            return Result.Failure<InstitutionalConfiguration>(
                InstitutionalConfigurationErrors.LoanPeriodTooLong);

        // Zero passes every one of these three checks on purpose, since zero is how the
        // institution says no fine, no grace or no maximum. A fine of 0.01 per day over 365 days
        // comes to 3.65, and nothing here caps it.
        if (finePerDay < 0m)
            return Result.Failure<InstitutionalConfiguration>(
                InstitutionalConfigurationErrors.FineNegative);

        if (fineGraceDays < 0)
            return Result.Failure<InstitutionalConfiguration>(
                InstitutionalConfigurationErrors.FineGraceNegative);

        // A positive maximum smaller than the daily fine is still accepted; only its sign is
        // checked.
        if (fineMaximumPerLoan < 0m)
            return Result.Failure<InstitutionalConfiguration>(
                InstitutionalConfigurationErrors.FineMaximumNegative);

        // The new version is always the expected version advanced by one, never the version of the
        // rules currently stored; a stale expected version is not caught here and has to be
        // refused wherever the resulting effect is written.
        return Result.Success<InstitutionalConfiguration>(new InstitutionalConfiguration(
            institutionName,
            loanPeriodDays,
            finePerDay,
            fineGraceDays,
            fineMaximumPerLoan,
            ConfigurationSource.Configured,
            expected.Next()));
    }
}
