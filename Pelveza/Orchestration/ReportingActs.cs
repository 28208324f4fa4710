using Pelveza.Kernel;

namespace Pelveza.Orchestration;

/// <summary>
/// The report operation classes. Each is a distinct operation, so every report is
/// its own governed act rather than ambient authority.
/// </summary>
public static class ReportingActs
{
    /// <summary>
    /// Each name is a separate operation, so permission for one report grants none of the others.
    /// </summary>
    public static readonly OperationName CollectionSummary = new("Report.CollectionSummary");
    public static readonly OperationName OutstandingAcquisitions = new("Report.OutstandingAcquisitions");
    public static readonly OperationName Occurrences = new("Report.Occurrences");
    public static readonly OperationName OverdueLoans = new("Report.OverdueLoans");
}
