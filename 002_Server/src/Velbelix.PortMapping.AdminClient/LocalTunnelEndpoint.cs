using System.Net;
using System.Net.Sockets;

namespace Velbelix.PortMapping.AdminClient;

public sealed class LocalTunnelEndpoint : IDisposable
{
    private readonly TcpListener _listener;
    private LocalTunnelEndpoint(TcpListener listener) { _listener = listener; }
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public static LocalTunnelEndpoint Start()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return new(listener);
    }

    public void Dispose() => _listener.Stop();
}
