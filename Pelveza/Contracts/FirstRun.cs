namespace Pelveza.Contracts;

/// <summary>
/// The deployment's first-run bootstrap status. This is the front door the
/// cockpit reads before any administrator exists: it carries no operator
/// identity, establishes nothing, and reveals no more than whether the
/// deployment has been standed up. A <c>null</c> <see cref="AdministratorPrincipalId"/>
/// means the administrator seat is unclaimed, and the only forward path is to
/// establish the first administrator.
/// </summary>
public sealed record FirstRunStatus(
    bool AdministratorEstablished,
    bool CredentialEstablished,
    bool Configured,
    bool Bound,
    Guid? AdministratorPrincipalId = null,
    string? AdministratorDisplayName = null);

/// <summary>Names the operator being established as the first administrator.</summary>
public sealed record EstablishAdministratorRequest(string DisplayName);

/// <summary>
/// Status is one of four fixed strings set by the factories below. Id and name are filled only on
/// Established or AlreadyEstablished, and Reason only on Invalid or Failed.
/// </summary>
public sealed record EstablishAdministratorResponse(
    string Status,
    Guid? AdministratorPrincipalId,
    string? DisplayName,
    string? Reason)
{
    public static EstablishAdministratorResponse Established(Guid principalId, string displayName) =>
        new("Established", principalId, displayName, null);

    /// <summary>
    /// Reports the administrator that already holds the seat, so a repeated request returns the
    /// existing identity rather than creating another.
    /// </summary>
    public static EstablishAdministratorResponse AlreadyEstablished(Guid principalId, string displayName) =>
        new("AlreadyEstablished", principalId, displayName, null);

    public static EstablishAdministratorResponse Invalid(string reason) =>
        new("Invalid", null, null, reason);

    public static EstablishAdministratorResponse Failed(string reason) =>
        new("Failed", null, null, reason);
}

/// <summary>
/// Establishes the deployment credential (the bootstrap code) once, before any
/// administrator is bound. The passphrase arrives in the body only, gated by the
/// edge token like every other mutating endpoint. Once established it is never
/// overwritten through this path; rotation stays out of band.
/// </summary>
public sealed record EstablishCredentialRequest(string Passphrase);

/// <summary>
/// Status is one of four fixed strings from the factories below, and Reason is non-null only for
/// Invalid and Failed.
/// </summary>
public sealed record EstablishCredentialResponse(string Status, string? Reason)
{
    public static EstablishCredentialResponse Established() => new("Established", null);

    /// <summary>
    /// Returned when a credential already exists, since this path never overwrites it.
    /// </summary>
    public static EstablishCredentialResponse AlreadyEstablished() => new("AlreadyEstablished", null);

    public static EstablishCredentialResponse Invalid(string reason) => new("Invalid", reason);

    public static EstablishCredentialResponse Failed(string reason) => new("Failed", reason);
}
