/*
 * Startup wiring for the launcher. It forces the Russian UI culture and writes it into the stored
 * settings, and, when given a builder on macOS, installs the custom application menu. It then
 * builds one HttpClient and registers the status, news and skin services on it, plus the hardware
 * probe, in Splat's locator. The client manager is wrapped only if it was registered before
 * Register runs; otherwise that step is skipped.
 */
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Reflection;
using Avalonia;
using Gml.Client.Interfaces;
using Gml.Launcher.Core.Services;
using Gml.Launcher.Models;
using Splat;

namespace Gml.Launcher.Core.CaldaRio;

/// <summary>
/// Registers CaldaRio's services; the first thing the app calls,
/// before anything asks.
/// </summary>
public static class CaldaRioServices
{
    /// <summary>
    /// The ru-RU culture, the single source of truth for UI language in CaldaRio.
    /// </summary>
    public static readonly CultureInfo Russian = CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>
    /// Blocks on the storage calls so the setting is saved before the cultures change. When no
    /// settings are stored yet, nothing is written, and only the in-memory cultures are set.
    /// </summary>
    internal static void UseRussian(IStorageService storage)
    {
        var current = storage.GetAsync<SettingsInfo>("Settings").Result;
        if (current is not null && current.LanguageCode != Russian.Name)
        {
            // The with-expression copies the settings, keeping every other value and replacing
            // only the language code.
            var updated = current with { LanguageCode = Russian.Name };
            storage.SetAsync("Settings", updated).Wait();
        }

        // Sets the culture for resource lookups, for the current thread and for threads created
        // later.
        Assets.Resources.Resources.Culture = Russian;
        CultureInfo.CurrentUICulture       = Russian;
        CultureInfo.DefaultThreadCurrentUICulture = Russian;
    }

    /// <summary>
    /// Called once at startup, before anything asks.
    /// </summary>
    /// <param name="storage">The launcher's settings store; the language setting is written to it.</param>
    public static void Register(IStorageService storage, AppBuilder? builder = null)
    {
        UseRussian(storage);

        // Disabling the default menu items lets HfAppMenu's own items stand in their place once
        // setup finishes.
        if (builder is not null && OperatingSystem.IsMacOS())
            builder.With(new MacOSPlatformOptions
            {
                DisableDefaultApplicationMenuItems = true,
            }).AfterSetup(b => HfAppMenu.Apply(b.Instance!));

        // Status, news and skin services share this single client and its connection pool.
        var http = CreateHttpClient();

        // The launcher's client manager is wrapped by the guard and
        // registered in its place.
        var locator = Locator.CurrentMutable;
        // The existing manager is read before re-registration; later lookups of IGmlClientManager
        // get the wrapper, since Splat returns the latest registration.
        var launcherManager = Locator.Current.GetService<IGmlClientManager>();
        if (launcherManager is not null)
            locator.RegisterConstant<IGmlClientManager>(HfAuthGuard.Wrap(launcherManager));

        locator.RegisterConstant<IStatusService>(new StatusService(http));
        locator.RegisterConstant<INewsService>(new NewsService(http));
        locator.RegisterConstant<ISkinService>(new SkinService(http));
        locator.RegisterConstant<IHardwareProbe>(new HardwareProbe());
    }

    private static HttpClient CreateHttpClient()
    {
        // Pooled connections are recycled every five minutes so DNS changes are picked up, and
        // responses are decompressed for every supported encoding.
        var http = new HttpClient(new SocketsHttpHandler
        {
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            AutomaticDecompression = DecompressionMethods.All,
        })
        {
            // Any request taking longer than 20 seconds is cancelled.
            Timeout = TimeSpan.FromSeconds(20),
        };

        var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0";
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"CaldaRioLauncher/{version}");

        return http;
    }
}
