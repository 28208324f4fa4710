namespace Pelveza.MachineTrustGeneration;

/// <summary>
/// One certificate found under the governed subject — a candidate, never a
/// verdict that it stands as the machine's trust material. The private-key
/// classification is carried as two independent fields.
/// </summary>
/// <param name="Thumbprint">The certificate thumbprint, identifying it without ambiguity.</param>
/// <param name="NotAfter">The certificate's expiry, judged against an injected clock.</param>
/// <param name="HasPrivateKey">
/// <see langword="true"/> only when the certificate presents a private key;
/// <see langword="false"/> otherwise.
/// </param>
/// <param name="KeyIsExportable">
/// <see langword="true"/> when a private key is both present and exportable, or
/// when the export classification is ambiguous; <see langword="false"/> only when
/// a private key is present and the classification is definitively non-exportable
/// (irrelevant to a certificate with no private key).
/// </param>
public sealed record MachineTrustCandidate(
    string Thumbprint,
    DateTimeOffset NotAfter,
    bool HasPrivateKey,
    bool KeyIsExportable);

/// <summary>
/// The verdict of one convergence act. Each outcome maps to a deterministic
/// exit status in <see cref="GenerationResult.ExitCode"/>.
/// </summary>
public enum GenerationOutcome
{
    /// <summary>No valid candidate existed; material and selector were created.</summary>
    Generated,

    /// <summary>A single valid candidate stood; material was kept, only the grant and selector converged.</summary>
    Converged,

    /// <summary>
    /// The act refused on a precondition (several valid non-exportable
    /// candidates, or certificates exist but none is a valid non-exportable
    /// candidate); nothing was regenerated.
    /// </summary>
    RefusedConflicting,

    /// <summary>The generation effect could not be completed; nothing institutional was recorded.</summary>
    Failed,
}

/// <summary>The seam for the local machine certificate store under the governed serving subject.</summary>
/// <remarks>
/// An implementor fails closed under an unreadable store, reports an ambiguous
/// private-key export classification as exportable, and creates only
/// non-exportable keys.
/// </remarks>
public interface IMachineCertStore
{
    /// <summary>Returns every candidate under the caller-named subject.</summary>
    /// <param name="subjectDistinguishedName">The subject distinguished name to enumerate candidates under.</param>
    IReadOnlyList<MachineTrustCandidate> FindBySubject(string subjectDistinguishedName);

    /// <summary>
    /// Creates a fresh self-signed, non-exportable local-machine certificate for
    /// the caller-supplied identity, and returns its thumbprint.
    /// </summary>
    /// <param name="identity">The serving identity to bind: subject and covering DNS names.</param>
    string CreateSelfSignedNonExportable(ServingIdentity identity);

    /// <summary>
    /// Reports whether <paramref name="principalName"/> already holds <c>Read</c> on
    /// the certificate's private-key material, so the grant can be converged rather
    /// than duplicated.
    /// </summary>
    bool ServingPrincipalHasKeyRead(string thumbprint, string principalName);

    /// <summary>Grants <c>Read</c> on the certificate's private-key material to <paramref name="principalName"/>.</summary>
    void GrantServingPrincipalKeyRead(string thumbprint, string principalName);
}

/// <summary>The separate selector carrier seam, distinct from the store.</summary>
public interface ISelectorCarrier
{
    /// <summary>
    /// Reads the carried binding: whether <c>MachineTrust.Certificate</c> is
    /// present, and its subject, store, and location.
    /// </summary>
    SelectorState Read();

    /// <summary>Stages the binding, naming the generated subject, store, and location.</summary>
    void Write(string subjectDistinguishedName, string storeName, string storeLocation);
}

/// <summary>The staged authored binding (<c>MachineTrust.Certificate</c>), read and written as one unit.</summary>
/// <param name="Present"><see langword="true"/> only when the section is present with a non-blank subject and store.</param>
/// <param name="SubjectDistinguishedName">The governed subject, or <see langword="null"/> when absent.</param>
/// <param name="StoreName">The store name, or <see langword="null"/> when absent.</param>
/// <param name="StoreLocation">The store location, or <see langword="null"/> when absent.</param>
public sealed record SelectorState(
    bool Present,
    string? SubjectDistinguishedName,
    string? StoreName,
    string? StoreLocation);

/// <summary>The serving posture a generation run targets. A runtime input of the tool.</summary>
public enum ServingPosture
{
    /// <summary>
    /// The standalone posture: the certificate subject is the loopback name
    /// <c>CN=localhost</c>.
    /// </summary>
    Standalone,

    /// <summary>
    /// The delivery-server posture: the machine serving name resolved through the
    /// OS, bound as the subject and covering DNS name, with <c>localhost</c>
    /// retained as an additional covering DNS name.
    /// </summary>
    Server,
}
