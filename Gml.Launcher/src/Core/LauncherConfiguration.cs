/*
 * Holds the launcher's settings, with one shared instance in Current that is built by Load when
 * the type's statics are first used. IsConfigured is true only when Error is still null and
 * BackendUrl passes IsWebUrl, so with the default empty BackendUrl the launcher counts as
 * unconfigured.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Gml.Launcher.Core;

public sealed partial class LauncherConfiguration
{
    public static string? Error { get; private set; }
    /// <summary>
    /// The command line is read again on every access, and only an argument exactly equal to one of
    /// the two flags counts.
    /// </summary>
    public static bool PreviewRequested => Environment.GetCommandLineArgs().Any(a => a is "--preview" or "--render-preview");
    public static bool IsConfigured => Error is null && IsWebUrl(Current.BackendUrl);
    private static bool IsWebUrl(string value)
    {
        return Uri.TryCreate(value, UriKind.Absolute, out var url) && (url.Scheme == Uri.UriSchemeHttp || url.Scheme == Uri.UriSchemeHttps) &&
            !string.IsNullOrWhiteSpace(url.Host) && string.IsNullOrEmpty(url.UserInfo) && string.IsNullOrEmpty(url.Query) && string.IsNullOrEmpty(url.Fragment);
    }
    public string BackendUrl { get; set; } = "";
    public string WebsiteUrl { get; set; } = "http://localhost/azuriom";
    public string DataDirectory { get; set; } = "";
    public string LegacyDataDirectory { get; set; } = "";
    public string ProfileName { get; set; } = "TelrivanModded1211";
    public string GameServerHost { get; set; } = "";
    /// <summary>
    /// This port is kept even while GameServerHost is empty, and the status view treats an empty
    /// host as not configured.
    /// </summary>
    public int GameServerPort { get; set; } = 25565;
    /// <summary>The city weather forecast address (Open-Meteo; asked with latitude, longitude and current=weather_code).</summary>
    public string WeatherUrl { get; set; } = "https://api.open-meteo.com/v1/forecast";
    /// <summary>The NeoForge mirror the launch takes the NeoForge package (and rewritten Maven files) from.</summary>
    public string NeoForgeMirrorUrl { get; set; } = "https://obvotia.online";
    public string LocalBackendStartScript { get; set; } = "";
    public string DiscordApplicationId { get; set; } = "";
    public static LauncherConfiguration Current { get; } = Load();
}
