using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace Pelveza.ServiceHost.Discovery;

/// <summary>
/// Lets desks find this library's host (Enterprise edition): it answers a UDP datagram reading
/// <see cref="Probe"/> with <c>{service: "Pelveza", host, urls}</c>, the machine's name and the
/// addresses the host listens on. Listens on <c>Discovery:Address</c> (default every interface) and
/// <c>Discovery:Port</c> (default 5178, the host's own port number).
/// </summary>
public sealed class LibraryDiscoveryService(IConfiguration configuration, IServer server) : BackgroundService
{
    public const string Probe = "PELVEZA-DISCOVER";
    public const int DefaultPort = 5178;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var address = IPAddress.TryParse(configuration["Discovery:Address"], out var configured) ? configured : IPAddress.Any;
        var port = int.TryParse(configuration["Discovery:Port"], out var configuredPort) ? configuredPort : DefaultPort;
        using var udp = new UdpClient(new IPEndPoint(address, port));
        while (!stoppingToken.IsCancellationRequested)
        {
            var received = await udp.ReceiveAsync(stoppingToken);
            if (Encoding.UTF8.GetString(received.Buffer) != Probe) continue;

            var urls = server.Features.Get<IServerAddressesFeature>()?.Addresses.ToArray() ?? [];
            var answer = JsonSerializer.SerializeToUtf8Bytes(new { service = "Pelveza", host = Environment.MachineName, urls });
            await udp.SendAsync(answer, received.RemoteEndPoint, stoppingToken);
        }
    }
}
