namespace Pelveza.Deployment;

/// <summary>
/// Records a changed database name in the deployment descriptor, and does not record it at
/// all unless the intent can be proven to mean the same deployment.
/// </summary>
/// <remarks>
/// This is the cross-system rebind. A database is a subordinate unit of the cluster that holds
/// it, so recovering into a fresh catalogue produces a new governed <i>database</i> while every
/// database that came before it remains where it was. An installation that found its database
/// only by name would be unable to follow its own history, and "recover night before last" would
/// have no meaning for it.
/// </remarks>
public static class DeploymentRebind
{
    /// <summary>
    /// Points the deployment descriptor at a different database, and only at a different
    /// database.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The cluster identifier is read from the file and written back unchanged, always. It is
    /// what keeps "a database answered" meaning "the governed database answered" after this
    /// method returns: a rebind that allowed that element to change would be the one operation
    /// that removed the distinction the whole resolver is built on.
    /// </para>
    /// <para>
    /// The existing binding is confirmed by the server's own answer before the file is touched,
    /// and the new one is confirmed again from the file as written. A name that cannot be
    /// confirmed is not left recorded, because "the file says X" and "Pelveza can go
    /// there" are not the same statement.
    /// </para>
    /// </remarks>
    public static (bool Recorded, string Detail) ToDatabase(string newDatabase, string connectAs, string? path = null)
    {
        // Whitespace-only names are refused too, because TryRead would refuse the resulting file
        // as naming no database.
        if (string.IsNullOrWhiteSpace(newDatabase))
            return (false, "REFUSED. No database was named, and a rebind to nothing is not a transition.");

        // Reading and writing here are the same file by construction.
        var locus = path ?? DeploymentLocus.DescriptorPath;
        // Verifying before writing means a descriptor that already points at an unreachable or
        // foreign cluster is never rewritten. Its cluster identifier therefore cannot be carried
        // forward into a new binding.
        var existing = DeploymentResolver.ResolveVerified(connectAs, locus);
        if (existing.Deployment is not { } current)
            return (false, "REFUSED. The existing deployment binding could not be confirmed, so nothing was rebound." +
                           Environment.NewLine + Environment.NewLine + existing.Refusal);

        // This verified descriptor is both the source of the rebound copy and what gets written
        // back if the rebind fails; the with expression leaves it unchanged.
        var descriptor = current.Descriptor;

        // Naming the database a deployment already uses is not a rebind and is answered as a
        // success rather than a refusal, so that re-running the same command is harmless.
        if (string.Equals(descriptor.Database, newDatabase, StringComparison.Ordinal))
            return (true, $"The deployment descriptor already names '{newDatabase}'. Nothing was changed.");

        // The element an operator may change, and the only element this method changes.
        // Host, port and cluster identifier are carried across as they were read.
        var rebound = descriptor with { Database = newDatabase };

        var (written, detail) = DeploymentDescriptor.WriteAtomic(rebound, locus);
        if (!written) return (false, "REFUSED. " + detail + " The deployment descriptor is unchanged.");

        // The confirmation is made from the FILE, not from the request: a write that
        // lands somewhere else would otherwise be learned about later and somewhere
        // harder to find.
        var reread = DeploymentResolver.ResolveVerified(connectAs, locus);
        // ResolveVerified already refuses a mismatch, so a non-null Deployment implies equality.
        // The explicit comparison ties success to the identifier carried over from the previous
        // descriptor.
        if (reread.Deployment is { } wrote &&
            string.Equals(wrote.AnsweringClusterIdentifier, descriptor.ClusterSystemIdentifier, StringComparison.Ordinal))
        {
            return (true, $"The deployment descriptor is rebound from '{descriptor.Database}' to '{newDatabase}' " +
                          $"within cluster {descriptor.ClusterSystemIdentifier}, and re-read.");
        }

        // The new database did not resolve to the same cluster. Put the previous
        // deployment back rather than leaving the installation half-moved, and say
        // why the move was refused.
        var (restored, restoreDetail) = DeploymentDescriptor.WriteAtomic(descriptor, locus);

        // The previous deployment is back, or it is not. Either way the rebind is refused.
        return (false,
            $"REFUSED. '{newDatabase}' could not be confirmed within this installation's cluster, so the\n" +
            $"rebind was not completed.\n\n" +
            $"{reread.Refusal ?? "the new coordinate answered as a different cluster."}\n\n" +
            (restored
                ? $"The descriptor is restored to '{descriptor.Database}'."
                : "THE DESCRIPTOR COULD NOT BE RESTORED: " + restoreDetail));
    }
}
