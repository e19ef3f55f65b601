/*
 * Data shapes for the ObvoTia launcher's session, server replies and device binding, plus built-in
 * modpack defaults. A session is built from a key-verification reply through FromVerify.
 * ModpackResponse starts from the ObvoTiaModpackDefaults constants, and Create fills one with
 * those same values plus the description and archive link. DeviceMigrationProof is the one type
 * here that pins its JSON key names explicitly.
 */
using System;
using System.Collections.Generic;

using System.Text.Json;
using System.Text.Json.Serialization;

namespace Gml.Launcher.Models.ObvoTia;

/// <summary>
/// Holds what the launcher keeps of a verified key: identity, donate tier, expiry, the normalized
/// key and the motherboard id it was used with.
/// </summary>
public class ObvoTiaSession {
    public string Username { get; set; } = string.Empty;
    public string UserId { get; set; } = string.Empty;
    public string DonateTier { get; set; } = "NONE";
    public DateTime? SubscriptionExpiresAt { get; set; }
    public string SavedAccessKey { get; set; } = string.Empty;
    public string MotherboardId { get; set; } = string.Empty;

    /// <summary>
    /// Counts as signed in only when both the username and the saved key are non-blank; tier,
    /// expiry and motherboard id are not checked here.
    /// </summary>
    public bool IsAuthenticated => !string.IsNullOrWhiteSpace(Username) && !string.IsNullOrWhiteSpace(SavedAccessKey);

    public static ObvoTiaSession FromVerify(VerifyKeyResponse verify, string accessKey, string motherboardId) {
        DateTime? expires = null;
        // An expiry string that is null or unparsable leaves SubscriptionExpiresAt null instead of
        // throwing; a parsed value is converted to UTC, so "12:00+03:00" is stored as 09:00 UTC.
        if (DateTime.TryParse(verify.SubscriptionExpiresAt, out var parsed))
            expires = parsed.ToUniversalTime();
        // The saved key is trimmed and upper-cased, so " abc-12 " is stored as "ABC-12"; a null
        // name or id from the server becomes an empty string and a null tier becomes "NONE".
        return new ObvoTiaSession {
            Username = verify.Username ?? string.Empty,
            UserId = verify.UserId ?? string.Empty,
            DonateTier = verify.DonateTier ?? "NONE",
            SubscriptionExpiresAt = expires,
            SavedAccessKey = accessKey.Trim().ToUpperInvariant(),
            MotherboardId = motherboardId
        };
    }
}

public class LauncherProfileResponse {
    public string? Email { get; set; }
    public string? MotherboardId { get; set; }
    public bool TelegramLinked { get; set; }
    public string? TelegramUsername { get; set; }
    public bool LauncherAccessBlocked { get; set; }
    public string? LauncherAccessBlockReason { get; set; }
    public bool HasSubscription { get; set; }
    public bool AccountReady { get; set; }
    public bool ReadyForKey { get; set; }
    /// <summary>
    /// Starts as an empty list rather than null, so it can be iterated when the reply leaves the
    /// field out.
    /// </summary>
    public List<string> MissingRequirements { get; set; } = new();
    public string? BotUsername { get; set; }
    public string? BotUrl { get; set; }
}

public class BotLinkResponse {
    public string? BotUrl { get; set; }
    public string? ExpiresAt { get; set; }
}

public class LauncherPolicyResponse {
    public bool ForceUpdate { get; set; }
    public string? CurrentVersion { get; set; }
}

public class VerifyKeyResponse {
    public bool Success { get; set; }
    public string? Username { get; set; }
    public string? UserId { get; set; }
    public string? SubscriptionExpiresAt { get; set; }
    public string? DonateTier { get; set; }
    public string? MotherboardId { get; set; }
    public string? Code { get; set; }
    public string? Error { get; set; }
    public bool Blocked { get; set; }
}

public class ServerStatusResponse {
    public string? SeasonName { get; set; }

    public string? Status { get; set; }

    public string? StatusLabel { get; set; }

    public int Online { get; set; }

    public int MaxPlayers { get; set; }

    public string? Version { get; set; }

    public string? Ip { get; set; }

    public string? CurrentEvents { get; set; }

    public bool UseLiveQuery { get; set; }

    public string? LastUpdated { get; set; }
}

public class ModpackResponse {
    public string Name { get; set; } = "ObvoTia Season";
    public string Description { get; set; } = string.Empty;
    public string? Version { get; set; }
    /// <summary>
    /// These defaults come from ObvoTiaModpackDefaults, so a reply that omits them still yields a
    /// usable Minecraft version, loader version, server address and RAM figure.
    /// </summary>
    public string MinecraftVersion { get; set; } = ObvoTiaModpackDefaults.MinecraftVersion;
    public string Loader { get; set; } = "NeoForge";
    public string LoaderVersion { get; set; } = ObvoTiaModpackDefaults.LoaderVersion;
    public string? ModsArchiveUrl { get; set; }

    public string? ArchiveUrl { get; set; }

    public string? MirrorUrl { get; set; }

    public long Size { get; set; }

    public string? Sha256 { get; set; }

    public string ServerIp { get; set; } = ObvoTiaModpackDefaults.ServerIp;
    public int ServerPort { get; set; } = ObvoTiaModpackDefaults.ServerPort;
    public int RecommendedRamMb { get; set; } = ObvoTiaModpackDefaults.RecommendedRamMb;
}

/// <summary>
/// Fallback values shared by ModpackResponse's property initializers and by Create.
/// </summary>
public static class ObvoTiaModpackDefaults {
    public const string MinecraftVersion = "1.21.1";
    public const string LoaderVersion = "21.1.265";
    public const string ServerIp = "game-server.example";
    public const string TelegramUrl = "https://t.me/game_server_channel";
    public const string WebsiteUrl = "https://game-server.example";
    public const string SupportUrl = "https://game-server.example/support";
    public const string DiscordUrl = "https://discord.gg/example";
    public const string DownloadUrl = "https://game-server.example/download";
    public const string DonateUrl = "https://game-server.example/donate";
    public const string ModsArchiveUrl = "https://game-server.example/download/modpack.zip";
    public const int ServerPort = 25571;
    /// <summary>
    /// Measured in megabytes: 6144 MB is 6 GB.
    /// </summary>
    public const int RecommendedRamMb = 6144;
    public const string DefaultDescription =
        "Сезонная сборка ObvoTia на NeoForge: оптимизированные моды, уникальные механики, ивенты и экономика. " +
        "Подключайтесь к game-server.example и играйте с сообществом.";

    /// <summary>
    /// Unlike a plain new ModpackResponse, this also sets Description and ModsArchiveUrl; Version
    /// stays null.
    /// </summary>
    public static ModpackResponse Create() {
        return new ModpackResponse {
            Name = "ObvoTia Season",
            Description = DefaultDescription,
            Version = null,
            MinecraftVersion = MinecraftVersion,
            Loader = "NeoForge",
            LoaderVersion = LoaderVersion,
            ModsArchiveUrl = ModsArchiveUrl,
            ServerIp = ServerIp,
            ServerPort = ServerPort,
            RecommendedRamMb = RecommendedRamMb
        };
    }
}

public sealed class DeviceMigrationProof
{
    /// <summary>
    /// The explicit camelCase names fix these JSON keys whatever naming options the serializer
    /// uses.
    /// </summary>
    [JsonPropertyName("previousKey")]
    public string PreviousKey { get; set; } = "";

    [JsonPropertyName("legacyMotherboardId")]
    public string LegacyMotherboardId { get; set; } = "";
}

public sealed class DeviceBindingSession
{
    public string SessionId { get; set; } = "";

    public string PollToken { get; set; } = "";

    public DateTimeOffset ExpiresAt { get; set; }

    public DateTimeOffset MonitorExpiresAt { get; set; }

    public string VerificationPath { get; set; } = "";

    public string MotherboardId { get; set; } = "";
}

public sealed class DeviceBindingStatus
{
    public bool Ok { get; set; }

    public bool Bound { get; set; }

    public string State { get; set; } = "";

    public string? Username { get; set; }

    public string? UserId { get; set; }

    public string? MotherboardId { get; set; }

    public string? Error { get; set; }

    public int HttpStatus { get; set; }
}

public sealed class ObvoTiaNewsItem
{
    public string Title { get; set; } = "";

    public string Content { get; set; } = "";

    public DateTime Date { get; set; }

    public string? Url { get; set; }
}
