namespace Pelveza.Contracts;

/// <summary>
/// The response shared by issuing, resetting and revoking a human credential. Declaration is the
/// occurrence that records an accepted act; only refusals and failures carry a Reason.
/// </summary>
public sealed record CredentialLifecycleResponse(string Status, Guid? Declaration, string? Reason)
{
    public static CredentialLifecycleResponse Accepted(Guid declaration) => new("Accepted", declaration, null);

    public static CredentialLifecycleResponse Unauthorized(string? reason) =>
        new("Unauthorized", null, reason ?? "Not authorized to perform this operation.");

    public static CredentialLifecycleResponse Refused(string reason) => new("Refused", null, reason);

    public static CredentialLifecycleResponse Failed(string reason) => new("Failed", null, reason);
}

/// <summary>A recovery ground the institution recognises for resetting a credential.</summary>
public sealed record RecoveryGroundView(string Code, string Description);
