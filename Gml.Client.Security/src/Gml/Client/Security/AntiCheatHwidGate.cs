/*
 * Asks the configured site origin whether a device is banned and turns the JSON reply into a
 * result the caller can show. The device id is trimmed, hashed with SHA-256 and sent as lowercase
 * hex, together with an optional fingerprint map. The check fails open: a blank token or device
 * id, a non-success status, a missing or false "banned" field, or any exception all return
 * Allowed. AntiCheatSessionContext reuses StripBearerPrefix and hashes device ids the same way, so
 * both send the same hash for the same id.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Gml.Client.Security;

/// <summary>Checks HWID bans on the project site.</summary>
public static class AntiCheatHwidGate
{
    /// <summary>
    /// One shared client lets calls reuse connections. The six-second timeout limits how long a
    /// check can stall its caller, and a timeout ends in the catch as Allowed.
    /// </summary>
    private static readonly HttpClient HwidBanHttp = new()
    {
        Timeout = TimeSpan.FromSeconds(6),
    };

    public static async Task<AntiCheatHwidGateResult> CheckAsync(
        string accessToken,
        string? username,
        string deviceId,
        IReadOnlyDictionary<string, string>? hwidFingerprint = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The token is accepted with or without a "Bearer " prefix, and a blank token or
            // device id skips the request.
            var token = StripBearerPrefix(accessToken);
            if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(deviceId))
                return AntiCheatHwidGateResult.Allowed;

            // The id is trimmed first, so " abc " and "abc" give the same hash.
            var deviceHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(deviceId.Trim())))
                .ToLowerInvariant();

            // The body is {"deviceHash":…,"fp":…}, and a null fingerprint is written as "fp":
            // null.
            using var req = new HttpRequestMessage(HttpMethod.Post, TordezaSite.Origin + "/api/anticheat/check-hwid")
            {
                Content = new StringContent(
                    JsonSerializer.Serialize(new { deviceHash, fp = hwidFingerprint }),
                    Encoding.UTF8,
                    "application/json"),
            };
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            if (!string.IsNullOrWhiteSpace(username))
                req.Headers.TryAddWithoutValidation("X-Client-Username", username.Trim());
            req.Headers.TryAddWithoutValidation("X-Anticheat-Client", "1.2");

            using var resp = await HwidBanHttp.SendAsync(req, cancellationToken).ConfigureAwait(false);
            // A non-success status counts as not banned.
            if (!resp.IsSuccessStatusCode)
                return AntiCheatHwidGateResult.Allowed;

            await using var stream = await resp.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
            var root = doc.RootElement;
            // GetBoolean throws when "banned" is not true or false. That throw reaches the catch
            // and gives Allowed.
            if (!root.TryGetProperty("banned", out var bannedEl) || !bannedEl.GetBoolean())
                return AntiCheatHwidGateResult.Allowed;

            // A missing field or a JSON null leaves these values null.
            var kind = root.TryGetProperty("banKind", out var kindEl) ? kindEl.GetString() : null;
            var description = root.TryGetProperty("description", out var descEl) ? descEl.GetString() : null;
            var expires = root.TryGetProperty("expiresAt", out var expEl) ? expEl.GetString() : null;

            // Either signal marks an HWID ban. For example, banKind "account" with the description
            // "HWID match" still gives true.
            var isHwid = string.Equals(kind, "hwid", StringComparison.OrdinalIgnoreCase)
                         || (description?.Contains("HWID", StringComparison.OrdinalIgnoreCase) == true);

            var title = isHwid ? "HWID ban" : "Banned";
            var message = string.IsNullOrWhiteSpace(description)
                ? "Your device has been blocked from playing on this server."
                : description.Trim();

            // For example, the description "Cheating" with expiresAt X becomes "Cheating\nExpires:
            // X". If the message already contains X, nothing is appended.
            if (!string.IsNullOrWhiteSpace(expires) && !message.Contains(expires, StringComparison.OrdinalIgnoreCase))
                message += $"\nExpires: {expires.Trim()}";

            return new AntiCheatHwidGateResult(true, isHwid, title, message);
        }
        catch
        {
            // Cancellation is also swallowed here and reported as Allowed.
            return AntiCheatHwidGateResult.Allowed;
        }
    }

    /// <summary>
    /// A null token becomes empty. "  bearer abc " becomes "abc", but a bare "Bearer " trims to
    /// "Bearer" and is returned unchanged.
    /// </summary>
    internal static string StripBearerPrefix(string token)
    {
        var t = token?.Trim() ?? string.Empty;
        if (!t.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            return t;
        return t["Bearer ".Length..].Trim();
    }
}

public readonly record struct AntiCheatHwidGateResult(
    bool Banned,
    bool IsHwidBan,
    string Title,
    string Message)
{
    /// <summary>
    /// The not-banned value, with empty title and message. Record equality lets callers compare a
    /// result against it.
    /// </summary>
    public static AntiCheatHwidGateResult Allowed { get; } = new(false, false, string.Empty, string.Empty);
}
