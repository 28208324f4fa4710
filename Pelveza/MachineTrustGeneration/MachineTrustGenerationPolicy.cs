namespace Pelveza.MachineTrustGeneration;

/// <summary>
/// The named, mechanical certificate profile for the machine's own serving
/// material: the governed subject name, store, location, and algorithm, held as
/// a single explicit attributable policy surface rather than scattered literals.
/// </summary>
/// <remarks>
/// The standalone posture binds <c>CN=localhost</c>; the server posture binds
/// the machine's resolved serving name, with <c>localhost</c> kept as an
/// additional covering DNS name. The serving principal is the service account
/// the serving process runs under; the grant is administratively attributable.
/// </remarks>
public static class MachineTrustGenerationPolicy
{
    /// <summary>The fixed serving host name of the standalone posture.</summary>
    public const string SubjectHostName = "localhost";

    /// <summary>The standalone certificate subject: exactly <c>CN=localhost</c>.</summary>
    public const string SubjectDistinguishedName = "CN=localhost";

    /// <summary>The machine certificate store: the <c>My</c> (Personal) store.</summary>
    public const string StoreName = "My";

    /// <summary>The machine store location: local machine, not the user store.</summary>
    public const string StoreLocation = "LocalMachine";

    /// <summary>The certificate's RSA key size in bits.</summary>
    public const int RsaKeySizeBits = 2048;

    /// <summary>The fixed account the machine's serving process runs under.</summary>
    public const string ServingPrincipal = "NT SERVICE\\Pelveza";

    /// <summary>The self-signed certificate's validity, in years.</summary>
    public const int ValidityYears = 5;

    /// <summary>
    /// The serving identity each governed posture calls for: the standalone
    /// posture binds the single fixed <c>localhost</c> name; the server posture
    /// binds the machine's discovered serving name(s) as the certificate's
    /// subject and DNS names.
    /// </summary>
    /// <param name="posture">The serving posture to generate and bind under.</param>
    public static ServingIdentity IdentityFor(ServingPosture posture) =>
        posture switch
        {
            ServingPosture.Standalone => new ServingIdentity(
                SubjectHostName,
                new[] { SubjectHostName }),
            ServingPosture.Server => ServerIdentity(),
            _ => throw new ArgumentOutOfRangeException(nameof(posture)),
        };

    private static ServingIdentity ServerIdentity()
    {
        // Resolution happens on every call, so the server subject follows the machine's current
        // host name.
        var resolved = MachineServingName.Resolve();
        var names = new List<string>(resolved.DnsNames);
        // localhost is appended only when absent, ignoring case, so it is never listed twice; for
        // a host "web1" with qualified name "web1.corp.example" the names become those two plus
        // "localhost".
        if (!names.Contains(SubjectHostName, StringComparer.OrdinalIgnoreCase))
        {
            names.Add(SubjectHostName);
        }

        // The subject uses the short host name, not the qualified one, so lookups key on "CN="
        // plus that name.
        return new ServingIdentity(resolved.HostName, names);
    }
}
