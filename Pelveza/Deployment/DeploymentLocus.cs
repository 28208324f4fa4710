namespace Pelveza.Deployment;

/// <summary>The compiled-in, protected location of the single deployment descriptor a run reads.</summary>
/// <remarks>
/// One locus in every build, with no relocation: no environment variable is consulted, and there is
/// no debug-only locus distinct from production.
///
/// The directory lives under the protected system root rather than the per-user application-data root
/// so that an operator who can write there can already rewrite the service manager's own registration:
/// pointing the descriptor at another database adds nothing. The root is "%ProgramData%\Pelveza".
///
/// This class names only the candidate location. Whether the file there
/// may be believed is established elsewhere, by verification against the server itself, and the
/// location's own permissions are no part of that proof, because the descriptor is freestanding text
/// and no database connection exists at the moment it is read.
/// </remarks>
public static class DeploymentLocus
{
    /// <summary>
    /// The name is fixed, and DescriptorPath recomputes the path on every access. The file a run
    /// reads and the file a rebind writes are therefore the same unless a caller passes an explicit
    /// path.
    /// </summary>
    public const string FileName = "deployment.json";

    /// <summary>The protected directory that holds the deployment descriptor.</summary>
    public static string Root =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Pelveza");

    /// <summary>The full path of the deployment descriptor.</summary>
    public static string DescriptorPath =>
        Path.Combine(Root, FileName);
}
