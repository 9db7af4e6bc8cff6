using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;
using Velbelix.PortMapping.Agent;
using Velbelix.PortMapping.AdminClient;
using Velbelix.PortMapping.ServerStandIn;
using Velbelix.PortMapping.Shared;

namespace Velbelix.PortMapping.Tests;

// Runs the server stand-in and the Agent in this process, each as its own Program builds it. The content root is an
// empty folder, so neither reads the appsettings.json that both copy into the test output: all settings come as arguments.
public sealed class TestHosts : IAsyncDisposable
{
    public const string AdminPassword = "admin-secret";
    public const string AccessPassword = "correct horse";
    private readonly List<IHost> _agents = [];

    private TestHosts(WebApplication server, string folder, int relayPort)
    {
        Server = server;
        Folder = folder;
        RelayPort = relayPort;
        Api = new MappingApiClient(Options);
    }

    public WebApplication Server { get; }
    public string Folder { get; }
    public int RelayPort { get; }
    public MappingApiClient Api { get; }
    public string ServerUrl => Server.Urls.First();
    public ClientOptions Options => new("http://127.0.0.1", new Uri(ServerUrl).Port, RelayPort, string.Empty, Folder);

    public static async Task<TestHosts> StartAsync(int echoPort = 9)
    {
        var folder = Directory.CreateTempSubdirectory("velbelix-hosts-").FullName;
        var relayPort = FreePort();
        var server = StandInServer.Create(["--contentRoot", folder, "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning",
            "--Server:EnrollmentKeys:0=test-enrollment-key", $"--Server:Users:admin={AdminPassword}", $"--Server:RelayPort={relayPort}",
            "--Server:Mappings:0:Name=Echo", "--Server:Mappings:0:Protocol=Tcp", "--Server:Mappings:0:TargetHost=127.0.0.1",
            $"--Server:Mappings:0:TargetPort={echoPort}", "--Server:Mappings:0:Mode=OnDemand", "--Server:Mappings:0:ApplicationType=Custom"]);
        await server.StartAsync();
        var hosts = new TestHosts(server, folder, relayPort);
        hosts.Api.SetAccessToken((await hosts.Api.LoginAsync("admin", AdminPassword, "tests")).AccessToken);
        return hosts;
    }

    public async Task<IHost> StartAgentAsync(string? enrollmentKey = null)
    {
        var agent = Agent.Program.CreateHost(["--contentRoot", Folder, "--Logging:LogLevel:Default=Warning",
            $"--Agent:ServerUrl={ServerUrl}", $"--Agent:RelayPort={RelayPort}", "--Agent:HeartbeatInterval=00:00:00.2",
            $"--Agent:EnrollmentKey={enrollmentKey}", $"--Agent:CredentialPath={Path.Combine(Folder, "agent.credential")}",
            $"--Agent:MachineSettingsPath={Path.Combine(Folder, "machine.settings.json")}"]);
        await agent.StartAsync();
        _agents.Add(agent);
        return agent;
    }

    public async Task<MachineSummary> WaitForMachineAsync(Func<MachineSummary, bool> condition)
    {
        for (var attempt = 0; attempt < 100; attempt++)
        {
            if ((await Api.GetDirectoryAsync()).Machines.FirstOrDefault(condition) is { } machine)
                return machine;
            await Task.Delay(100);
        }
        throw new TimeoutException("No machine in the directory met the condition.");
    }

    // Saves the machine settings as the desktop UI's "Постоянный доступ" panel does.
    public static void SaveMachineSettings(string path, bool enabled, RemoteCapability allowed)
    {
        var salt = Guid.NewGuid().ToByteArray();
        File.WriteAllText(path, JsonSerializer.Serialize(new
        {
            UnattendedAccessEnabled = enabled,
            AllowedCapabilities = allowed,
            PasswordSalt = Convert.ToBase64String(salt),
            PasswordHash = Convert.ToBase64String(UnattendedAccessPolicy.HashPassword(AccessPassword, salt))
        }));
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var agent in _agents)
        {
            await agent.StopAsync();
            agent.Dispose();
        }
        await Server.StopAsync();
        await Server.DisposeAsync();
    }
}
