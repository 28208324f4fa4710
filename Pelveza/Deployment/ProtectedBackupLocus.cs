namespace Pelveza.Deployment;

/// <summary>The reviewed default destination for a Pelveza backup artifact.</summary>
/// <remarks>
/// Under the deployment root described by <see cref="DeploymentLocus"/>, not under a profile: a per-user location
/// is reachable by that local user, so a backup written there would carry the entire institutional
/// database into a place that user could already rewrite.
/// <para>
/// Nothing here creates the directory or sets its permissions; the path is a recommendation an
/// operator reads.
/// </para>
/// </remarks>
public static class ProtectedBackupLocus
{
    /// <summary>
    /// Derived from DeploymentLocus.Root, so it moves with it. For example, a root of
    /// C:\ProgramData\Pelveza gives C:\ProgramData\Pelveza\Backups.
    /// </summary>
    public static string DefaultRoot => Path.Combine(DeploymentLocus.Root, "Backups");

    /// <summary>
    /// <c>true</c> when <paramref name="destination"/> is the reviewed location; <c>false</c> otherwise,
    /// which is a decision for an owner to notice, not a condition to refuse.
    /// </summary>
    public static bool IsProtectedDefault(string destination)
    {
        try
        {
            // Both sides are made absolute and stripped of a trailing separator, so "...\Backups\"
            // and "...\Backups" compare equal. A relative destination resolves against the current
            // directory. Case is ignored only on Windows, and a subfolder of the default is not
            // equal.
            return string.Equals(
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(destination)),
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(DefaultRoot)),
                OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        }
        catch
        {
            // GetFullPath throws on empty, null or malformed input. Any such destination counts as
            // not the default rather than failing the caller.
            return false;
        }
    }

    /// <summary>
    /// The text an operator is shown when they redirect a backup away from the protected default.
    /// </summary>
    /// <remarks>
    /// A warning rather than a refusal: a backup that is never taken also does not protect the
    /// institution. But the loss has to be stated rather than discovered at the worst moment: once a
    /// copy sits in a shared or operator-owned folder, no amount of protection on the running service
    /// helps, because there is a second copy already outside it.
    /// </remarks>
    public static string RedirectWarning(string destination) =>
        "This backup will be written outside the protected default location, to:\n\n  " + destination + "\n\n" +
        "A backup artifact contains the entire institutional database, including its operational history and\n" +
        "every stored access credential. Whoever can read this folder can read all of it. This destination's\n" +
        "protection is yours to set: Pelveza writes the artifact here as chosen and does not alter the folder's\n" +
        "ownership or permissions.";
}
