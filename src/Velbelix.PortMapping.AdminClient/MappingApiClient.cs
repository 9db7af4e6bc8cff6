/*
 * Wraps the admin client's HTTP calls to the mapping server: login, directory listing, and
 * creating, polling and stopping tunnels. One HttpClient is held at a time, built from
 * ClientOptions with the base URL and an optional application key header, and relative paths
 * resolve against that base. ApplyOptions replaces that client, so a bearer token set by
 * SetAccessToken has to be set again afterwards.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Velbelix.PortMapping.Shared;

namespace Velbelix.PortMapping.AdminClient;

public sealed class MappingApiClient
{
    private HttpClient _http;

    public MappingApiClient(ClientOptions options) => _http = CreateClient(options);

    /// <summary>
    /// The new client is built before the old one is disposed, so _http is never left pointing at a
    /// disposed instance.
    /// </summary>
    public void ApplyOptions(ClientOptions options)
    {
        var old = _http;
        _http = CreateClient(options);
        old.Dispose();
    }

    private static HttpClient CreateClient(ClientOptions options)
    {
        var client = new HttpClient { BaseAddress = new Uri(options.ServerUrl), Timeout = TimeSpan.FromSeconds(30) };
        // The application key header is sent only when the configured key is not blank.
        if (!string.IsNullOrWhiteSpace(options.ApplicationKey))
            client.DefaultRequestHeaders.Add(ProtocolHeaders.ApplicationKey, options.ApplicationKey);
        return client;
    }

    public void SetAccessToken(string token)
        => _http.DefaultRequestHeaders.Authorization = string.IsNullOrWhiteSpace(token) ? null : new AuthenticationHeaderValue("Bearer", token);

    public async Task<AdminLoginResponse> LoginAsync(string userName, string password, string deviceName)
    {
        using var response = await _http.PostAsJsonAsync("api/v1/client/login", new AdminLoginRequest(userName, password, deviceName));
        // A non-success status throws HttpRequestException before the body is read, and a JSON
        // null body throws InvalidOperationException.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<AdminLoginResponse>() ?? throw new InvalidOperationException("Пустой ответ сервера");
    }

    public async Task<DirectoryResponse> GetDirectoryAsync()
        => await _http.GetFromJsonAsync<DirectoryResponse>("api/v1/client/directory") ?? new([], []);

    public async Task<CreateTunnelResponse> CreateTunnelAsync(Guid machineId, Guid mappingId)
    {
        using var response = await _http.PostAsJsonAsync("api/v1/tunnels", new CreateTunnelRequest(machineId, mappingId));
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<CreateTunnelResponse>() ?? throw new InvalidOperationException("Пустой ответ сервера");
    }

    public async Task<TunnelStatusResponse> GetTunnelStatusAsync(Guid sessionId, CancellationToken token)
        => await _http.GetFromJsonAsync<TunnelStatusResponse>($"api/v1/tunnels/{sessionId}", token) ?? throw new InvalidOperationException("Пустой ответ сервера");

    public async Task StopTunnelAsync(Guid sessionId)
    {
        using var response = await _http.PostAsJsonAsync($"api/v1/tunnels/{sessionId}/stop", new StopTunnelRequest(sessionId));
        response.EnsureSuccessStatusCode();
    }
}
