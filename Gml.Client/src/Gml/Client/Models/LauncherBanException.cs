using Newtonsoft.Json.Linq;

namespace Gml.Client.Models;

/// <summary>Информация о блокировке из ответа лаунчера.</summary>
public sealed class ClientBanInfo
{
    public string? Reason { get; set; }
    public DateTimeOffset? ExpiresAtUtc { get; set; }
    public bool IsHardwareBlocked { get; set; }
}

/// <summary>Исключение, когда ответ лаунчера содержит блокировку { "ban":{...} }.</summary>
public sealed class LauncherBanException : Exception
{
    /// <summary>
    /// Thrown only by ThrowIfBanned once the ban has also been stored in LastKnownBan.
    /// </summary>
    public LauncherBanException(ClientBanInfo ban) : base("Аккаунт заблокирован")
    {
        Ban = ban;
    }

    public ClientBanInfo Ban { get; }

    public static ClientBanInfo? LastKnownBan { get; private set; }

    /// <summary>Если тело ответа содержит ban — бросает исключение; иначе ничего не делает.</summary>
    public static void ThrowIfBanned(string content)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return;
        }

        JObject? parsed;
        // Bodies that are not a JSON object are treated as carrying no ban.
        try { parsed = JObject.Parse(content); } catch (Newtonsoft.Json.JsonException) { return; }

        if (parsed!["ban"] is not JObject ban)
        {
            return;
        }

        var info = ban.ToObject<ClientBanInfo>();
        if (info is null) return;
        // Kept after the throw so callers can still read the ban until Clear is called.
        LastKnownBan = info;

        throw new LauncherBanException(info);
    }

    public static void Clear() => LastKnownBan = null;
}
