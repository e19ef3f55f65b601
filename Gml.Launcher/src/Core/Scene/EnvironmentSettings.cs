/*
 * Holds the living-landscape scene preferences (visual effects, time and weather choice, frame
 * rate and audio levels) as an immutable record with defaults. Validate is the step that turns
 * stored or user-edited values into a usable set, by clamping numbers and replacing undefined enum
 * values.
 */
using Gml.Launcher.Core.Scene;
using System;

namespace Gml.Launcher.Core.Scene;

public sealed record EnvironmentSettings
{
    public bool GlassEffects { get; init; } = true;
    public bool Enabled { get; init; } = true;
    public SceneQuality Quality { get; init; }
    public SceneTime Time { get; init; }
    public WeatherMode WeatherMode { get; init; }
    public SceneWeather Weather { get; init; } = SceneWeather.Clouds;
    /// <summary>
    /// Index into WeatherService.Cities; Validate clamps it to a valid position.
    /// </summary>
    public int City { get; init; }
    public bool WeatherConsent { get; init; }
    public bool Shadows { get; init; } = true;
    public bool Particles { get; init; } = true;
    public bool Glow { get; init; } = true;
    public bool Camera { get; init; } = true;
    public bool ReducedMotion { get; init; }
    public bool Lightning { get; init; } = true;
    public bool PowerSaving { get; init; }
    /// <summary>
    /// Validate keeps this within 15 to 60, so a stored 120 becomes 60 and 5 becomes 15.
    /// </summary>
    public int Fps { get; init; } = 30;
    public bool Sound { get; init; }
    /// <summary>
    /// Volumes use a 0 to 100 scale; Validate turns NaN or infinity back into this default.
    /// </summary>
    public double Volume { get; init; } = 15;
    public double RainVolume { get; init; } = 50;
    public double ThunderVolume { get; init; } = 30;

    /// <summary>
    /// Returns a copy with out-of-range values replaced, and leaves this record unchanged.
    /// Undefined enum numbers fall back to System, Manual or Clouds.
    /// </summary>
    public EnvironmentSettings Validate()
    {
        return this with
        {
            Quality = Enum.IsDefined(Quality) ? Quality : SceneQuality.Auto,
            Time = Enum.IsDefined(Time) ? Time : SceneTime.System,
            WeatherMode = Enum.IsDefined(WeatherMode) ? WeatherMode : WeatherMode.Manual,
            Weather = Enum.IsDefined(Weather) ? Weather : SceneWeather.Clouds,
            City = Math.Clamp(City, 0, WeatherService.Cities.Length - 1),
            Fps = Math.Clamp(Fps, 15, 60),
            Volume = double.IsFinite(Volume) ? Math.Clamp(Volume, 0, 100) : 15,
            RainVolume = double.IsFinite(RainVolume) ? Math.Clamp(RainVolume, 0, 100) : 50,
            ThunderVolume = double.IsFinite(ThunderVolume) ? Math.Clamp(ThunderVolume, 0, 100) : 30
        };
    }
}
