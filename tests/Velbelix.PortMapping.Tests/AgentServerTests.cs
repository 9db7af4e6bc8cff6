namespace Velbelix.PortMapping.Tests;

public sealed class AgentServerTests
{
    [Fact]
    public async Task Agent_enrolls_saves_its_credential_and_uses_it_on_the_next_start()
    {
        await using var hosts = await TestHosts.StartAsync();
        var first = await hosts.StartAgentAsync("test-enrollment-key");
        var enrolled = await hosts.WaitForMachineAsync(m => m.Online);
        await first.StopAsync();
        await hosts.WaitForMachineAsync(m => !m.Online);

        await hosts.StartAgentAsync();

        var again = await hosts.WaitForMachineAsync(m => m.Online);
        Assert.Equal(enrolled.Id, again.Id);
        Assert.Single((await hosts.Api.GetDirectoryAsync()).Machines);
    }

    [Fact]
    public async Task Agent_without_enrollment_key_or_credential_stays_out_of_the_directory()
    {
        await using var hosts = await TestHosts.StartAsync();
        await hosts.StartAgentAsync();
        await Task.Delay(500);
        Assert.Empty((await hosts.Api.GetDirectoryAsync()).Machines);
    }

    [Fact]
    public async Task Agent_heartbeats_keep_arriving()
    {
        await using var hosts = await TestHosts.StartAsync();
        await hosts.StartAgentAsync("test-enrollment-key");
        var seen = await hosts.WaitForMachineAsync(m => m.LastSeenUtc is not null);

        await hosts.WaitForMachineAsync(m => m.LastSeenUtc > seen.LastSeenUtc);
    }

    [Fact]
    public async Task Agent_control_channel_keeps_the_machine_online_while_the_Agent_runs()
    {
        await using var hosts = await TestHosts.StartAsync();
        var agent = await hosts.StartAgentAsync("test-enrollment-key");
        await hosts.WaitForMachineAsync(m => m.Online);

        await agent.StopAsync();

        await hosts.WaitForMachineAsync(m => !m.Online);
    }
}
