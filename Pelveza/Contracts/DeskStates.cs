namespace Pelveza.Contracts;

/// <summary>
/// The service's desk state codes. These are state codes, not display strings.
/// </summary>
public static class DeskStates
{
    /// <summary>
    /// Each value equals its field name; compare against these constants, not shown text.
    /// </summary>
    public const string Pending = "Pending";
    public const string Approved = "Approved";
    public const string Blocked = "Blocked";
    public const string AwaitingApproval = "AwaitingApproval";
    public const string NotRecognised = "NotRecognised";
}
