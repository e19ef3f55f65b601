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

    [Fact]
    public void TheAtmosphereEasesBetweenItsKeysAndThePresetsFixTheHour()
    {
        var morning = SceneAtmosphere.At(new DateTime(2026, 1, 1, 7, 30, 0), SceneTime.System);
        Assert.Equal(7.5f, morning.Hour);
        // Smoothstep: a quarter of the way from the 7 to the 9 key eases to .15625.
        Assert.Equal(.58f + .42f * .15625f, morning.Daylight, 4);

        var noon = new DateTime(2026, 1, 1, 12, 0, 0);
        var (day, night) = (SceneAtmosphere.At(noon, SceneTime.Day), SceneAtmosphere.At(noon, SceneTime.Night));
        Assert.Equal((13f, 1f, .1f), (day.Hour, day.Daylight, day.Warmth));
        Assert.Equal((0f, .1f), (night.Hour, night.Daylight));
        Assert.Equal(1f, SceneAtmosphere.At(noon, SceneTime.Dawn).Warmth);
    }

    [Fact]
    public void TheLandscapeLightsTopFacesFromAboveAndBottomFacesFromBelow()
    {
        // The first box is a ground column: 36 vertices of ten floats, position then normal.
        var column = new VoxelLandscape().Build()[..360].Chunk(10).ToArray();
        var top = column.Max(v => v[1]);
        // Six vertices on top face up, six on the bottom face down; the sides have no Y normal.
        Assert.Equal(12, column.Count(v => v[4] == (v[1] == top ? 1 : -1)));
    }
}
