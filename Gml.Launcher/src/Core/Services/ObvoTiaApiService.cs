/*
 * Client for the launcher backend's HTTP routes. Each call resolves a path against BaseUri, goes
 * through the one HttpClient, and reads JSON with web defaults. GET and POST calls pass through
 * GetAsync or PostAsync and both end in ReadAsync. There a 4xx answer with a body becomes the
 * returned model, and other failures throw. The availability probe and the skin upload read their
 * responses themselves.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Gml.Launcher.Models.ObvoTia;

namespace Gml.Launcher.Core.Services;

/// <summary>
/// The launcher's backend client: every route it calls is written here, answers are JSON read
/// into the ObvoTia models. Refusals (a 4xx with a body) are returned, not thrown.
/// </summary>
public class ObvoTiaApiService(Uri baseUri, HttpClient? http = null) : IObvoTiaApiService
{
    /// <summary>
    /// Web defaults mean camelCase names on writing and case-insensitive matching on reading.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Without an injected client, a new one with a 15-second timeout is made and kept for the
    /// service's lifetime.
    /// </summary>
    private readonly HttpClient _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

    public Uri BaseUri { get; } = baseUri;

    public Task<DeviceBindingSession> StartDeviceBindingAsync(string motherboardId, string deviceName,
        CancellationToken cancellationToken = default) =>
        PostAsync<DeviceBindingSession>("api/launcher/device-binding", new { motherboardId, deviceName }, cancellationToken);

    public async Task<DeviceBindingStatus> GetDeviceBindingStatusAsync(DeviceBindingSession session,
        CancellationToken cancellationToken = default)
    {
        // The session id and poll token are both escaped, since one goes into the path and the
        // other into the query.
        using var response = await _http.GetAsync(Route(
            $"api/launcher/device-binding/{Uri.EscapeDataString(session.SessionId)}?pollToken={Uri.EscapeDataString(session.PollToken)}"),
            cancellationToken);
        var status = await ReadAsync<DeviceBindingStatus>(response, cancellationToken);
        // The HTTP status is copied onto the model so a caller can tell a 4xx refusal from a
        // success, as ReadAsync returns both.
        status.HttpStatus = (int)response.StatusCode;
        return status;
    }

    public async Task<bool> IsBackendAvailableAsync(CancellationToken cancellationToken = default)
    {
        // Network errors and timeouts give false, but when the caller's token is cancelled the
        // filter lets the exception through.
        try
        {
            using var response = await _http.GetAsync(Route("api/launcher/status"), cancellationToken);
            return response.IsSuccessStatusCode;
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            return false;
        }
    }

    /// <summary>
    /// With refresh set, refresh=true is added to the query.
    /// </summary>
    public Task<ServerStatusResponse> GetServerStatusAsync(bool refresh = false, CancellationToken cancellationToken = default) =>
        GetAsync<ServerStatusResponse>(refresh ? "api/launcher/status?refresh=true" : "api/launcher/status", cancellationToken);

    /// <summary>
    /// The key is trimmed before sending, and launcherVersion and migration go out in the body even
    /// when they are null.
    /// </summary>
    public Task<VerifyKeyResponse> VerifyKeyAsync(string key, string motherboardId,
        CancellationToken cancellationToken = default, string? launcherVersion = null, DeviceMigrationProof? migration = null) =>
        PostAsync<VerifyKeyResponse>("api/launcher/verify-key",
            new { key = key.Trim(), motherboardId, launcherVersion, migration }, cancellationToken);

    public Task<LauncherPolicyResponse> GetLauncherPolicyAsync(CancellationToken cancellationToken = default) =>
        GetAsync<LauncherPolicyResponse>("api/launcher/policy", cancellationToken);

    public async Task SyncSkinAsync(string key, string motherboardId, string skinPath, CancellationToken cancellationToken = default)
    {
        // No custom skin chosen: nothing to send.
        if (string.IsNullOrEmpty(skinPath)) return;
        // The multipart form sends key and motherboardId as text fields, plus the whole skin file
        // read into memory under its file name.
        using var form = new MultipartFormDataContent
        {
            { new StringContent(key), "key" },
            { new StringContent(motherboardId), "motherboardId" },
            { new ByteArrayContent(await File.ReadAllBytesAsync(skinPath, cancellationToken)), "skin", Path.GetFileName(skinPath) }
        };
        using var response = await _http.PostAsync(Route("api/launcher/skin"), form, cancellationToken);
        // Unlike the JSON routes, any non-success status throws here, 4xx included.
        response.EnsureSuccessStatusCode();
    }

    public Task<ModpackResponse> GetModpackAsync(CancellationToken cancellationToken = default) =>
        GetAsync<ModpackResponse>("api/launcher/modpack", cancellationToken);

    public Task<ModpackResponse> GetModpackManifestAsync(CancellationToken cancellationToken = default) =>
        GetAsync<ModpackResponse>("api/launcher/modpack/manifest", cancellationToken);

    public async Task<IReadOnlyList<ObvoTiaNewsItem>> GetNewsAsync(CancellationToken cancellationToken = default) =>
        await GetAsync<List<ObvoTiaNewsItem>>("api/launcher/news", cancellationToken);

    /// <summary>
    /// The path is resolved like a relative link. A BaseUri ending in a slash keeps its last
    /// segment, and one without the slash loses it.
    /// </summary>
    private Uri Route(string path) => new(BaseUri, path);

    private async Task<T> GetAsync<T>(string path, CancellationToken cancellationToken)
    {
        using var response = await _http.GetAsync(Route(path), cancellationToken);
        return await ReadAsync<T>(response, cancellationToken);
    }

    private async Task<T> PostAsync<T>(string path, object body, CancellationToken cancellationToken)
    {
        using var response = await _http.PostAsJsonAsync(Route(path), body, Json, cancellationToken);
        return await ReadAsync<T>(response, cancellationToken);
    }

    /// <summary>A 4xx answer carries the refusal in its body; anything else that failed throws.</summary>
    private static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // Example: 200 and 404 both go on to read the body, while a 3xx or 503 throws here.
        if (!response.IsSuccessStatusCode && (int)response.StatusCode is < 400 or >= 500)
            response.EnsureSuccessStatusCode();
        // A JSON null body deserializes to null and becomes an HttpRequestException that carries
        // the status.
        return await response.Content.ReadFromJsonAsync<T>(Json, cancellationToken)
               ?? throw new HttpRequestException("Empty answer", null, response.StatusCode);
    }
}
