/*
 * Holds the agent control message records and a relay helper that connects to a relay over TCP,
 * sends a 16-byte id, then copies bytes both ways between a local stream and the relay.
 */
namespace Velbelix.PortMapping.Shared;

public sealed record AgentControlEnvelope(
    int ProtocolVersion,
    string Type,
    string MessageId,
    object? Payload = null);

public sealed record MappingCommand(
    Guid SessionId,
    Guid MappingId,
    string TargetHost,
    int TargetPort);

public static class TunnelRelay
{
    public static async Task JoinAsync(Stream local, string relayHost, int relayPort, Guid id, CancellationToken cancellationToken)
    {
        using var relay = new System.Net.Sockets.TcpClient();
        await relay.ConnectAsync(relayHost, relayPort, cancellationToken);
        // The id's 16 bytes go out before any payload, so they are the first bytes the relay
        // reads.
        await relay.GetStream().WriteAsync(id.ToByteArray(), cancellationToken);
        await PumpAsync(local, relay.GetStream(), cancellationToken);
    }

    public static async Task PumpAsync(Stream first, Stream second, CancellationToken cancellationToken)
    {
        using var done = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // WhenAny resumes once either direction finishes, whether by end of stream or by fault,
        // while the other copy is still running.
        await Task.WhenAny(first.CopyToAsync(second, done.Token), second.CopyToAsync(first, done.Token));
        // Cancelling the linked source stops the remaining copy without cancelling the caller's
        // token.
        await done.CancelAsync();
    }
}
