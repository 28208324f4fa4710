namespace Pelveza.InstallationContinuation;

using Pelveza.MachineTrustGeneration;

/// <summary>
/// Pelveza-created material, as a predicate: matched by governed subject title and
/// self-signed shape (issuer equal to subject), never by presence.
/// </summary>
public static class PelvezaCreatedMaterialPolicy
{
    /// <summary>True when the subject/issuer pair is a governed title with issuer equal to subject.</summary>
    public static bool Matches(string subjectDistinguishedName, string issuerDistinguishedName)
    {
        return Matches(subjectDistinguishedName, issuerDistinguishedName, GovernedSubjects());
    }

    /// <summary>
    /// The same subject/issuer predicate against an explicit governed-subject set.
    /// </summary>
    public static bool Matches(
        string subjectDistinguishedName,
        string issuerDistinguishedName,
        IEnumerable<string> governedSubjects)
    {
        // Null names never match, and the governed set is never consulted for them.
        return subjectDistinguishedName != null
            && issuerDistinguishedName != null
            && string.Equals(subjectDistinguishedName, issuerDistinguishedName, StringComparison.OrdinalIgnoreCase)
            && governedSubjects.Contains(subjectDistinguishedName, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The governed subject titles: the identity subject of each serving posture.
    /// </summary>
    public static IReadOnlyList<string> GovernedSubjects()
    {
        // The set is rebuilt on every call from the identities of both serving postures.
        return
        [
            MachineTrustGenerationPolicy.IdentityFor(ServingPosture.Server).SubjectDistinguishedName,
            MachineTrustGenerationPolicy.IdentityFor(ServingPosture.Standalone).SubjectDistinguishedName,
        ];
    }
}
