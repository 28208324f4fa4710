using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pelveza.Deployment;

/// <summary>
/// The one file through which a Pelveza installation knows which governed database it
/// belongs to, and through which that knowledge is located.
/// </summary>
/// <remarks>
/// <para>
/// It is freestanding plain text, deliberately readable before any database connection exists.
/// Nothing inside the database can tell the installation where that database lives, so the
/// information the installation needs in order to connect cannot depend on connecting first.
/// </para>
/// <para>
/// It records two things that answer two different questions. <see cref="Host"/>,
/// <see cref="Port"/> and <see cref="Database"/> answer "where do I look" and may be
/// changed by an operator who has moved the deployment. <see cref="ClusterSystemIdentifier"/>
/// answers "would the thing I find there be the cluster I am configured against" and is not
/// an operator's setting at all: it is what the server itself reports.
/// </para>
/// <para>
/// The location this file is read from is compiled in, under the protected system location for
/// the installation. No environment variable is consulted, because the variable that would have
/// relocated the file is the variable that relocates the data. There is no second, debug-only or
/// relocatable locus.
/// </para>
/// </remarks>
/// <param name="Host">
/// The host computer the governed database is reachable on. Part of where to look; changeable
/// by an operator who has moved the deployment.
/// </param>
/// <param name="Port">
/// The port the governed database is reachable on.
/// </param>
/// <param name="Database">
/// The catalogue within the cluster that the installation uses. The one element of the descriptor
/// that a database rebind is allowed to change, and only within the cluster named by
/// <paramref name="ClusterSystemIdentifier"/>.
/// </param>
/// <param name="ClusterSystemIdentifier">
/// The identifier of the PostgreSQL cluster this installation belongs to, as reported by the
/// server itself through <c>pg_control_system()</c>. This is what turns "a database answered
/// at this address" into "the governed database answered", and it is deliberately not an
/// element a database rebind may change: the rebind exists because a database is subordinate
/// to the cluster that holds it, so the identifier of that cluster is a fact about the
/// installation and not about the database it currently uses.
/// </param>
public sealed record DeploymentDescriptor(
    [property: JsonPropertyName("host")] string Host,
    [property: JsonPropertyName("port")] int Port,
    [property: JsonPropertyName("database")] string Database,
    [property: JsonPropertyName("clusterSystemIdentifier")] string ClusterSystemIdentifier)
{
    /// <summary>
    /// Writes <paramref name="descriptor"/> to <paramref name="path"/> through a staging file, then reads it back
    /// and reports whether what was read equals what was written.
    /// </summary>
    public static (bool Written, string Detail) WriteAtomic(DeploymentDescriptor descriptor, string path)
    {
        try
        {
            var directory = Path.GetDirectoryName(path);
            // An empty directory part means the path is a bare file name, written relative to the
            // current directory; in that case there is nothing to create.
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

            // The staging file sits beside the target, so the move is a rename within one
            // directory. Any staging file left behind by an earlier failed run is simply
            // overwritten.
            var staging = path + ".writing";
            File.WriteAllText(staging, JsonSerializer.Serialize(descriptor, Format));
            File.Move(staging, path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Only these three exception types become a refusal; any other exception propagates to
            // the caller.
            return (false, $"the deployment descriptor could not be written to '{path}' ({ex.GetType().Name}).");
        }

        // Reading it back is what shows that the write landed where it will be read from,
        // and that is learned here rather than afterwards.
        var (read, why) = TryRead(path);
        if (read is null) return (false, $"the deployment descriptor was written and could not be read back: {why}");
        // Records compare by value, so all four fields must survive the JSON round trip for this
        // check to pass.
        if (read != descriptor) return (false, "the deployment descriptor was written and reads back as something else.");

        return (true, $"the deployment descriptor is written and re-read at '{path}'.");
    }

    /// <summary>Reads the descriptor from <paramref name="path"/>, or returns <c>null</c> together with why.</summary>
    public static (DeploymentDescriptor? Descriptor, string? Refusal) TryRead(string path)
    {
        if (!File.Exists(path)) return (null, "it does not exist");

        DeploymentDescriptor? descriptor;
        try
        {
            // A property missing from the JSON leaves its constructor parameter at its default:
            // null for the strings and 0 for Port. The checks below refuse both.
            descriptor = JsonSerializer.Deserialize<DeploymentDescriptor>(File.ReadAllText(path));
        }
        catch (JsonException)
        {
            return (null, "it is not readable as JSON");
        }
        catch (IOException)
        {
            return (null, "it could not be opened");
        }
        catch (UnauthorizedAccessException)
        {
            return (null, "this account may not read it");
        }

        // A file whose whole content is the JSON literal null deserializes to null rather than
        // throwing.
        if (descriptor is null) return (null, "it contains no deployment descriptor");

        if (string.IsNullOrWhiteSpace(descriptor.Host)) return (null, "it names no host");

        // A missing "port" reads as 0 and is refused here, along with anything outside 1 to 65535.
        if (descriptor.Port is <= 0 or > 65535) return (null, "it names no usable port");

        if (string.IsNullOrWhiteSpace(descriptor.Database)) return (null, "it names no database");

        if (string.IsNullOrWhiteSpace(descriptor.ClusterSystemIdentifier))
            return (null, "it names no cluster system identifier, so the cluster it points at cannot be confirmed");

        return (descriptor, null);
    }

    /// <summary>
    /// Indented output keeps the file readable by an operator. A single shared options instance is
    /// reused for every write.
    /// </summary>
    private static readonly JsonSerializerOptions Format = new() { WriteIndented = true };
}
