/*
 * Opens a loopback TCP listener on a port the OS chooses. Each local connection it accepts has its
 * stream passed to TunnelRelay.JoinAsync, along with the host from the server URL, the relay port
 * and the session id. The accept loop and each relay run as tasks that are never awaited.
 * Disposing stops the listener, which ends the loop.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using Velbelix.PortMapping.Shared;

namespace Velbelix.PortMapping.AdminClient;

public sealed class LocalTunnelEndpoint : IDisposable
{
    private readonly TcpListener _listener;
    private LocalTunnelEndpoint(TcpListener listener) { _listener = listener; }
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public static LocalTunnelEndpoint Start(ClientOptions options, Guid sessionId)
    {
        // Port 0 lets the OS pick a free port, and Port reads the bound one back once Start has
        // run.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var endpoint = new LocalTunnelEndpoint(listener);
        _ = endpoint.AcceptAsync(new Uri(options.ServerUrl).Host, options.RelayPort, sessionId);
        return endpoint;
    }

    private async Task AcceptAsync(string relayHost, int relayPort, Guid sessionId)
    {
        while (true)
        {
            TcpClient local;
            try { local = await _listener.AcceptTcpClientAsync(); }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException) { return; }
            _ = RelayAsync(local, relayHost, relayPort, sessionId);
        }
    }

    private static async Task RelayAsync(TcpClient local, string relayHost, int relayPort, Guid sessionId)
    {
        // The local client is disposed when the relay finishes, and socket or I/O failures are
        // swallowed so they do not fault the task.
        using (local)
        {
            try { await TunnelRelay.JoinAsync(local.GetStream(), relayHost, relayPort, sessionId, CancellationToken.None); }
            catch (Exception ex) when (ex is SocketException or IOException) { }
        }
    }

    public void Dispose() => _listener.Stop();
}
