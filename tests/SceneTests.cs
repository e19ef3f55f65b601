/*
 * Checks EnvironmentController and WeatherService. Settings saved through one controller must be
 * read back, already validated, by a second controller over the same MemoryStorageService. City
 * weather must come from StubHost only when WeatherConsent is set.
 */
using Backend.Stub;
using Gml.Launcher.Core;
using Gml.Launcher.Core.Scene;
using Gml.Launcher.Core.Services;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace Gml.Launcher.Tests;

public class SceneTests
{
    [Fact]
    public async Task SceneSettingsAreStoredValidatedAndLoadedByTheNextController()
    {
        var storage = new MemoryStorageService();
        var controller = new EnvironmentController(storage, new WeatherService());
        // Loaded is awaited on each controller before its settings are written or read.
        await controller.Loaded;
        // Fps 500 is out of range and comes back as 60, so the stored settings are the validated
        // ones.
        await controller.SetAsync(new EnvironmentSettings { Time = SceneTime.Night, ReducedMotion = true, Fps = 500 });

        var next = new EnvironmentController(storage, new WeatherService());
        await next.Loaded;
        Assert.Equal(controller.Settings, next.Settings);
        Assert.Equal((SceneTime.Night, true, 60), (next.Settings.Time, next.Settings.ReducedMotion, next.Settings.Fps));
    }

    [Fact]
    public async Task TheCityWeatherComesFromTheServiceOnlyWithConsent()
    {
        await using var backend = StubHost.Build(["--urls", "http://127.0.0.1:0"], Path.Combine(AppContext.BaseDirectory, "data.json"));
        await backend.StartAsync();
        // Points the weather request at the host's v1/forecast endpoint through the shared
        // LauncherConfiguration.
        LauncherConfiguration.Current.WeatherUrl = new Uri(new Uri(backend.Urls.First()), "v1/forecast").ToString();
        using var weather = new WeatherService();

        weather.Update(new EnvironmentSettings { WeatherMode = WeatherMode.City, City = 0, WeatherConsent = true });
        // Update starts the fetch, and Pending lets the test await it.
        await weather.Pending;
        Assert.Equal(SceneWeather.Snow, weather.Current);
        Assert.StartsWith("Москва", weather.Status);

        // Without consent, Update clears the current weather and sets a status asking for
        // permission instead of querying.
        weather.Update(new EnvironmentSettings { WeatherMode = WeatherMode.City, City = 0 });
        Assert.Null(weather.Current);
        Assert.Equal("Разрешите запрос погоды для выбранного города", weather.Status);
    }
}
