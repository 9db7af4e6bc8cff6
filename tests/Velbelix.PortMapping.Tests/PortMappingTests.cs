using System.Net;
using System.Net.Sockets;
using Velbelix.PortMapping.AdminClient;
using Velbelix.PortMapping.Shared;

namespace Velbelix.PortMapping.Tests;

public sealed class PortMappingTests
{
    [Fact]
    public async Task Tunnel_carries_bytes_from_the_local_endpoint_to_the_mapped_port_and_back()
    {
        using var echo = new TcpListener(IPAddress.Loopback, 0);
        echo.Start();
        _ = EchoAsync(echo);
        await using var hosts = await TestHosts.StartAsync(((IPEndPoint)echo.LocalEndpoint).Port);
        await hosts.StartAgentAsync("test-enrollment-key");
        var machine = await hosts.WaitForMachineAsync(m => m.Online);
        var mapping = Assert.Single((await hosts.Api.GetDirectoryAsync()).Mappings, m => m.MachineId == machine.Id);

        var tunnel = await hosts.Api.CreateTunnelAsync(machine.Id, mapping.Id);
        Assert.Equal(TunnelState.Active, (await hosts.Api.GetTunnelStatusAsync(tunnel.SessionId, CancellationToken.None)).State);
        using var endpoint = LocalTunnelEndpoint.Start(hosts.Options, tunnel.SessionId);
        using var first = new TcpClient();
        using var second = new TcpClient();
        await first.ConnectAsync(IPAddress.Loopback, endpoint.Port);
        await second.ConnectAsync(IPAddress.Loopback, endpoint.Port);

        Assert.Equal("second", await RoundTripAsync(second, "second"));
        Assert.Equal("first", await RoundTripAsync(first, "first"));
        await hosts.Api.StopTunnelAsync(tunnel.SessionId);
        Assert.Equal(TunnelState.Stopped, (await hosts.Api.GetTunnelStatusAsync(tunnel.SessionId, CancellationToken.None)).State);
    }

    [Fact]
    public void Server_url_gets_https_and_the_api_port_when_the_address_has_no_scheme()
    {
        Assert.Equal("https://remote.example:8443", new ClientOptions(" remote.example ", 8443, 7443, "", "").ServerUrl);
        Assert.Equal("http://127.0.0.1:5080", new ClientOptions("http://127.0.0.1", 5080, 7443, "", "").ServerUrl);
    }

    private static async Task<string> RoundTripAsync(TcpClient client, string text)
    {
        var stream = client.GetStream();
        await stream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(text));
        var back = new byte[text.Length];
        await stream.ReadExactlyAsync(back).AsTask().WaitAsync(TimeSpan.FromSeconds(10));
        return System.Text.Encoding.UTF8.GetString(back);
    }

    private static async Task EchoAsync(TcpListener listener)
    {
        while (true)
        {
            var client = await listener.AcceptTcpClientAsync();
            _ = client.GetStream().CopyToAsync(client.GetStream()).ContinueWith(_ => client.Dispose());
        }
    }
}
