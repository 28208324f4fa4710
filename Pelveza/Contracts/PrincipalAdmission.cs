namespace Pelveza.Contracts;

/// <summary>
/// Transport DTOs for principal establishment and suspension. These expose
/// principal data only — never internals — and carry no create/update shape
/// (DAD CREATE/UPDATE Set, §26[^ad 2.2.0-C1]). The client submits requests;
/// it does not hold authority over whether a principal is established or
/// suspended (PR-13).
/// </summary>
public sealed record EstablishPrincipalRequest(
    Guid SubjectPrincipalId,
    string DisplayName,
    string Category,
    string InitialRecognition);

/// <summary>
/// Carries no version, so it cannot be used on its own to build a suspension request;
/// PrincipalRecordView adds that.
/// </summary>
public sealed record PrincipalView(
    Guid Id,
    string DisplayName,
    string Category,
    string Recognition);

/// <summary>
/// A governed principal's read view (FAD §16.1): identity, display name,
/// category, immutable primary recognition, and the state version that controlled
/// <c>loops-SRV principal suspend</c> evaluates against. It extends
/// <see cref="PrincipalView"/> with the version and the constitutive-recovery
/// flag, because that is what suspension consumes
/// (seam-3: expose what suspension needs, no internals).
/// The client displays this and submits a suspend command with the version;
/// it holds no authority over whether the suspension commits (PR-13).
/// </summary>
public sealed record PrincipalRecordView(
    Guid Id,
    string DisplayName,
    string Category,
    string Recognition,
    long Version,
    // FAD §16.1: a constitutive-recovery principal cannot be censored
    // through the governed path. Surfaced (not re-derived) so the client's
    // presentational gate matches the establishing state machine (PR-13).
    bool IsConstitutiveRecovery);

/// <summary>
/// Principal is set only on Accepted; every other outcome returns null and explains itself in
/// Reason.
/// </summary>
public sealed record EstablishPrincipalResponse(
    string Status,
    PrincipalView? Principal,
    string? Reason)
{
    /// <summary>
    /// Accepted is the only outcome whose Reason is null.
    /// </summary>
    public static EstablishPrincipalResponse Accepted(PrincipalView principal) =>
        new("Accepted", principal, null);

    /// <summary>
    /// A null reason is replaced with a generic message, so callers always get text back.
    /// </summary>
    public static EstablishPrincipalResponse Unauthorized(string reason) => new(
        "Unauthorized",
        null,
        reason ?? "Not authorized to perform this operation.");

    /// <summary>
    /// Invalid, Refused and Failed pass the given reason through without a fallback, so a null
    /// reason stays null.
    /// </summary>
    public static EstablishPrincipalResponse Invalid(string reason) =>
        new("Invalid", null, reason);

    public static EstablishPrincipalResponse Refused(string reason) =>
        new("Refused", null, reason);

    public static EstablishPrincipalResponse Failed(string reason) =>
        new("Failed", null, reason);
}

/// <summary>
/// A suspension request carries the controlling principal version
/// (<see cref="ExpectedVersion"/>) that supports the concurrency seam at the
/// data boundary (seam-2).
/// </summary>
public sealed record SuspendPrincipalRequest(
    Guid SubjectPrincipalId,
    long ExpectedVersion);
