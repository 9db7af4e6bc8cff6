using System.IO.Pipes;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Velbelix.PortMapping.Agent;
using Velbelix.PortMapping.Shared;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Velbelix.PortMapping.Tests;

public sealed class AgentRulesTests
{
    private const RemoteCapability Everything = (RemoteCapability)127;
    private readonly string folder = Directory.CreateTempSubdirectory("velbelix-tests-").FullName;

    [Fact]
    public void Unattended_password_grants_the_requested_allowed_features_but_never_camera_or_microphone()
    {
        var policy = Policy(enabled: true, allowed: Everything & ~RemoteCapability.Terminal);

        Assert.True(policy.TryAuthorize(TestHosts.AccessPassword, Everything, out var granted));
        Assert.Equal(Everything & ~(RemoteCapability.Terminal | RemoteCapability.Camera | RemoteCapability.Microphone), granted);
        Assert.True(policy.TryAuthorize(TestHosts.AccessPassword, RemoteCapability.ViewScreen, out granted));
        Assert.Equal(RemoteCapability.ViewScreen, granted);
    }

    [Fact]
    public void Unattended_access_is_refused_without_settings_when_off_or_with_a_wrong_password()
    {
        Assert.False(Policy(enabled: null, Everything).TryAuthorize(TestHosts.AccessPassword, RemoteCapability.ViewScreen, out var granted));
        Assert.Equal(RemoteCapability.None, granted);
        Assert.False(Policy(enabled: false, Everything).TryAuthorize(TestHosts.AccessPassword, RemoteCapability.ViewScreen, out _));
        Assert.False(Policy(enabled: true, Everything).TryAuthorize("wrong horse", RemoteCapability.ViewScreen, out granted));
        Assert.Equal(RemoteCapability.None, granted);
    }

    [Fact]
    public async Task Local_approval_is_denied_when_no_approval_ui_listens()
    {
        var broker = new LocalApprovalBroker(NullLogger<LocalApprovalBroker>.Instance);
        var response = await broker.RequestAsync(Prompt(RemoteCapability.ViewScreen), CancellationToken.None);
        Assert.Equal(new LocalApprovalResponse(false, RemoteCapability.None), response);
    }

    [Fact]
    public async Task Local_approval_never_grants_more_than_was_requested()
    {
        await using var ui = new NamedPipeServerStream(LocalApprovalBroker.PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var played = Task.Run(async () =>
        {
            await ui.WaitForConnectionAsync();
            var prompt = JsonSerializer.Deserialize<LocalApprovalPrompt>(await new StreamReader(ui).ReadLineAsync() ?? "");
            await ui.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(new LocalApprovalResponse(true, Everything)));
            await ui.WriteAsync("\n"u8.ToArray());
            return prompt;
        });

        var response = await new LocalApprovalBroker(NullLogger<LocalApprovalBroker>.Instance)
            .RequestAsync(Prompt(RemoteCapability.ViewScreen | RemoteCapability.Camera), CancellationToken.None);

        Assert.Equal(RemoteCapability.ViewScreen | RemoteCapability.Camera, (await played)?.RequestedCapabilities);
        Assert.Equal(new LocalApprovalResponse(true, RemoteCapability.ViewScreen | RemoteCapability.Camera), response);
    }

    [Fact]
    public async Task Device_credential_is_saved_protected_and_loaded_back()
    {
        var store = new FileDeviceCredentialStore(Options.Create(new AgentOptions { CredentialPath = Path.Combine(folder, "agent.credential") }));
        var credential = new DeviceCredential(Guid.NewGuid(), Guid.NewGuid(), "device-token");

        await store.SaveAsync(credential, CancellationToken.None);

        Assert.DoesNotContain("device-token", await File.ReadAllTextAsync(Path.Combine(folder, "agent.credential")));
        if (!OperatingSystem.IsWindows())
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(Path.Combine(folder, "agent.credential")));
        Assert.Equal(credential, await store.LoadAsync(CancellationToken.None));
    }

    [Fact]
    public void Translation_trims_the_key_and_leaves_unknown_texts_as_they_are()
    {
        Assert.Equal("Activate tunnel", UiLocalization.Translate("  Активировать туннель ", UiLanguage.English));
        Assert.Equal("Tunnel aktivieren", UiLocalization.Translate("Активировать туннель", UiLanguage.German));
        Assert.Equal(" Неизвестный текст ", UiLocalization.Translate(" Неизвестный текст ", UiLanguage.Ukrainian));
    }

    private UnattendedAccessPolicy Policy(bool? enabled, RemoteCapability allowed)
    {
        var path = Path.Combine(folder, Guid.NewGuid() + ".json");
        if (enabled is not null)
            TestHosts.SaveMachineSettings(path, enabled.Value, allowed);
        return new UnattendedAccessPolicy(Options.Create(new AgentOptions { MachineSettingsPath = path }), NullLogger<UnattendedAccessPolicy>.Instance);
    }

    private static LocalApprovalPrompt Prompt(RemoteCapability requested)
        => new(Guid.NewGuid(), "Operator", requested, DateTimeOffset.UtcNow.AddSeconds(30));
}
