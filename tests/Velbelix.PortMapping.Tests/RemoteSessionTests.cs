using System.IO.Pipes;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Velbelix.PortMapping.Agent;
using Velbelix.PortMapping.ServerStandIn;
using Velbelix.PortMapping.Shared;

namespace Velbelix.PortMapping.Tests;

public sealed class RemoteSessionTests
{
    private const RemoteCapability Screen = RemoteCapability.ViewScreen | RemoteCapability.ControlInput;

    private sealed record SessionView(Guid Id, RemoteSessionDecision? Decision, int FramesReceived, string? LastTextFrame);

    [Fact]
    public async Task Unattended_session_is_approved_with_the_allowed_features_and_its_frames_reach_the_server()
    {
        await using var hosts = await StartAsync(allowed: Screen | RemoteCapability.Camera);
        var session = await RequestAsync(hosts, Screen | RemoteCapability.Camera | RemoteCapability.Terminal, TestHosts.AccessPassword);
        await using var screen = await OpenScreenAsync(session.Id);

        await WriteFrameAsync(screen, [0x02, .. "desktop ready"u8]);

        var view = await WaitForSessionAsync(hosts, session.Id, v => v.LastTextFrame == "desktop ready");
        Assert.Equal(Screen, view.Decision?.GrantedCapabilities);
    }

    [Fact]
    public async Task Session_without_password_is_approved_by_the_desktop_ui()
    {
        await using var hosts = await StartAsync(allowed: Screen);
        await using var ui = new NamedPipeServerStream(LocalApprovalBroker.PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var approval = ui.WaitForConnectionAsync();
        var session = await RequestAsync(hosts, Screen, null);
        await approval;
        var prompt = JsonSerializer.Deserialize<LocalApprovalPrompt>(await new StreamReader(ui).ReadLineAsync() ?? "");
        await ui.WriteAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new LocalApprovalResponse(true, RemoteCapability.ViewScreen)) + "\n"));
        await using var screen = await OpenScreenAsync(session.Id);

        await WriteFrameAsync(screen, [0x01, 1, 2, 3]);

        var view = await WaitForSessionAsync(hosts, session.Id, v => v.FramesReceived == 1);
        Assert.Equal(new LocalApprovalPrompt(session.Id, "Operator", Screen, prompt!.ExpiresAtUtc), prompt);
        Assert.Equal(RemoteCapability.ViewScreen, view.Decision?.GrantedCapabilities);
    }

    [Fact]
    public async Task Wrong_password_rejects_the_session()
    {
        await using var hosts = await StartAsync(allowed: Screen);
        var session = await RequestAsync(hosts, Screen, "wrong-password");

        var view = await WaitForSessionAsync(hosts, session.Id, v => v.Decision is not null);
        Assert.Equal((false, RemoteCapability.None), (view.Decision!.Approved, view.Decision.GrantedCapabilities));
    }

    [Fact]
    public async Task Screen_relay_frames_screen_frames_to_the_server_and_control_messages_back_to_the_desktop()
    {
        await using var hosts = await StartAsync(allowed: Screen);
        var session = await RequestAsync(hosts, Screen, TestHosts.AccessPassword);
        await using var screen = await OpenScreenAsync(session.Id);

        await WriteFrameAsync(screen, [0x02, .. "first"u8]);
        await WriteFrameAsync(screen, [0x01, 9, 9]);
        await WriteFrameAsync(screen, [0x07, 9, 9]);
        await WriteFrameAsync(screen, [0x03, 9, 9]);
        await WriteFrameAsync(screen, [0x02, .. "last"u8]);
        var view = await WaitForSessionAsync(hosts, session.Id, v => v.LastTextFrame == "last");
        Assert.Equal(4, view.FramesReceived);

        using var operatorClient = new HttpClient { BaseAddress = new Uri(hosts.ServerUrl) };
        await operatorClient.PostAsync($"api/v1/sessions/{session.Id}/input", new StringContent("click"));
        Assert.Equal([6, 0, 0, 0, 0x02, .. "click"u8], await ReadAsync(screen, 10));
        await operatorClient.PostAsync($"api/v1/sessions/{session.Id}/input", Binary(0x05, 1));
        await operatorClient.PostAsync($"api/v1/sessions/{session.Id}/input", Binary(0x04, 1));
        Assert.Equal([2, 0, 0, 0, 0x04, 1], await ReadAsync(screen, 6));
    }

    private static async Task<TestHosts> StartAsync(RemoteCapability allowed)
    {
        var hosts = await TestHosts.StartAsync();
        TestHosts.SaveMachineSettings(Path.Combine(hosts.Folder, "machine.settings.json"), true, allowed);
        await hosts.StartAgentAsync("test-enrollment-key");
        return hosts;
    }

    private static async Task<SessionView> RequestAsync(TestHosts hosts, RemoteCapability requested, string? password)
    {
        var machine = await hosts.WaitForMachineAsync(m => m.Online);
        using var operatorClient = new HttpClient { BaseAddress = new Uri(hosts.ServerUrl) };
        using var response = await operatorClient.PostAsJsonAsync("api/v1/sessions", new OperatorSessionRequest(machine.Id, "Operator", requested, password));
        return (await response.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<SessionView>())!;
    }

    private static async Task<SessionView> WaitForSessionAsync(TestHosts hosts, Guid id, Func<SessionView, bool> condition)
    {
        using var operatorClient = new HttpClient { BaseAddress = new Uri(hosts.ServerUrl) };
        for (var attempt = 0; attempt < 100; attempt++)
        {
            var view = (await operatorClient.GetFromJsonAsync<SessionView>($"api/v1/sessions/{id}"))!;
            if (condition(view))
                return view;
            await Task.Delay(100);
        }
        throw new TimeoutException("The session did not reach the expected state.");
    }

    private static async Task<NamedPipeClientStream> OpenScreenAsync(Guid sessionId)
    {
        var pipe = new NamedPipeClientStream(".", AgentScreenRelay.PipePrefix + sessionId.ToString("N"), PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(10_000);
        return pipe;
    }

    private static async Task WriteFrameAsync(Stream pipe, byte[] frame)
        => await pipe.WriteAsync((byte[])[.. BitConverter.GetBytes(frame.Length), .. frame]);

    private static async Task<byte[]> ReadAsync(Stream pipe, int count)
    {
        var bytes = new byte[count];
        await pipe.ReadExactlyAsync(bytes).AsTask().WaitAsync(TimeSpan.FromSeconds(10));
        return bytes;
    }

    private static ByteArrayContent Binary(params byte[] bytes)
        => new(bytes) { Headers = { ContentType = new("application/octet-stream") } };
}
