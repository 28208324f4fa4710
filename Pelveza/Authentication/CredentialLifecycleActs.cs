using Pelveza.Kernel;

namespace Pelveza.Authentication;

// The operation names a credential lifecycle act passes to the shipped authorization Gate - the six issuance-through-
// invalidation acts the design's SS8 enumerates. These are kernel operation names (ADR-006 SS8), not MAXIM names: each
// must reach a host grammar token by injective translation (ADR-003 ATS-1, ADR-005). ADR-017 ATS-21 requires each act
// of this seam to be declared up front, so a gated transition is a declared Rhythmic crossing rather than code preceded
// by an authorization call (the design's SS5.8).
public static class CredentialLifecycleActs
{
    /// <summary>
    /// Each name is an injectively translated kernel operation; renaming one changes what the Gate
    /// authorizes, and no two may share a string.
    /// </summary>
    public static readonly OperationName Issue = new("Authentication.IssueAuthenticationCredential");

    public static readonly OperationName Replace = new("Authentication.ReplaceAuthenticationCredential");

    public static readonly OperationName Rotate = new("Authentication.RotateAuthenticationCredential");

    // Principal-recognition grade governs this act (the ADR-017 AC).
    public static readonly OperationName Reset = new("Authentication.ResetAuthenticationCredential");

    public static readonly OperationName Revoke = new("Authentication.RevokeAuthenticationCredential");

    public static readonly OperationName Invalidate = new("Authentication.InvalidateAuthenticationCredential");
}
