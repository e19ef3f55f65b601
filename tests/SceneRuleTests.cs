using Gml.Launcher.Core.Scene;
using Gml.Launcher.Views.Components;
using Xunit;

namespace Gml.Launcher.Tests;

public class SceneRuleTests
{
    [Fact]
    public void SunAndMoonFollowTheHourAndThePreviewPhase()
    {
        var (sun, moon) = SkyPalette.Celestial(new DateTime(2026, 1, 1, 13, 0, 0), "");
        Assert.Equal(0.5, sun.X, 3);
        Assert.Equal(0.2, sun.Y, 3);
        Assert.Equal(1.0, sun.Opacity, 3);
        Assert.Equal(0, moon.Opacity);

        // A preview phase overrides the clock: at night the sun is gone and the moon is up.
        var (nightSun, nightMoon) = SkyPalette.Celestial(new DateTime(2026, 1, 1, 13, 0, 0), " Night ");
        Assert.Equal(0, nightSun.Opacity);
        Assert.True(nightMoon.Opacity > 0.5);
    }

    [Fact]
    public void ValidateReplacesOutOfRangeValuesAndWeatherCodesMapToScenes()
    {
        var valid = new EnvironmentSettings
        {
            Time = (SceneTime)99, WeatherMode = (WeatherMode)99, Weather = (SceneWeather)99,
            City = 10_000, Fps = 500, Volume = double.NaN, RainVolume = -5
        }.Validate();

        Assert.Equal(SceneTime.System, valid.Time);
        Assert.Equal(WeatherMode.Manual, valid.WeatherMode);
        Assert.Equal(SceneWeather.Clouds, valid.Weather);
        Assert.Equal(WeatherService.Cities.Length - 1, valid.City);
        Assert.Equal(60, valid.Fps);
        Assert.Equal(15, valid.Volume);
        Assert.Equal(0, valid.RainVolume);

        Assert.Equal(SceneWeather.Clear, WeatherService.FromCode(0));
        Assert.Equal(SceneWeather.HeavyRain, WeatherService.FromCode(82));
        Assert.Equal(SceneWeather.Thunder, WeatherService.FromCode(95));
        Assert.Equal(SceneWeather.Clouds, WeatherService.FromCode(-1));
    }
}
