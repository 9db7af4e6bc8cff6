// Stand-in for the Velbelix server, which is not part of this code base. It serves only the routes that the Agent,
// the Admin client and an operator call, keeps everything in memory (it forgets all when it stops) and reads the
// "Server" section of its appsettings.json: ApplicationKey (empty: not checked), EnrollmentKeys, Users (name: password),
// RelayPort and the Mappings that each enrolled machine gets.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Velbelix.PortMapping.Shared;

namespace Velbelix.PortMapping.ServerStandIn;

public sealed record MappingSetting(string Name, MappingProtocol Protocol, string TargetHost, int TargetPort, MappingMode Mode, MappingApplicationType ApplicationType);

public sealed record OperatorSessionRequest(Guid MachineId, string OperatorName, RemoteCapability RequestedCapabilities, string? UnattendedPassword = null);

public sealed class StandInServer
{
    private static readonly JsonSerializerOptions EnvelopeJson = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    private readonly ConcurrentDictionary<string, Machine> _machines = new();
    private readonly ConcurrentDictionary<Guid, RemoteSession> _sessions = new();
    private readonly ConcurrentDictionary<Guid, Tunnel> _tunnels = new();
    private readonly ConcurrentDictionary<Guid, TaskCompletionSource<TcpClient>> _agentLegs = new();
    private readonly ConcurrentDictionary<string, bool> _accessTokens = new();
    private readonly IConfiguration _settings;
    private readonly ILogger _logger;
    private readonly CancellationToken _stopping;

    private StandInServer(IConfiguration settings, ILogger logger, CancellationToken stopping)
    {
        _settings = settings;
        _logger = logger;
        _stopping = stopping;
    }

    public static WebApplication Create(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var server = new StandInServer(app.Configuration.GetSection("Server"), app.Logger, app.Lifetime.ApplicationStopping);
        app.Lifetime.ApplicationStarted.Register(() => _ = server.RunRelayListenerAsync());
        app.UseWebSockets();
        app.Use(server.CheckApplicationKeyAsync);
        server.MapAgentRoutes(app);
        server.MapOperatorRoutes(app);
        server.MapClientRoutes(app);
        return app;
    }

    private async Task CheckApplicationKeyAsync(HttpContext context, RequestDelegate next)
    {
        var key = _settings["ApplicationKey"];
        if (!string.IsNullOrEmpty(key) && context.Request.Headers[ProtocolHeaders.ApplicationKey] != key)
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return;
        }
        await next(context);
    }

    private void MapAgentRoutes(WebApplication app)
    {
        app.MapPost("api/v1/agent/enroll", (AgentEnrollmentRequest request) =>
        {
            if (!(_settings.GetSection("EnrollmentKeys").Get<string[]>() ?? []).Contains(request.EnrollmentKey))
            {
                _logger.LogWarning("Enrollment of {HostName} refused: unknown enrollment key", request.HostName);
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            }
            var machine = new Machine(request, _settings.GetSection("Mappings").Get<MappingSetting[]>() ?? []);
            _machines[machine.Token] = machine;
            _logger.LogInformation("Enrolled {HostName} ({OsVersion}, Agent {AgentVersion}) as machine {MachineId}",
                request.HostName, request.OsVersion, request.AgentVersion, machine.Id);
            return Results.Ok(new AgentEnrollmentResponse(machine.Id, machine.DeviceId, machine.Token));
        });

        app.MapPost("api/v1/agent/heartbeat", (HttpContext context, AgentHeartbeatRequest heartbeat) =>
        {
            if (FindMachine(context) is not { } machine)
                return Results.Unauthorized();
            machine.LastSeenUtc = DateTimeOffset.UtcNow;
            _logger.LogInformation("Heartbeat from {HostName} ({MachineId})", heartbeat.HostName, machine.Id);
            return Results.Ok();
        });

        app.Map("api/v1/agent/control", async (HttpContext context) =>
        {
            if (FindMachine(context) is not { } machine)
                return Results.Unauthorized();
            if (!context.WebSockets.IsWebSocketRequest)
                return Results.BadRequest();
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            machine.Control = socket;
            _logger.LogInformation("Machine {HostName} ({MachineId}) is online", machine.HostName, machine.Id);
            await ReceiveMessagesAsync(socket, (_, _) => { });
            machine.Control = null;
            _logger.LogInformation("Machine {HostName} ({MachineId}) is offline", machine.HostName, machine.Id);
            return Results.Empty;
        });

        app.MapPost("api/v1/agent/sessions/{id:guid}/decision", (HttpContext context, Guid id, RemoteSessionDecision decision) =>
        {
            if (FindMachine(context) is null)
                return Results.Unauthorized();
            if (!_sessions.TryGetValue(id, out var session))
                return Results.NotFound();
            session.Decision = decision;
            session.Ticket = decision.Approved ? NewSecret() : null;
            _logger.LogInformation("Session {SessionId} {Decision}: {Granted}; {Message}", id,
                decision.Approved ? "approved" : "rejected", decision.GrantedCapabilities, decision.Message);
            return Results.Ok(new RemoteSessionDecisionResult(session.Ticket));
        });

        app.Map("api/v1/agent/relay/{id:guid}", async (HttpContext context, Guid id, string? ticket) =>
        {
            if (!_sessions.TryGetValue(id, out var session) || session.Ticket is null || session.Ticket != ticket)
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            if (!context.WebSockets.IsWebSocketRequest)
                return Results.BadRequest();
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            session.Relay = socket;
            _logger.LogInformation("Screen relay of session {SessionId} connected", id);
            await ReceiveMessagesAsync(socket, (type, data) =>
            {
                session.FramesReceived++;
                if (type == WebSocketMessageType.Text)
                    session.LastTextFrame = Encoding.UTF8.GetString(data);
            });
            session.Relay = null;
            return Results.Empty;
        });
    }

    private void MapOperatorRoutes(WebApplication app)
    {
        app.MapPost("api/v1/sessions", async (OperatorSessionRequest request) =>
        {
            if (_machines.Values.FirstOrDefault(m => m.Id == request.MachineId && m.Control is not null) is not { } machine)
                return Results.NotFound();
            var session = new RemoteSession();
            _sessions[session.Id] = session;
            await SendControlAsync(machine, "remote-session-request", new
            {
                session.Id,
                request.OperatorName,
                request.RequestedCapabilities,
                ExpiresAtUtc = DateTimeOffset.UtcNow.AddSeconds(45),
                request.UnattendedPassword
            });
            return Results.Ok(new { session.Id });
        });

        app.MapGet("api/v1/sessions/{id:guid}", (Guid id) => _sessions.TryGetValue(id, out var session)
            ? Results.Ok(new { session.Id, session.Decision, session.FramesReceived, session.LastTextFrame })
            : Results.NotFound());

        app.MapPost("api/v1/sessions/{id:guid}/input", async (HttpContext context, Guid id) =>
        {
            if (!_sessions.TryGetValue(id, out var session) || session.Relay is not { } relay)
                return Results.NotFound();
            using var body = new MemoryStream();
            await context.Request.Body.CopyToAsync(body);
            var type = context.Request.ContentType == "application/octet-stream" ? WebSocketMessageType.Binary : WebSocketMessageType.Text;
            await relay.SendAsync(body.ToArray(), type, true, context.RequestAborted);
            return Results.Accepted();
        });
    }

    private void MapClientRoutes(WebApplication app)
    {
        app.MapPost("api/v1/client/login", (AdminLoginRequest request) =>
        {
            if (_settings[$"Users:{request.UserName}"] is not { } password || password != request.Password)
                return Results.Unauthorized();
            var token = NewSecret();
            _accessTokens[token] = true;
            _logger.LogInformation("{UserName} signed in from {DeviceName}", request.UserName, request.DeviceName);
            return Results.Ok(new AdminLoginResponse(token, DateTimeOffset.UtcNow.AddHours(8)));
        });

        app.MapGet("api/v1/client/directory", (HttpContext context) =>
        {
            if (!IsSignedIn(context))
                return Results.Unauthorized();
            var machines = _machines.Values.ToList();
            return Results.Ok(new DirectoryResponse(
                machines.Select(m => new MachineSummary(m.Id, m.HostName, m.HostName, null, m.Control is not null, m.LastSeenUtc, m.AgentVersion)).ToList(),
                machines.SelectMany(m => m.Mappings).Select(mapping => mapping with
                {
                    State = _tunnels.Values.Where(t => t.Mapping.Id == mapping.Id).MaxBy(t => t.CreatedAtUtc)?.Status.State ?? TunnelState.Stopped
                }).ToList()));
        });

        app.MapPost("api/v1/tunnels", (HttpContext context, CreateTunnelRequest request) =>
        {
            if (!IsSignedIn(context))
                return Results.Unauthorized();
            var machine = _machines.Values.FirstOrDefault(m => m.Id == request.MachineId);
            if (machine?.Mappings.FirstOrDefault(m => m.Id == request.MappingId) is not { } mapping)
                return Results.NotFound();
            if (mapping.Mode == MappingMode.Disabled)
                return Results.BadRequest("The mapping is disabled.");
            var tunnel = new Tunnel(machine, mapping);
            _tunnels[tunnel.Id] = tunnel;
            var status = tunnel.Status;
            _logger.LogInformation("Tunnel {TunnelId} to {Target} on {HostName}: {State}", tunnel.Id, $"{mapping.TargetHost}:{mapping.TargetPort}", machine.HostName, status.State);
            return Results.Ok(new CreateTunnelResponse(tunnel.Id, status.State, tunnel.CreatedAtUtc.AddHours(8), status.Message));
        });

        app.MapGet("api/v1/tunnels/{id:guid}", (HttpContext context, Guid id) => !IsSignedIn(context) ? Results.Unauthorized()
            : _tunnels.TryGetValue(id, out var tunnel) ? Results.Ok(tunnel.Status) : Results.NotFound());

        app.MapPost("api/v1/tunnels/{id:guid}/stop", (HttpContext context, Guid id) =>
        {
            if (!IsSignedIn(context))
                return Results.Unauthorized();
            if (!_tunnels.TryGetValue(id, out var tunnel))
                return Results.NotFound();
            tunnel.Stopped = true;
            _logger.LogInformation("Tunnel {TunnelId} stopped", id);
            return Results.Ok(tunnel.Status);
        });
    }

    // Each relay connection starts with the 16 bytes of a Guid: a live tunnel's id from the Admin client, or the leg id
    // of a "mapping-connect" from the Agent, which is joined to the client's connection that waits for it.
    private async Task RunRelayListenerAsync()
    {
        var listener = new TcpListener(IPAddress.Loopback, _settings.GetValue("RelayPort", 7443));
        listener.Start();
        _logger.LogInformation("Relay listening on {Endpoint}", listener.LocalEndpoint);
        using var stop = _stopping.Register(listener.Stop);
        while (!_stopping.IsCancellationRequested)
        {
            try { _ = HandleRelayConnectionAsync(await listener.AcceptTcpClientAsync(_stopping)); }
            catch (Exception exception) when (exception is SocketException or OperationCanceledException or ObjectDisposedException) { return; }
        }
    }

    private async Task HandleRelayConnectionAsync(TcpClient connection)
    {
        var legId = Guid.NewGuid();
        try
        {
            var idBytes = new byte[16];
            await connection.GetStream().ReadExactlyAsync(idBytes, _stopping);
            var id = new Guid(idBytes);
            if (_agentLegs.TryRemove(id, out var waiting))
            {
                waiting.TrySetResult(connection);
                return;
            }
            using (connection)
            {
                if (!_tunnels.TryGetValue(id, out var tunnel) || tunnel.Status.State != TunnelState.Active)
                {
                    _logger.LogWarning("Relay connection for unknown or stopped tunnel {TunnelId} closed", id);
                    return;
                }
                var agentLeg = new TaskCompletionSource<TcpClient>(TaskCreationOptions.RunContinuationsAsynchronously);
                _agentLegs[legId] = agentLeg;
                await SendControlAsync(tunnel.Machine, "mapping-connect",
                    new MappingCommand(legId, tunnel.Mapping.Id, tunnel.Mapping.TargetHost, tunnel.Mapping.TargetPort));
                using var agent = await agentLeg.Task.WaitAsync(TimeSpan.FromSeconds(15), _stopping);
                _logger.LogInformation("Tunnel {TunnelId}: leg {LegId} joined", tunnel.Id, legId);
                await TunnelRelay.PumpAsync(connection.GetStream(), agent.GetStream(), _stopping);
            }
        }
        catch (Exception exception)
        {
            _logger.LogWarning("Relay leg {LegId} ended: {Error}", legId, exception.Message);
        }
        finally
        {
            _agentLegs.TryRemove(legId, out _);
        }
    }

    private async Task SendControlAsync(Machine machine, string type, object payload)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(new AgentControlEnvelope(ProtocolVersions.Current, type, Guid.NewGuid().ToString("N"), payload), EnvelopeJson);
        await machine.SendLock.WaitAsync(_stopping);
        try { await (machine.Control ?? throw new InvalidOperationException("The machine is offline.")).SendAsync(json, WebSocketMessageType.Text, true, _stopping); }
        finally { machine.SendLock.Release(); }
    }

    private async Task ReceiveMessagesAsync(WebSocket socket, Action<WebSocketMessageType, byte[]> onMessage)
    {
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                var result = await socket.ReceiveAsync(buffer, _stopping);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, _stopping);
                    return;
                }
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage)
                    continue;
                onMessage(result.MessageType, message.ToArray());
                message.SetLength(0);
            }
        }
        catch (Exception exception) when (exception is WebSocketException or OperationCanceledException) { }
    }

    private Machine? FindMachine(HttpContext context) => _machines.GetValueOrDefault(BearerToken(context));

    private bool IsSignedIn(HttpContext context) => _accessTokens.ContainsKey(BearerToken(context));

    private static string BearerToken(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..] : string.Empty;
    }

    private static string NewSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));

    private sealed class Machine
    {
        public Machine(AgentEnrollmentRequest enrollment, IEnumerable<MappingSetting> mappings)
        {
            HostName = enrollment.HostName;
            AgentVersion = enrollment.AgentVersion;
            Mappings = mappings.Select(m => new MappingSummary(Guid.NewGuid(), Id, m.Name, m.Protocol, m.TargetHost, m.TargetPort,
                m.Mode, m.ApplicationType, TunnelState.Stopped)).ToList();
        }

        public Guid Id { get; } = Guid.NewGuid();
        public Guid DeviceId { get; } = Guid.NewGuid();
        public string Token { get; } = NewSecret();
        public string HostName { get; }
        public string AgentVersion { get; }
        public IReadOnlyList<MappingSummary> Mappings { get; }
        public DateTimeOffset? LastSeenUtc { get; set; }
        public WebSocket? Control { get; set; }
        public SemaphoreSlim SendLock { get; } = new(1, 1);
    }

    private sealed class RemoteSession
    {
        public Guid Id { get; } = Guid.NewGuid();
        public RemoteSessionDecision? Decision { get; set; }
        public string? Ticket { get; set; }
        public WebSocket? Relay { get; set; }
        public int FramesReceived { get; set; }
        public string? LastTextFrame { get; set; }
    }

    private sealed class Tunnel(Machine machine, MappingSummary mapping)
    {
        public Guid Id { get; } = Guid.NewGuid();
        public Machine Machine => machine;
        public MappingSummary Mapping => mapping;
        public DateTimeOffset CreatedAtUtc { get; } = DateTimeOffset.UtcNow;
        public bool Stopped { get; set; }
        public TunnelStatusResponse Status => Stopped ? new(Id, TunnelState.Stopped)
            : machine.Control is null ? new(Id, TunnelState.Error, "The machine's Agent is offline.")
            : new(Id, TunnelState.Active);
    }
}
