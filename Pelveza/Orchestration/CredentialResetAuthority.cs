namespace Pelveza.Orchestration;

/// <summary>
/// The standing a caller asserts for a recovery: who recovered access and on what
/// declared footing, rather than leaving either implicit.
/// </summary>
public sealed record CredentialResetAuthority(string RecoveringAuthority, string AuthorizationBasis)
{
    /// <summary>
    /// Both parts must be non-blank. Declaring only the authority or only the basis is not enough.
    /// </summary>
    public bool IsDeclared =>
        !string.IsNullOrWhiteSpace(RecoveringAuthority) &&
        !string.IsNullOrWhiteSpace(AuthorizationBasis);
}
