using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using Pelveza.Establishment;
using Pelveza.MachineTrustGate;

namespace Pelveza.ServiceHost;

/// <summary>
/// What the servicing pipe may ask of the host: its serving state, read from the holder the
/// startup gates mark. The host itself is held for its log.
/// </summary>
public sealed class ServicingControlApi
{
    private readonly WebApplication _app;
    private readonly ServingStateHolder _holder;

    public ServicingControlApi(WebApplication app, ServingStateHolder holder)
    {
        _app = app;
        _holder = holder;
    }

    public ServingStateReport ReadServingState() => _holder.Current;

    internal ILogger Logger => _app.Logger;
}

/// <summary>
/// The service-control command surface: a named pipe, one connection, one request line, one
/// answer line (<see cref="ServingStatePipe"/>). It serves until cancelled.
/// </summary>
public sealed class ServicingControlSurface
{
    private readonly ServicingControlApi _api;
    private readonly string _pipeName;

    public ServicingControlSurface(ServicingControlApi api, string pipeName = ServingStatePipe.Name)
    {
        _api = api;
        _pipeName = pipeName;
    }

    public async Task RunAsync(CancellationToken ct)
    {
        // The next instance is created before the current connection is answered, so the pipe
        // never stands without a listener between two clients.
        var next = Create();
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var pipe = next;
                await using (pipe)
                {
                    await pipe.WaitForConnectionAsync(ct);
                    next = Create();
                    try
                    {
                        await AnswerAsync(pipe, ct);
                    }
                    catch (IOException e)
                    {
                        // A client that goes away mid-answer ends only its own connection.
                        _api.Logger.LogDebug(e, "A servicing pipe connection ended before its answer.");
                    }
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        finally
        {
            await next.DisposeAsync();
        }
    }

    private async Task AnswerAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        using var reader = new StreamReader(pipe, leaveOpen: true);
        await using var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
        var line = await reader.ReadLineAsync(ct);
        // A client that connects and closes without a line gets no answer; an unknown verb is
        // answered with nothing either, so the surface names no other command.
        if (line?.Trim() != ServingStatePipe.ReadVerb) return;
        var answer = JsonSerializer.Serialize(_api.ReadServingState(), ServingStatePipe.Json);
        await writer.WriteLineAsync(answer.AsMemory(), ct);
    }

    /// <summary>
    /// On Windows the pipe is created with its access list in place, so there is no window with
    /// default permissions. Elsewhere the ACL API does not exist and a plain pipe (a Unix domain
    /// socket) is created with the file permissions of this process.
    /// </summary>
    private NamedPipeServerStream Create() => OperatingSystem.IsWindows()
        ? NamedPipeServerStreamAcl.Create(
            _pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, BuildPipeSecurity())
        : new NamedPipeServerStream(
            _pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

    /// <summary>
    /// LocalSystem and Administrators have full control; the establishment and operator services,
    /// which hold service-control authority over Pelveza, may read and write.
    /// </summary>
    private static PipeSecurity BuildPipeSecurity()
    {
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        foreach (var service in new[] { "PelvezaEstablishment", "PelvezaOperator" })
            security.AddAccessRule(new PipeAccessRule(EstablishmentPipeServer.VirtualServiceAccountSid(service),
                PipeAccessRights.ReadWrite | PipeAccessRights.Synchronize, AccessControlType.Allow));
        return security;
    }
}
