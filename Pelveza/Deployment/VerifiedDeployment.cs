namespace Pelveza.Deployment;

/// <summary>
/// A deployment proven to be the governed one.
/// </summary>
/// <remarks>
/// Resolution never substitutes a local fallback, a remembered value, a newest-backup guess or a
/// similarly named object, because in this system a wrong database is not recoverable downstream.
/// </remarks>
/// <param name="Descriptor">The coordinates that were recorded and believed at the time.</param>
/// <param name="AnsweringClusterIdentifier">
/// The cluster identifier the server itself reported. Equal to the one in the
/// descriptor; stored rather than asserted, so "verified" is checkable and a caller cannot
/// obtain a verified deployment without having made the comparison.
/// </param>
public sealed record VerifiedDeployment(DeploymentDescriptor Descriptor, string AnsweringClusterIdentifier);

/// <summary>
/// The outcome of resolving which database this installation uses: either a
/// verified deployment, or a refusal with the reason.
/// </summary>
/// <remarks>
/// The reason is worded to be shown, because a caller that cannot connect is an
/// operator waiting on an explanation and not a program waiting on a code.
/// </remarks>
/// <param name="Deployment">Present when, and only when, the deployment was confirmed.</param>
/// <param name="Refusal">Present when, and only when, it was not.</param>
public sealed record DeploymentResolution(VerifiedDeployment? Deployment, string? Refusal);

/// <summary>
/// Resolves the database this installation uses, and refuses rather than guesses
/// when it cannot.
/// </summary>
/// <remarks>
/// A descriptor is a claim, not a fact: it is a file on a disk and is not itself
/// evidence of which database is governed. The connection is proof, and the
/// cluster identifier the server reports is what stops "a database answered"
/// from being read as "the governed database answered".
/// </remarks>
public static class DeploymentResolver
{
    /// <summary>
    /// Reads the recorded descriptor without connecting to anything.
    /// </summary>
    /// <remarks>
    /// A deployment is not a UI default, so an unreadable descriptor is a refusal, never a fallback.
    /// </remarks>
    public static (DeploymentDescriptor? Descriptor, string? Refusal) ReadRecorded(string? path = null)
    {
        // This uses the same locus rule as ResolveVerified, so reading without connecting inspects
        // exactly the file a verified resolution would.
        var locus = path ?? DeploymentLocus.DescriptorPath;
        var (descriptor, why) = DeploymentDescriptor.TryRead(locus);
        // TryRead always pairs a null descriptor with a reason. The fallback text only keeps the
        // message whole.
        if (descriptor is null) return (null, Refuse(locus, why ?? "it could not be confirmed"));

        return (descriptor, null);
    }

    /// <summary>
    /// Reads the recorded descriptor and confirms, by the server's own answer, that the cluster
    /// reached there is the one the descriptor records.
    /// </summary>
    public static DeploymentResolution ResolveVerified(string connectAs, string? path = null)
    {
        var locus = path ?? DeploymentLocus.DescriptorPath;

        // The file is read afresh on every call and nothing is cached, so a rebind's re-read sees
        // the file exactly as it was just written.
        var (descriptor, why) = DeploymentDescriptor.TryRead(locus);
        if (descriptor is null) return new(null, Refuse(locus, why ?? "it could not be confirmed"));

        string actual;
        try
        {
            // InvalidOperationException here includes the case where the server returned no
            // identifier. Exception types not listed propagate to the caller instead of becoming a
            // refusal.
            actual = ClusterIdentity.Read(descriptor, connectAs);
        }
        catch (Exception ex) when (ex is Npgsql.NpgsqlException or InvalidOperationException or TimeoutException)
        {
            return new(null,
                $"REFUSED. This installation's governed database could not be reached.\n\n" +
                $"The deployment descriptor names {descriptor.Host}:{descriptor.Port}/{descriptor.Database},\n" +
                $"and the server there did not answer ({ex.GetType().Name}).\n\n" +
                $"Nothing was attempted against any other database.");
        }

        // The comparison is ordinal on text, so the descriptor must hold the identifier exactly as
        // the server reports it. Leading zeros, spaces or any other formatting make it a mismatch.
        if (!string.Equals(actual, descriptor.ClusterSystemIdentifier, StringComparison.Ordinal))
        {
            return new(null,
                $"REFUSED. A PostgreSQL server answered, and it is not this installation's cluster.\n\n" +
                $"The deployment descriptor records cluster {descriptor.ClusterSystemIdentifier}\n" +
                $"at {descriptor.Host}:{descriptor.Port}/{descriptor.Database}.\n" +
                $"The server answering there is cluster {actual}.\n\n" +
                $"Connecting successfully is not evidence of reaching the right deployment. This is refused\n" +
                $"rather than repaired: a descriptor rewritten to whichever server currently answers would\n" +
                $"adopt a foreign cluster as this installation's own, which is precisely the outcome the\n" +
                $"identifier exists to make impossible.");
        }

        // What is stored is the server's answer, not the descriptor's value; this is the only path
        // that yields a VerifiedDeployment, and only after the comparison has passed.
        return new(new VerifiedDeployment(descriptor, actual), null);
    }

    /// <summary>
    /// The refusal names the path that was read, so an operator can find the one file without
    /// knowing the compiled-in locus.
    /// </summary>
    private static string Refuse(string path, string because) =>
        $"REFUSED. This installation's database could not be identified.\n\n" +
        $"Pelveza reads which governed deployment it uses from one file, and {because}:\n\n" +
        $"  {path}\n\n" +
        $"There is no fallback: no second location is consulted, no environment variable is read, and no\n" +
        $"default is assumed. Nothing was attempted against any database.";
}
