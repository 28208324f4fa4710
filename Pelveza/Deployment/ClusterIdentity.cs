using Npgsql;

namespace Pelveza.Deployment;

/// <summary>
/// Reads the identifier of the PostgreSQL cluster a connection actually reached.
/// </summary>
/// <remarks>
/// This is the measurement that converts "something answered on port 5432" into "the cluster
/// that holds this installation's database answered", and it is taken from the server rather
/// than believed from the file, because a descriptor is a claim and the running cluster is the
/// fact.
/// </remarks>
public static class ClusterIdentity
{
    /// <summary>
    /// Reads the cluster identifier at the coordinate the descriptor names.
    /// </summary>
    /// <remarks>
    /// <c>pg_control_system()</c> returns the same value for every database in a cluster, which is
    /// what makes it a statement about the cluster and not about a database within it.
    /// </remarks>
    public static string Read(DeploymentDescriptor descriptor, string connectAs)
    {
        // Both the connection and the command are disposed when Read returns or throws, so a
        // failed read leaves no connection open. The caller, ResolveVerified, turns
        // NpgsqlException, InvalidOperationException and TimeoutException from here into a
        // refusal.
        using var connection = new NpgsqlConnection(ConnectionStringFor(descriptor, connectAs));
        connection.Open();

        using var command = new NpgsqlCommand("select system_identifier from pg_control_system()", connection);
        // The identifier is handed back as text, so that it can be compared ordinally with the
        // string the descriptor records. A null result is raised as InvalidOperationException,
        // which callers treat the same as an unreachable server.
        return command.ExecuteScalar()?.ToString()
               ?? throw new InvalidOperationException("the server returned no system identifier.");
    }

    /// <summary>
    /// Builds the connection string for a coordinate the descriptor already records.
    /// </summary>
    /// <remarks>
    /// Connects as <paramref name="connectAs"/> without SSL and gives up after ten seconds.
    /// </remarks>
    public static string ConnectionStringFor(DeploymentDescriptor descriptor, string connectAs)
    {
        var builder = new NpgsqlConnectionStringBuilder
        {
            Host = descriptor.Host,
            Port = descriptor.Port,
            Database = descriptor.Database,
            Username = connectAs,
            SslMode = SslMode.Disable,

            // An absent server is refused after ten seconds rather than waited on.
            Timeout = 10
        };

        return builder.ConnectionString;
    }
}
