using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Pelveza.ServiceHost.Discovery;
using Xunit;

namespace Pelveza.Tests;

// Desks and library discovery (Enterprise edition). The desk admission tests, over the desks
// table, are in DeskTests.Admission.cs.
public sealed partial class DeskTests
{
    [Fact]
    public async Task Library_discovery_answers_a_probe_on_loopback()
    {
        int port;
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) port = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        builder.Configuration["Discovery:Address"] = "127.0.0.1";
        builder.Configuration["Discovery:Port"] = port.ToString();
        builder.Services.AddHostedService<LibraryDiscoveryService>();
        await using var app = builder.Build();
        await app.StartAsync();

        // The service binds on its own thread once started, so the desk probes until it is answered.
        using var desk = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var reply = desk.ReceiveAsync();
        for (var tries = 0; !reply.IsCompleted && tries < 50; tries++)
        {
            await desk.SendAsync(Encoding.UTF8.GetBytes(LibraryDiscoveryService.Probe), new IPEndPoint(IPAddress.Loopback, port));
            await Task.WhenAny(reply, Task.Delay(200));
        }

        Assert.True(reply.IsCompleted, "Discovery did not answer.");
        Assert.Equal("Pelveza", JsonDocument.Parse((await reply).Buffer).RootElement.GetProperty("service").GetString());
    }
}
