using Velbelix.PortMapping.Shared;
using Microsoft.Extensions.Options;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Velbelix.PortMapping.Agent;

public sealed class AgentApiClient
{
    private static readonly string AgentVersion = typeof(AgentApiClient).Assembly.GetName().Version?.ToString() ?? "0.0.0";
    private readonly HttpClient http;
    private readonly IOptions<AgentOptions> options;

    public AgentApiClient(HttpClient http, IOptions<AgentOptions> options)
    {
        this.http = http;
        this.options = options;
    }

    public async Task<DeviceCredential> EnrollAsync(string enrollmentKey, CancellationToken cancellationToken)
    {
        var fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            $"{Environment.MachineName}|{Environment.UserDomainName}|{RuntimeInformation.OSDescription}|{RuntimeInformation.OSArchitecture}")));
        var request = new AgentEnrollmentRequest(enrollmentKey, Environment.MachineName, RuntimeInformation.OSDescription, AgentVersion, fingerprint);
        using var response = await SendAsync("api/v1/agent/enroll", null, request, cancellationToken);
        var enrollment = await response.Content.ReadFromJsonAsync<AgentEnrollmentResponse>(cancellationToken)
            ?? throw new InvalidOperationException("Empty enrollment response.");
        return new DeviceCredential(enrollment.MachineId, enrollment.DeviceId, enrollment.DeviceToken);
    }

    public async Task SendHeartbeatAsync(DeviceCredential credential, CancellationToken cancellationToken)
    {
        var heartbeat = new AgentHeartbeatRequest(credential.MachineId, Environment.MachineName, RuntimeInformation.OSDescription, AgentVersion, DateTimeOffset.UtcNow);
        using var response = await SendAsync("api/v1/agent/heartbeat", credential, heartbeat, cancellationToken);
    }

    public async Task<RemoteSessionDecisionResult?> SendSessionDecisionAsync(DeviceCredential credential, Guid sessionId, bool approved,
        RemoteCapability grantedCapabilities, string message, CancellationToken cancellationToken)
    {
        var decision = new RemoteSessionDecision(sessionId, approved, grantedCapabilities, DateTimeOffset.UtcNow.AddSeconds(45), message);
        using var response = await SendAsync($"api/v1/agent/sessions/{sessionId}/decision", credential, decision, cancellationToken);
        return await response.Content.ReadFromJsonAsync<RemoteSessionDecisionResult>(cancellationToken);
    }

    private async Task<HttpResponseMessage> SendAsync<T>(string route, DeviceCredential? credential, T body, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(options.Value.ServerUrl), route))
        {
            Content = JsonContent.Create(body)
        };
        request.Headers.TryAddWithoutValidation(ProtocolHeaders.ApplicationKey, options.Value.ApplicationKey);
        if (credential is not null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credential.DeviceToken);
        var response = await http.SendAsync(request, cancellationToken);
        return response.EnsureSuccessStatusCode();
    }
}
