namespace Pelveza.InstallationContinuation;

/// <summary>
/// The outcome of a trust admission step, with the identities of the administered material and
/// of the resulting entry where there are any.
/// </summary>
public sealed record TrustAdmissionResult(
    TrustAdmissionOutcome Outcome,
    string Detail,
    string? MaterialIdentity = null,
    string? EntryIdentity = null);
