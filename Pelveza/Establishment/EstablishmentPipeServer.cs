using System.Buffers;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Pelveza.Establishment.Contract;

namespace Pelveza.Establishment;

/// <summary>
/// The establishment boundary's pipe endpoint. One connection, one request,
/// one answer — line-framed JSON on a Windows named pipe <i>instance</i>.
/// </summary>
public sealed class EstablishmentPipeServer
{
    private readonly EstablishmentEndpoint endpoint;
    private readonly string pipeName;

    /// <summary>LocalSystem and Administrators have full control; interactive users and the operator service may read and write.</summary>
    internal static PipeSecurity BuildPipeSecurity()
    {
        // The rules below are the whole access list; a principal not named here gets no access to
        // the pipe.
        var security = new PipeSecurity();

        var localSystem = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        var interactive = new SecurityIdentifier(WellKnownSidType.InteractiveSid, null);

        security.AddAccessRule(new PipeAccessRule(localSystem, PipeAccessRights.FullControl,
            AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(administrators, PipeAccessRights.FullControl,
            AccessControlType.Allow));
        // Interactive users get data and attribute access but not ownership or permission changes,
        // so a desktop client can talk to the pipe without being able to alter its ACL.
        security.AddAccessRule(new PipeAccessRule(interactive,
            PipeAccessRights.ReadData | PipeAccessRights.WriteData | PipeAccessRights.ReadExtendedAttributes
            | PipeAccessRights.WriteExtendedAttributes | PipeAccessRights.ReadAttributes
            | PipeAccessRights.WriteAttributes | PipeAccessRights.ReadPermissions
            | PipeAccessRights.Synchronize,
            AccessControlType.Allow));
        // Same rights as interactive users, granted to the operator's virtual service account so
        // it can connect when running as a service rather than from a logged-on session.
        security.AddAccessRule(new PipeAccessRule(OperatorServiceSid,
            PipeAccessRights.ReadData | PipeAccessRights.WriteData | PipeAccessRights.ReadExtendedAttributes
            | PipeAccessRights.WriteExtendedAttributes | PipeAccessRights.ReadAttributes
            | PipeAccessRights.WriteAttributes | PipeAccessRights.ReadPermissions
            | PipeAccessRights.Synchronize,
            AccessControlType.Allow));

        return security;
    }

    /// <summary>
    /// A virtual service account's SID — S-1-5-80 plus the SHA-1 of the
    /// upper-cased UTF-16 service name split into five 32-bit subauthorities.
    /// This is how <c>NT SERVICE\&lt;name&gt;</c> principals are identified.
    /// </summary>
    public static SecurityIdentifier VirtualServiceAccountSid(string serviceName)
    {
        // Upper-casing before hashing makes the SID independent of how the service name is cased;
        // UTF-16 matches the encoding the name is hashed in.
        var hash = SHA1.HashData(Encoding.Unicode.GetBytes(serviceName.ToUpperInvariant()));

        var subauthorities = new uint[5];
        for (var index = 0; index < 5; index++)
        {
            // Reads the 20-byte hash in consecutive 4-byte slices in the platform's byte order,
            // giving five subauthorities.
            subauthorities[index] = BitConverter.ToUInt32(hash, index * 4);
        }

        return new SecurityIdentifier($"S-1-5-80-{subauthorities[0]}-{subauthorities[1]}-{subauthorities[2]}-{subauthorities[3]}-{subauthorities[4]}");
    }

    /// <summary>
    /// Computed once at type load because every pipe instance built by BuildPipeSecurity reuses it.
    /// </summary>
    private static readonly SecurityIdentifier OperatorServiceSid =
        VirtualServiceAccountSid("PelvezaOperator");

    public EstablishmentPipeServer(EstablishmentEndpoint endpoint, string pipeName = EstablishmentPipe.Name)
    {
        this.endpoint = endpoint;
        this.pipeName = pipeName;
    }

    /// <summary>Accept one connection, answer one request.</summary>
    public async Task ServeOnceAsync(CancellationToken ct = default)
    {
        // Unlimited instances (-1) let a new instance be created for each ServeOnceAsync call
        // while an earlier one is still closing; the ACL is applied at creation so there is no
        // window with default permissions.
        var pipe = NamedPipeServerStreamAcl.Create(
            pipeName,
            PipeDirection.InOut,
            maxNumberOfServerInstances: -1,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous,
            inBufferSize: 0,
            outBufferSize: 0,
            pipeSecurity: BuildPipeSecurity(),
            HandleInheritability.None,
            additionalAccessRights: 0);
        try
        {
            // Cancellation here abandons the wait, and the finally block still disposes the pipe.
            await pipe.WaitForConnectionAsync(ct);
            // Both wrappers leave the pipe open so that Disconnect and DisposeAsync below still
            // act on a live stream after the wrappers are disposed.
            using (var reader = new StreamReader(pipe, leaveOpen: true))
            using (var writer = new StreamWriter(pipe, leaveOpen: true)
            {
                AutoFlush = true,
            })
            {
                var line = await reader.ReadLineAsync(ct);
                // A client that connects and closes without sending a line gets no answer.
                if (line is null)
                {
                    return;
                }

                // Exactly one line is read and one written; anything the client sends after its
                // first line is ignored.
                await writer.WriteLineAsync((await AnswerAsync(line, ct)).AsMemory(), ct);
                await writer.FlushAsync(ct);
            }

            // The client may already have gone after reading its reply, so Disconnect is only
            // attempted on a connected pipe.
            if (pipe.IsConnected)
            {
                // Wait until the client has read the reply so Disconnect does not discard it.
                try
                {
                    pipe.WaitForPipeDrain();
                }
                catch (IOException)
                {
                    // The client closed its end while the reply was being drained.
                }

                pipe.Disconnect();
            }
        }
        finally
        {
            await pipe.DisposeAsync();
        }
    }

    /// <summary>
    /// Answers one request line with one serialised reply; a request that
    /// cannot be understood is answered with a refusal.
    /// </summary>
    internal async Task<string> AnswerAsync(string line, CancellationToken ct)
    {
        EstablishmentPipe.Envelope? envelope;
        try
        {
            // Only a malformed envelope is caught here; other exceptions from deserialisation
            // propagate to the caller.
            envelope = JsonSerializer.Deserialize<EstablishmentPipe.Envelope>(line, EstablishmentPipe.Json);
        }
        catch (JsonException)
        {
            return Refusal("The request could not be understood.");
        }

        // The literal JSON null deserialises without error to a null envelope.
        if (envelope is null)
        {
            return Refusal("The request was empty.");
        }

        // Payload parsing is caught separately so a good envelope with a bad payload gets its own
        // refusal text.
        try
        {
            switch (envelope.Verb)
            {
                case EstablishmentPipe.ObserveVerb:
                {
                    var request = JsonSerializer.Deserialize<ObserveRequest>(envelope.Payload, EstablishmentPipe.Json);
                    if (request is null)
                    {
                        return Refusal("The observation request could not be understood.");
                    }

                    // Exceptions from the endpoint other than JsonException are not turned into
                    // refusals and leave ServeOnceAsync without an answer.
                    var disposition = await endpoint.ObserveAsync(request, ct);
                    return JsonSerializer.Serialize(disposition, EstablishmentPipe.Json);
                }
                case EstablishmentPipe.ProceedVerb:
                {
                    var request = JsonSerializer.Deserialize<ProceedRequest>(envelope.Payload, EstablishmentPipe.Json);
                    if (request is null)
                    {
                        return Refusal("The request could not be understood.");
                    }

                    var reply = await endpoint.ProceedAsync(request, ct);
                    return JsonSerializer.Serialize(reply, EstablishmentPipe.Json);
                }
                default:
                    return Refusal($"'{envelope.Verb}' is not a request this boundary accepts.");
            }
        }
        catch (JsonException)
        {
            return Refusal("The request payload could not be understood.");
        }
    }

    /// <summary>
    /// Every refusal reports Refused with an empty, Unknown disposition, so a client
    /// cannot tell a parse failure from an out-of-order step by outcome alone, only by detail.
    /// </summary>
    private static string Refusal(string detail) =>
        JsonSerializer.Serialize(
            new EstablishmentReply(
                EstablishmentRequestOutcome.Refused,
                detail,
                new EstablishmentDisposition(string.Empty, "Unknown", "No observation was made for a request that could not be understood.")),
            EstablishmentPipe.Json);
}
