using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using BrareRix.Models;

namespace BrareRix.Services;

/// <summary>
/// Calls the backend's callable functions: POST {"data": ...} to the base URL plus the function's
/// name, answered by {"result": ...} or {"error": {"status", "message"}}.
/// </summary>
public sealed class FirebaseCallableClient
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _httpClient;
    private readonly Uri _baseUri;

    public FirebaseCallableClient(HttpClient httpClient, string baseUrl)
    {
        _httpClient = httpClient;
        _baseUri = new Uri(baseUrl.EndsWith('/') ? baseUrl : baseUrl + "/");
    }

    /// <summary>
    /// A null result gives neither an activation nor a status.
    /// </summary>
    public async Task<DeviceActivationResult> GetDeviceActivationAsync(string deviceId) =>
        await CallAsync<DeviceActivationResult>("getDeviceActivation", new { deviceId })
        ?? new DeviceActivationResult(null, null);

    public Task<DeviceActivation?> ActivateDeviceAsync(string deviceId, string licenseKey) =>
        CallAsync<DeviceActivation>("activateDevice", new { deviceId, licenseKey });

    public async Task<IReadOnlyList<VpnServer>> GetVpnServersAsync(string deviceId) =>
        await CallAsync<VpnServer[]>("getVpnServers", new { deviceId }) ?? Array.Empty<VpnServer>();

    /// <summary>
    /// An error body throws FirebaseCallableException whatever the HTTP status; any other failure
    /// throws as HttpClient and System.Text.Json do.
    /// </summary>
    private async Task<T?> CallAsync<T>(string functionName, object data)
    {
        using var response = await _httpClient.PostAsJsonAsync(new Uri(_baseUri, functionName), new { data }, JsonOptions);
        var body = await response.Content.ReadFromJsonAsync<CallableResponse<T>>(JsonOptions);
        if (body?.Error is { } error)
        {
            throw new FirebaseCallableException(error.Status, error.Message);
        }

        response.EnsureSuccessStatusCode();
        return body is null ? default : body.Result;
    }

    private sealed record CallableResponse<T>(T? Result, CallableError? Error);

    private sealed record CallableError(string Status, string Message);
}
