namespace Velbelix.PortMapping.Agent;

public static class Program
{
    public static Task Main(string[] args) => CreateHost(args).RunAsync();

    public static IHost CreateHost(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(args);
        builder.Services.AddWindowsService(options => options.ServiceName = "VELBELIX Port Mapping Agent");
        builder.Services.Configure<AgentOptions>(builder.Configuration.GetSection(AgentOptions.SectionName));
        builder.Services.AddHttpClient<AgentApiClient>();
        builder.Services.AddSingleton<IDeviceCredentialStore, FileDeviceCredentialStore>();
        builder.Services.AddSingleton<ILocalApprovalBroker, LocalApprovalBroker>();
        builder.Services.AddSingleton<UnattendedAccessPolicy>();
        builder.Services.AddSingleton<AgentScreenRelay>();
        builder.Services.AddSingleton<AgentMappingRelay>();
        builder.Services.AddSingleton<IAgentControlChannel, AgentControlChannel>();
        builder.Services.AddHostedService<AgentWorker>();
        return builder.Build();
    }
}
