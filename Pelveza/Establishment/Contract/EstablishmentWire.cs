using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Pelveza.Establishment.Contract;

/// <summary>
/// The vocabulary of the establishment assessment — a serializable copy of the reasoning layer's
/// establishment shape, owned at this seam rather than referenced.
/// </summary>
public enum EstablishmentIntent { ProceedWithNoAdditionalMaterial }

/// <summary>
/// What the service did with a request. Over this copy of the vocabulary, not the source's.
/// </summary>
public enum EstablishmentRequestOutcome
{
    /// <summary>The service carried the proposition.</summary>
    Performed,
    /// <summary>The requested disposition was absent or refused, and the proposition was set aside.</summary>
    Refused,
    /// <summary>The service itself could not proceed; the proposed state is preserved and resumable.</summary>
    Resumable,
    /// <summary>No service listened; the proposition was not attempted at all.</summary>
    Unavailable,
    /// <summary>The observed-then-committed precondition was no longer met at commit.</summary>
    Stale
}

/// <summary>The disposition the service determines.</summary>
public sealed record EstablishmentDisposition(string WorldFingerprint, string ActLabel, string Detail);

/// <summary>Asks the service for its determination of an identified act. Sent without an inclination.</summary>
public sealed record ObserveRequest;

/// <summary>Asks the service to carry an assessment, with the observed determination it depends on.</summary>
public sealed record ProceedRequest(string WorldFingerprint, EstablishmentIntent Intent);

/// <summary>The service's answer to a request to proceed.</summary>
public sealed record EstablishmentReply(EstablishmentRequestOutcome Outcome, string Detail, EstablishmentDisposition Disposition);

/// <summary>
/// The service the caller contacts is not available — no pipe, refused access, or dropped link.
/// The caller must treat the assessment unproduced and must not attempt it itself.
/// </summary>
public sealed class EstablishmentUnavailableException : Exception
{
    public EstablishmentUnavailableException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>
/// The line wire for the establishment instrument. One connection carries one line: a JSON envelope
/// <c>{ verb, payload }</c> in, a JSON reply out.
/// </summary>
public static class EstablishmentPipe
{
    /// <summary>The pipe name.</summary>
    public const string Name = "pelveza-establishment";

    /// <summary>The verb for <see cref="ObserveRequest"/>, which has no members.</summary>
    public const string ObserveVerb = "observe";
    /// <summary>The verb for <see cref="ProceedRequest"/>.</summary>
    public const string ProceedVerb = "proceed";

    /// <summary>
    /// A null naming policy keeps property names exactly as declared in the records, so both ends
    /// must agree on PascalCase names.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = null };

    /// <summary>
    /// Payload carries the request's own serialized JSON, whose shape is chosen by Verb.
    /// </summary>
    public sealed record Envelope(string Verb, string Payload);
}

/// <summary>
/// The consuming module's side of the line. It holds the consumer's end — how to reach the
/// service — and reaches it over one connection. It does not perform the act here, and it does
/// not fall back to doing so if no service is there: the caller learns that nothing was attempted.
/// </summary>
public sealed class NamedPipeEstablishmentClient : IEstablishmentChannel
{
    private readonly string _pipeName;
    private readonly int _connectTimeoutMs;

    /// <summary>
    /// The defaults match the service's well-known pipe name; tests or other hosts may pass another
    /// name.
    /// </summary>
    public NamedPipeEstablishmentClient(string pipeName = EstablishmentPipe.Name, int connectTimeoutMs = 2000)
    {
        _pipeName = pipeName;
        _connectTimeoutMs = connectTimeoutMs;
    }

    public async Task<EstablishmentDisposition> ObserveAsync(ObserveRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var line = await RoundTripAsync(EstablishmentPipe.ObserveVerb, request, ct);
        // A JSON literal null deserializes to null and is treated as no answer rather than an
        // empty disposition.
        return JsonSerializer.Deserialize<EstablishmentDisposition>(line, EstablishmentPipe.Json)
               ?? throw new EstablishmentUnavailableException("The establishment service returned no disposition.");
    }

    public async Task<EstablishmentReply> ProceedAsync(ProceedRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var line = await RoundTripAsync(EstablishmentPipe.ProceedVerb, request, ct);
        return JsonSerializer.Deserialize<EstablishmentReply>(line, EstablishmentPipe.Json)
               ?? throw new EstablishmentUnavailableException("The establishment service returned no reply.");
    }

    private async Task<string> RoundTripAsync<T>(string verb, T request, CancellationToken ct)
    {
        // A fresh connection per call: each round trip sends one line and reads one line, then the
        // pipe is disposed.
        await using var pipe = new NamedPipeClientStream(
            ".", _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);

        // Unavailable is its own branch: the caller is told nothing was attempted, whichever of
        // no pipe, refused access, or a lost link prevented the attempt.
        try
        {
            // Timeout in milliseconds: the default of 2000 gives the service two seconds to accept
            // before the call is reported as unavailable.
            await pipe.ConnectAsync(_connectTimeoutMs, ct);
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException)
        {
            // Only connect failures are mapped here; an IOException during the write or read below
            // reaches the caller unwrapped.
            throw new EstablishmentUnavailableException(
                "The establishment service is not available. Nothing was attempted locally.", ex);
        }

        var envelope = new EstablishmentPipe.Envelope(verb, JsonSerializer.Serialize(request, EstablishmentPipe.Json));
        // AutoFlush pushes the envelope onto the pipe at once, so the service sees the full line
        // before the client blocks reading. Both wrappers leave the pipe open so that disposal of
        // the pipe stays with the await using above.
        using var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
        using var reader = new StreamReader(pipe, leaveOpen: true);
        // The envelope's Payload is itself a JSON string, so the request is serialized twice and
        // the service must parse twice.
        await writer.WriteLineAsync(JsonSerializer.Serialize(envelope, EstablishmentPipe.Json).AsMemory(), ct);

        var line = await reader.ReadLineAsync(ct);
        // A null line means the service closed the pipe before writing a reply; it is reported as
        // unavailable, although the request may already have been sent.
        return line ?? throw new EstablishmentUnavailableException("The establishment service closed the connection.");
    }
}
