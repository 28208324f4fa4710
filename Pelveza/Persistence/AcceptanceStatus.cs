namespace Pelveza.Persistence;

/// <summary>
/// The distinct acceptance outcomes (state-store.md §2.3): an accepted
/// outcome, or a guard rejection.
/// </summary>
public enum AcceptanceStatus
{
    /// <summary>
    /// Only this status means the outcome was persisted; GuardFailed means nothing was written.
    /// </summary>
    Accepted,
    GuardFailed
}
