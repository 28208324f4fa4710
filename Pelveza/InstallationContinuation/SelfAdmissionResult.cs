namespace Pelveza.InstallationContinuation;

/// <summary>The classified result of a self-admission, with the material and entry it concerns.</summary>
public sealed record SelfAdmissionResult(
    SelfAdmissionOutcome Outcome,
    string Detail,
    string? MaterialIdentity = null,
    string? EntryIdentity = null);
