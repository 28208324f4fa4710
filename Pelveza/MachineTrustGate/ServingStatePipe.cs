using System.IO.Pipes;
using System.Text.Json;

namespace Pelveza.MachineTrustGate;

/// <summary>
/// The servicing pipe's wire: one connection, one request line, one answer line.
/// The request is the verb <see cref="ReadVerb"/>; the answer is a
/// <see cref="ServingStateReport"/> as one line of JSON.
/// </summary>
public static class ServingStatePipe
{
    /// <summary>The pipe name the host's servicing control surface listens on.</summary>
    public const string Name = "pelveza-servicing";

    /// <summary>The one verb that reads the serving state.</summary>
    public const string ReadVerb = "serving-state";

    /// <summary>Property names stay as declared and enum values travel by name.</summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = null,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
    };
}

/// <summary>
/// Asks the host for its serving state over the servicing pipe. Where the host never
/// answers — absent, stopped, hung — within the timeout, the answer is null.
/// </summary>
public sealed class ServingStatePipeClient
{
    private readonly string _pipeName;

    public ServingStatePipeClient(string pipeName = ServingStatePipe.Name)
    {
        _pipeName = pipeName;
    }

    public async Task<ServingStateReport?> ReadAsync(TimeSpan timeout, CancellationToken ct = default)
    {
        using var bounded = CancellationTokenSource.CreateLinkedTokenSource(ct);
        bounded.CancelAfter(timeout);
        try
        {
            await using var pipe = new NamedPipeClientStream(
                ".", _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(bounded.Token);
            using var reader = new StreamReader(pipe, leaveOpen: true);
            await using var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
            await writer.WriteLineAsync(ServingStatePipe.ReadVerb.AsMemory(), bounded.Token);
            var line = await reader.ReadLineAsync(bounded.Token);
            return line is null
                ? null
                : JsonSerializer.Deserialize<ServingStateReport>(line, ServingStatePipe.Json);
        }
        // The caller's own cancellation propagates; only the timeout turns into "not observed".
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return null;
        }
        catch (Exception e) when (e is IOException or JsonException or TimeoutException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
