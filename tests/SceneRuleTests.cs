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
}
