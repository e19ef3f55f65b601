/*
 * Holds the credentials the background monitor needs. Configure writes them and TryTakeSnapshot
 * reads them as one consistent set, both under the same lock. Until Configure has stored a
 * non-blank token and username, TryTakeSnapshot returns null. Token, username and profile name are
 * overwritten on every call, while the device hash and fingerprint JSON keep their previous values
 * when a call supplies none.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Gml.Client.Security;

/// <summary>Session credentials for the background anticheat monitor.</summary>
public static class AntiCheatSessionContext
{
    /// <summary>
    /// Guards all five fields, so a snapshot never mixes values from two Configure calls.
    /// </summary>
    private static readonly object Gate = new();
    private static string _accessToken = string.Empty;
    private static string _username = string.Empty;
    private static string _profileName = string.Empty;
    private static string _deviceHash = string.Empty;
    private static string _hwidJson = string.Empty;

    public static void Configure(
        string accessToken,
        string username,
        string profileName,
        string? deviceId = null,
        IReadOnlyDictionary<string, string>? hwidFingerprint = null)
    {
        lock (Gate)
        {
            _accessToken = AntiCheatHwidGate.StripBearerPrefix(accessToken);
            _username = username?.Trim() ?? string.Empty;
            _profileName = profileName?.Trim() ?? string.Empty;
            // This hash matches the one AntiCheatHwidGate.CheckAsync sends for the same id.
            if (!string.IsNullOrWhiteSpace(deviceId))
                _deviceHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(deviceId.Trim())))
                    .ToLowerInvariant();
            // A null or empty map keeps the old JSON. A non-empty map with no usable entries
            // clears it to empty.
            if (hwidFingerprint is { Count: > 0 })
                _hwidJson = NormalizeHwidJson(hwidFingerprint);
        }
    }

    internal static AntiCheatSessionSnapshot? TryTakeSnapshot()
    {
        lock (Gate)
        {
            if (string.IsNullOrWhiteSpace(_accessToken) || string.IsNullOrWhiteSpace(_username))
                return null;
            // The endpoint is rebuilt on each snapshot, so a later change of the site origin is
            // picked up.
            return new AntiCheatSessionSnapshot(_accessToken, _username, _profileName, BuildEndpoint(), _deviceHash, _hwidJson);
        }
    }

    private static Uri BuildEndpoint()
    {
        return new Uri(TordezaSite.Origin + "/api/activity/roleplaytime/ingest");
    }

    /// <summary>
    /// Skips blank keys or values, and keys over 32 characters or values over 128, measured before
    /// trimming. Keys are trimmed, and values are trimmed and lowercased. If two keys collide after
    /// trimming, the later one wins. For example, {" Cpu ":"ABC"} gives {"Cpu":"abc"}.
    /// </summary>
    private static string NormalizeHwidJson(IReadOnlyDictionary<string, string> fp)
    {
        try
        {
            var normalized = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var (k, v) in fp)
            {
                if (string.IsNullOrWhiteSpace(k) || string.IsNullOrWhiteSpace(v)) continue;
                if (k.Length > 32 || v.Length > 128) continue;
                normalized[k.Trim()] = v.Trim().ToLowerInvariant();
            }

            return normalized.Count == 0 ? string.Empty : JsonSerializer.Serialize(normalized);
        }
        catch
        {
            // A failure while normalizing or serializing gives empty JSON.
            return string.Empty;
        }
    }
}
