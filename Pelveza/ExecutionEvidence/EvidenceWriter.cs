using System.Text.Json;

namespace Pelveza.ExecutionEvidence;

/// <summary>Writes an evidence record as one whole file, never as an appended stream. The write
/// goes to a sibling temporary and is moved into place once complete, so no reader ever observes
/// a half-written record, and a record that was not written is never presented as if it were.</summary>
public static class EvidenceWriter
{
    // Each invocation writes its own file, keyed by family and invocation, rather than appending
    // to a shared one.
    public static bool TryWrite<T>(string family, string invocation, T record)
    {
        try
        {
            Directory.CreateDirectory(EvidenceLocus.Root);
            var destination = EvidenceLocus.PathFor(family, invocation);
            // The staging name sits in the same directory as the destination so the move stays a
            // rename within one volume.
            var staging = destination + ".writing";
            File.WriteAllText(staging, JsonSerializer.Serialize(record, Format));
            // The rename is atomic within the directory: a concurrent reader sees either no
            // file at the final path or the complete record, never a partial one.
            File.Move(staging, destination, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or NotSupportedException)
        {
            // Only I/O, access and unsupported-path failures are absorbed; serialization or
            // argument errors still propagate to the caller.
            return false;
        }
    }

    private static readonly JsonSerializerOptions Format = new() { WriteIndented = true };

    /// <summary>A per-invocation token made of the process id and the current UTC time. It is
    /// not a secret; its purpose is only to keep this run's file from being confused with a
    /// prior or a neighbouring run's.</summary>
    public static string NewInvocationId()
    {
        // Example: process 4660 at 09:05:07.123 UTC gives "1234-" followed by the date and
        // "090507123"; two calls in one process within the same millisecond yield the same token.
        return $"{Environment.ProcessId:x}-{DateTime.UtcNow:yyyyMMddHHmmssfff}";
    }
}
