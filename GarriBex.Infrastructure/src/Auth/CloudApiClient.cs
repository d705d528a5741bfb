using System.Net.Http.Json;
using System.Text.Json;
using GarriBex.Core.Models;

namespace GarriBex.Infrastructure.Auth;

/// <summary>
/// The signed-in streamer's data on the GarriBex API: the cloud copy of rules, overlay and ramp
/// settings, and the streamer profile. Every call needs a session; a failed call gives null/false.
/// </summary>
public sealed class CloudApiClient
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;
    private readonly AuthApiClient _auth;

    public CloudApiClient(HttpClient http, AuthApiClient auth)
    {
        _http = http;
        _auth = auth;
    }

    public Task<CloudProfileEnvelope?> GetCloudProfileAsync(CancellationToken ct = default) =>
        SendAsync<CloudProfileEnvelope>(HttpMethod.Get, "/api/v1/cloud/profile.php", null, ct);

    public Task<CloudSaveResponse?> SaveCloudProfileAsync(CloudProfileData data, CancellationToken ct = default) =>
        SendAsync<CloudSaveResponse>(HttpMethod.Post, "/api/v1/cloud/profile.php", new { data }, ct);

    public Task<RemoteStreamerProfile?> GetStreamerProfileAsync(CancellationToken ct = default) =>
        SendAsync<RemoteStreamerProfile>(HttpMethod.Get, "/api/v1/streamer/profile.php", null, ct);

    /// <summary>A null rate leaves the stored one unchanged.</summary>
    public async Task<bool> SaveStreamerProfileAsync(string username, double? giftBrlRate = null, CancellationToken ct = default)
    {
        var response = await SendAsync<RemoteStreamerProfile>(HttpMethod.Post, "/api/v1/streamer/profile.php",
            new { tikTokUsername = (username ?? "").Trim().TrimStart('@'), giftBrlPerCoinEstimate = giftBrlRate }, ct);
        return response?.Success == true;
    }

    private async Task<T?> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken ct) where T : class
    {
        if (!_auth.IsAuthenticated) return null;
        try
        {
            using var request = _auth.Authorized(method, path);
            if (body is not null) request.Content = JsonContent.Create(body, options: Json);
            using var response = await _http.SendAsync(request, ct);
            return response.IsSuccessStatusCode ? await AuthApiClient.ReadAsync<T>(response, ct) : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested) { return null; }
    }
}
