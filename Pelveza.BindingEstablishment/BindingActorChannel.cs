using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Pelveza.BindingEstablishment;

/// <summary>
/// The bound local endpoint through which the system's one admitted caller asks the actor to establish, and through
/// which the actor reports the outcome.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class BindingActorChannel : IDisposable
{
    /// <summary>The pipe's own name.</summary>
    internal const string PipeName = "pelveza-binding-establishment";

    /// <summary>The request layout's version, carried in the frame's first four bytes.</summary>
    internal const int Version = 1;

    /// <summary>The service account of the only client the pipe admits.</summary>
    internal const string AdmittedCaller = @"NT SERVICE\Pelveza";

    /// <summary>The exact wire frame length: version + correlation id (16) + principal id (16).</summary>
    private const int RequestBytes = 4 + 16 + 16;

    /// <summary>
    /// Each accept replaces this with a new pipe, so RespondAsync and Dispose act on the pipe the
    /// latest accept created.
    /// </summary>
    private NamedPipeServerStream? _pipe;

    /// <summary>
    /// Allows LocalSystem and the local Administrators full control, and <see cref="AdmittedCaller"/> reading and
    /// writing.
    /// </summary>
    private static PipeSecurity BuildSecurity()
    {
        var security = new PipeSecurity();
        var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        var admittedCaller =
            (SecurityIdentifier)new NTAccount(AdmittedCaller).Translate(typeof(SecurityIdentifier));
        security.AddAccessRule(new PipeAccessRule(
            system, PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            administrators, PipeAccessRights.FullControl, AccessControlType.Allow));
        // The admitted account gets data and attribute access but not FullControl, so it cannot
        // change permissions or take ownership of the pipe.
        security.AddAccessRule(new PipeAccessRule(
            admittedCaller,
            PipeAccessRights.ReadData | PipeAccessRights.WriteData
            | PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes
            | PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes
            | PipeAccessRights.ReadPermissions | PipeAccessRights.Synchronize,
            AccessControlType.Allow));
        return security;
    }

    /// <summary>
    /// The bounded wait for one request; <c>null</c> on timeout, on a client other than <see cref="AdmittedCaller"/>,
    /// on a short or wrong-version frame, or on a zero principal.
    /// </summary>
    internal async Task<Request?> AcceptOneAsync(TimeSpan timeout, CancellationToken ct)
    {
        // Single instance: one request at a time.
        _pipe?.Dispose();
        _pipe = NamedPipeServerStreamAcl.Create(
            PipeName,
            PipeDirection.InOut,
            maxNumberOfServerInstances: 1,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous,
            inBufferSize: 0,
            outBufferSize: 0,
            BuildSecurity());

        // A single linked token bounds the connection wait and the frame read together, so the
        // timeout covers the whole request, not each step.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(timeout);
        try
        {
            await _pipe.WaitForConnectionAsync(timeoutCts.Token);
        }
        catch (OperationCanceledException)
        {
            // A timeout and a cancellation from the caller both end here as null.
            return null;
        }

        // The identity is checked before any byte is read, so a frame from another client is never
        // parsed.
        if (!ConnectedClientIsHost())
        {
            return null;
        }

        var buffer = new byte[RequestBytes];
        if (!await ReadExactAsync(buffer, timeoutCts.Token))
        {
            return null;
        }

        // BitConverter follows machine byte order; on little-endian Windows, version 1 arrives as
        // bytes 01 00 00 00.
        if (BitConverter.ToInt32(buffer, 0) != Version)
        {
            return null;
        }

        // This uses the same byte layout as Guid.ToByteArray, so the client must serialize both
        // identifiers that way.
        var correlation = new Guid(buffer.AsSpan(4, 16));
        var principal = new Guid(buffer.AsSpan(20, 16));
        return principal == Guid.Empty ? null : new Request(principal, correlation);
    }

    /// <summary>
    /// Whether the connected client's impersonated account translates to the same SID as <see cref="AdmittedCaller"/>.
    /// </summary>
    private bool ConnectedClientIsHost()
    {
        try
        {
            var expected =
                ((SecurityIdentifier)new NTAccount(AdmittedCaller).Translate(typeof(SecurityIdentifier))).Value;
            // Comparing SIDs rather than account names lets differently written names for the same
            // account match.
            return string.Equals(
                ((SecurityIdentifier)new NTAccount(_pipe!.GetImpersonationUserName())
                    .Translate(typeof(SecurityIdentifier))).Value,
                expected,
                StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception)
            when (exception is IdentityNotMappedException or IOException or InvalidOperationException)
        {
            // An unresolvable client identity is refused.
            return false;
        }
    }

    private async Task<bool> ReadExactAsync(byte[] buffer, CancellationToken ct)
    {
        var read = 0;
        while (read < buffer.Length)
        {
            var count = await _pipe!.ReadAsync(buffer.AsMemory(read), ct);
            // Zero bytes means the client closed before sending a full frame.
            if (count == 0)
            {
                return false;
            }

            read += count;
        }

        return true;
    }

    /// <summary>
    /// Reports one status frame — <c>(i32 status, i32 detail-byte-count, detail bytes)</c> — and flushes.
    /// Silent when no client is connected.
    /// </summary>
    internal async Task RespondAsync(BindingActorStatus status, string detail, CancellationToken ct)
    {
        // After a timeout, a refused identity or a client that has gone away, nothing is sent.
        if (_pipe is not { IsConnected: true })
        {
            return;
        }

        var reason = System.Text.Encoding.UTF8.GetBytes(detail);
        // The length counts UTF-8 bytes, not characters; for detail "ok", the frame is 10 bytes:
        // status, then 2, then 'o' and 'k'.
        var frame = new byte[8 + reason.Length];
        BitConverter.TryWriteBytes(frame.AsSpan(0, 4), (int)status);
        BitConverter.TryWriteBytes(frame.AsSpan(4, 4), reason.Length);
        reason.CopyTo(frame.AsSpan(8));
        await _pipe.WriteAsync(frame, ct);
        await _pipe.FlushAsync(ct);
    }

    public void Dispose()
    {
        _pipe?.Dispose();
        // Clearing the field makes a second Dispose, and any later RespondAsync, do nothing.
        _pipe = null;
    }

    /// <param name="PrincipalId">The principal the request names.</param>
    /// <param name="Correlation">The correlation identifier the request carries.</param>
    internal sealed record Request(Guid PrincipalId, Guid Correlation);
}
