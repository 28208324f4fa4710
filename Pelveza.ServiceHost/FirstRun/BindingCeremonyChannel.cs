using System.IO.Pipes;

namespace Pelveza.ServiceHost.FirstRun;

/// <summary>
/// The host's end of the binding actor's channel (Pelveza.BindingEstablishment's BindingActorChannel): it asks the actor to
/// establish the installation binding for the authenticated first administrator and reads the
/// status the actor reports. The frames are the actor's own: the request is
/// <c>(i32 version, correlation id, principal id)</c>, the reply <c>(i32 status, i32 detail-byte-count,
/// detail bytes)</c>, in machine byte order. On Windows the pipe admits only <c>NT SERVICE\Pelveza</c>;
/// where no actor listens, the answer is <see cref="ChannelStatus.Unavailable"/>.
/// </summary>
public sealed class BindingCeremonyChannel
{
    /// <summary>The actor's statuses keep its wire numbers; Unavailable means no actor answered.</summary>
    public enum ChannelStatus
    {
        Established = 0,
        Converged = 1,
        Refused = 2,
        Failed = 3,
        Unavailable = 4,
    }

    private const string PipeName = "pelveza-binding-establishment";
    private const int Version = 1;
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan ReplyTimeout = TimeSpan.FromMinutes(2);

    public async Task<ChannelStatus> EstablishAsync(Guid principal, CancellationToken ct = default)
    {
        using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            await pipe.ConnectAsync(ConnectTimeout, ct);
        }
        catch (Exception exception) when (exception is TimeoutException or IOException)
        {
            return ChannelStatus.Unavailable;
        }

        var request = new byte[4 + 16 + 16];
        BitConverter.TryWriteBytes(request.AsSpan(0, 4), Version);
        Guid.NewGuid().TryWriteBytes(request.AsSpan(4, 16));
        principal.TryWriteBytes(request.AsSpan(20, 16));

        using var reply = CancellationTokenSource.CreateLinkedTokenSource(ct);
        reply.CancelAfter(ReplyTimeout);
        var header = new byte[8];
        try
        {
            await pipe.WriteAsync(request, reply.Token);
            await pipe.FlushAsync(reply.Token);
            // The actor closes without replying when it refuses the caller or the frame.
            if (!await ReadExactAsync(pipe, header, reply.Token))
            {
                return ChannelStatus.Failed;
            }
        }
        catch (Exception exception) when (exception is IOException
            || (exception is OperationCanceledException && !ct.IsCancellationRequested))
        {
            return ChannelStatus.Failed;
        }

        var status = BitConverter.ToInt32(header, 0);
        return status is >= 0 and <= (int)ChannelStatus.Failed ? (ChannelStatus)status : ChannelStatus.Failed;
    }

    private static async Task<bool> ReadExactAsync(Stream stream, byte[] buffer, CancellationToken ct)
    {
        var read = 0;
        while (read < buffer.Length)
        {
            var count = await stream.ReadAsync(buffer.AsMemory(read), ct);
            if (count == 0)
            {
                return false;
            }

            read += count;
        }

        return true;
    }
}
