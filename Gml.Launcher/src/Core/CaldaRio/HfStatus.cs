/*
 * The server status the launcher shows: one parsed reading of /api/launcher/status (kind, players,
 * the pelena cloud) and the parser that reads it from the feed's JSON.
 */
using System.Text.Json;

namespace Gml.Launcher.Core.CaldaRio;

/// <summary>Облако Пелены: текущая высота и куда оно движется.</summary>
public sealed record HfPelena(double Y, double Target);

/// <summary>Один снимок статуса сервера.</summary>
public sealed record HfStatusSnapshot(HfStatusKind Kind, int? Players = null, int? Max = null, HfPelena? Pelena = null)
{
    public static readonly HfStatusSnapshot Loading = new(HfStatusKind.Loading);
    public static readonly HfStatusSnapshot NoData = new(HfStatusKind.NoData);
}

/// <summary>Разбор ответа <c>/api/launcher/status</c>.</summary>
public static class HfStatusParser
{
    /// <summary>
    /// "status" ONLINE or OFFLINE (any case) with the "online"/"maxPlayers" counts and an optional
    /// "pelena" {"y", "target"}; anything else, including unreadable JSON, is NoData.
    /// </summary>
    public static HfStatusSnapshot Parse(string? json)
    {
        try
        {
            using var document = JsonDocument.Parse(json ?? string.Empty);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("status", out var status)
                || status.ValueKind != JsonValueKind.String)
                return HfStatusSnapshot.NoData;

            return status.GetString()?.ToUpperInvariant() switch
            {
                "ONLINE" => new HfStatusSnapshot(HfStatusKind.Online, Int(root, "online"), Int(root, "maxPlayers"), Pelena(root)),
                "OFFLINE" => new HfStatusSnapshot(HfStatusKind.Offline),
                _ => HfStatusSnapshot.NoData,
            };
        }
        catch (JsonException)
        {
            return HfStatusSnapshot.NoData;
        }
    }

    private static int? Int(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.TryGetInt32(out var n) ? n : null;

    private static HfPelena? Pelena(JsonElement root) =>
        root.TryGetProperty("pelena", out var p) && p.ValueKind == JsonValueKind.Object
        && p.TryGetProperty("y", out var y) && y.TryGetDouble(out var yv)
        && p.TryGetProperty("target", out var t) && t.TryGetDouble(out var tv)
            ? new HfPelena(yv, tv)
            : null;
}
