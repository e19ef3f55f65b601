/*
 * Enumerates eight weather presets; Clear is first, so it is the default.
 */
namespace Gml.Launcher.Core.Scene;

public enum SceneWeather
{
    Clear, Clouds, Overcast, Rain, HeavyRain, Thunder, Fog, Snow
}
