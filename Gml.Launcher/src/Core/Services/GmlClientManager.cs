/*
 * Talks to the backend in JSON with web naming. Both sign-in calls post to the same auth endpoint
 * and differ only by the sent code, and both mod calls share one URL builder. Server errors throw;
 * any other answer is read as a user with an optional error message.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Gml.Client.Interfaces;
using Gml.Client.Models;
using Gml.Dto.Mods;

namespace Gml.Launcher.Core.Services;

/// <summary>
/// Password sign-in against the backend; an account with a second factor answers
/// <see cref="ILauncherUser.Has2Fa"/> first and signs in once the code is sent too.
/// </summary>
public class GmlClientManager(Uri baseUri, HttpClient? http = null) : IGmlClientManager
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// A client passed in is used as it is; otherwise one with a 15-second timeout is made.
    /// </summary>
    private readonly HttpClient _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

    public Task<(ILauncherUser User, string ErrorMessage, IEnumerable<string>? Errors)> Auth(string login, string password, string hwid) =>
        SignIn(new { login, password, hwid });

    public Task<(ILauncherUser User, string ErrorMessage, IEnumerable<string>? Errors)> AuthWith2Fa(string login, string password,
        string hwid, string twoFactorCode) => SignIn(new { login, password, hwid, twoFactorCode });

    /// <summary>
    /// A null JSON body gives an empty list.
    /// </summary>
    public async Task<IEnumerable<ExternalModReadDto>> GetOptionalMods(string profileName) =>
        await _http.GetFromJsonAsync<ExternalModReadDto[]>(ModsUri(profileName, string.Empty), Json) ?? [];

    public async Task DownloadOptionalMod(string profileName, string modName, string path) =>
        await File.WriteAllBytesAsync(path, await _http.GetByteArrayAsync(ModsUri(profileName, "/" + modName + ".jar")));

    /// <summary>
    /// The file part goes between the path and the query; for example, profile "My Pack" and mod
    /// "x" give api/launcher/mods/optional/x.jar?profile=My%20Pack against the base.
    /// </summary>
    private Uri ModsUri(string profileName, string file) =>
        new(baseUri, $"api/launcher/mods/optional{file}?profile={Uri.EscapeDataString(profileName)}");

    private async Task<(ILauncherUser User, string ErrorMessage, IEnumerable<string>? Errors)> SignIn(object body)
    {
        using var response = await _http.PostAsJsonAsync(new Uri(baseUri, "api/launcher/auth"), body, Json);
        // Only 5xx answers throw; 4xx bodies are still read, since they carry the refusal and its
        // error.
        if ((int)response.StatusCode >= 500)
            response.EnsureSuccessStatusCode();
        var answer = await response.Content.ReadFromJsonAsync<AuthAnswer>(Json) ?? new AuthAnswer();
        // The answer itself is the user. An error becomes both the message and a one-item list;
        // without one the message is empty and the list is null.
        return (answer, answer.Error ?? string.Empty, answer.Error is null ? null : new[] { answer.Error });
    }

    private sealed class AuthAnswer : AuthLauncherUser
    {
        public string? Error { get; set; }
    }
}
