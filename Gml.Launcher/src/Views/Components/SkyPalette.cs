/*
 * Computes time-of-day sky colours and opacities, plus sun and moon placement, for a background.
 * FromLocalTime turns an hour, or a recognised preview phase name that overrides the clock, into
 * four weights for dawn, day, sunset and night that sum to one. It then mixes four fixed keyframe
 * palettes channel by channel with those weights. Celestial works from the same kind of hour but
 * never uses the weights: the sun follows an arc and the moon stays at a fixed point while its
 * opacity changes. All members are static and keep no state between calls.
 */
using System;
using Avalonia.Media;

namespace Gml.Launcher.Views.Components;

internal sealed class SkyPalette
{
    /// <summary>
    /// Every property is required and init-only, so a palette is complete once constructed and
    /// cannot change afterwards.
    /// </summary>
    public required Color Zenith { get; init; }

    public required Color Horizon { get; init; }

    public required Color Ground { get; init; }

    public required Color SunCore { get; init; }

    public required Color SunGlow { get; init; }

    public required Color Ember { get; init; }

    public required double WashOpacity { get; init; }

    public required double DimOpacity { get; init; }

    public required double StarOpacity { get; init; }

    public required double EmberOpacity { get; init; }

    /// <summary>
    /// Each call builds a new blended palette; a recognised previewPhase pins all weight on one
    /// keyframe whatever localNow is.
    /// </summary>
    public static SkyPalette FromLocalTime(DateTime localNow, string previewPhase)
    {
        return Blend(GetWeights(localNow, previewPhase));
    }

    public static (CelestialBody Sun, CelestialBody Moon) Celestial(
        DateTime localNow,
        string previewPhase
    )
    {
        var hour = ResolveHour(localNow, previewPhase);

        // The sun's window runs from 5.5 to 20.5 hours, mapped to 0..1. At 13:00, (13-5.5)/15 =
        // 0.5 is the top of the arc, giving X = 0.08+0.5*0.84 = 0.5, Y = 0.78-0.58 = 0.20 and
        // opacity 0.85+0.15 = 1.
        var sunCycle = (hour - 5.5) / 15.0;
        var sunInDay = sunCycle is >= 0 and <= 1;
        // Clamping pins hours outside the window to the arc ends, X 0.08 or 0.92 and Y 0.78;
        // sunInDay zeroes the opacity there.
        var sunArc = Math.PI * Math.Clamp(sunCycle, 0, 1);

        var sun = new CelestialBody(
            X: 0.08 + Math.Clamp(sunCycle, 0, 1) * 0.84,
            Y: 0.78 - (Math.Sin(sunArc) * 0.58),
            Opacity: sunInDay ? (Math.Sin(sunArc) * 0.85) + 0.15 : 0
        );

        // The moon uses the same 15-hour window shifted by 12 hours, so 17.5 through 8.5 across
        // midnight. At 01:00, (13-5.5)/15 = 0.5, so opacity peaks at 0.75+0.2 = 0.95.
        var moonCycle = ((hour + 12.0) % 24.0 - 5.5) / 15.0;
        var moonUp = moonCycle is >= 0 and <= 1;
        var moonArc = Math.PI * Math.Clamp(moonCycle, 0, 1);

        var moon = new CelestialBody(
            X: 0.84,
            Y: 0.22,
            Opacity: moonUp ? (Math.Sin(moonArc) * 0.75) + 0.2 : 0
        );

        // With the moon window above, this only changes anything from 8:00 to 8:30, while
        // moonCycle is still at most 1.
        if (hour >= 8 && hour <= 17)
        {
            moon = moon with
            {
                Opacity = moon.Opacity * 0.08,
            };
        }

        if (hour <= 5 || hour >= 21)
        {
            sun = sun with { Opacity = 0 };
        }

        return (sun, moon);
    }

    /// <summary>
    /// Phase names are trimmed and matched case-insensitively to a fixed representative hour.
    /// Anything else, null included, uses the clock with seconds, giving a fractional hour in [0,
    /// 24).
    /// </summary>
    private static double ResolveHour(DateTime localNow, string previewPhase)
    {
        return previewPhase?.Trim().ToLowerInvariant() switch
        {
            "dawn" => 6.2,
            "day" => 13,
            "sunset" or "dusk" or "evening" => 19.3,
            "night" => 1,
            _ => localNow.Hour + (localNow.Minute / 60.0) + (localNow.Second / 3600.0),
        };
    }

    /// <summary>
    /// Accepts the same phase names as ResolveHour but returns a weight of one on a single
    /// keyframe. The clock path drops seconds, so it can differ from Celestial's hour by under a
    /// minute.
    /// </summary>
    private static (double dawn, double day, double sunset, double night) GetWeights(
        DateTime localNow,
        string previewPhase
    )
    {
        var normalized = previewPhase?.Trim().ToLowerInvariant();
        switch (normalized)
        {
            case "dawn":
                return (1, 0, 0, 0);
            case "day":
                return (0, 1, 0, 0);
            case "sunset":
            case "dusk":
            case "evening":
                return (0, 0, 1, 0);
            case "night":
                return (0, 0, 0, 1);
        }

        var hour = localNow.Hour + (localNow.Minute / 60.0);
        return ComputeWeights(hour);
    }

    /// <summary>
    /// Each phase gets a triangular weight: zero outside [start, end), rising linearly to 1 at
    /// peak, then falling back to zero. The results are normalised so that they sum to one.
    /// </summary>
    private static (double dawn, double day, double sunset, double night) ComputeWeights(
        double hour
    )
    {
        double W(double start, double peak, double end)
        {
            // When start > end the window wraps past midnight, as night's 20.5 to 5.5 does, so
            // membership is either side of midnight.
            bool inRange =
                start <= end ? hour >= start && hour < end : hour >= start || hour < end;
            if (!inRange)
            {
                return 0;
            }

            // Picks the rising side's span or the falling side's. In a wrapped window, hours at or
            // after start are before midnight and so still rising. For night at 22:00 the span is
            // Distance(20.5, 1) = 4.5, the offset is Distance(22, 1) = 3, and the weight is
            // 1-3/4.5 ≈ 0.33.
            double span =
                hour <= peak || (start > end && hour >= start)
                    ? Distance(start, peak)
                    : Distance(peak, end);
            // A zero-width side would divide by zero, so it counts as full weight.
            if (span < 0.001)
            {
                return 1;
            }

            return Math.Max(0, 1 - (Distance(hour, peak) / span));
        }

        // Adjacent windows overlap, for example dawn until 8 and day from 7.5, so phases
        // crossfade. At 7.75, dawn 1-1.5/1.75 ≈ 0.143 and day 1-4.75/5 = 0.05 normalise to about
        // 0.74 and 0.26.
        var dawn = W(4.5, 6.25, 8);
        var day = W(7.5, 12.5, 17.5);
        var sunset = W(16.75, 19, 21.25);
        var night = W(20.5, 1, 5.5);
        var sum = dawn + day + sunset + night;

        // Guards the division below: a near-zero total falls back to pure night.
        if (sum <= 0.001)
        {
            return (0, 0, 0, 1);
        }

        return (dawn / sum, day / sum, sunset / sum, night / sum);
    }

    /// <summary>
    /// Circular distance on a 24-hour clock: for 23 and 1, |23-1| = 22 is over 12, giving 24-22 =
    /// 2.
    /// </summary>
    private static double Distance(double a, double b)
    {
        var delta = Math.Abs(a - b);
        return delta > 12 ? 24 - delta : delta;
    }

    /// <summary>
    /// Each channel and opacity is a weighted sum of the four keyframes. With weights summing to
    /// one, results stay between the keyframes' extremes. The byte cast truncates fractions, and
    /// FromRgb makes every mixed colour fully opaque.
    /// </summary>
    private static SkyPalette Blend((double dawn, double day, double sunset, double night) w)
    {
        Color Mix4(Color a, Color b, Color c, Color d) =>
            Color.FromRgb(
                (byte)((a.R * w.dawn) + (b.R * w.day) + (c.R * w.sunset) + (d.R * w.night)),
                (byte)((a.G * w.dawn) + (b.G * w.day) + (c.G * w.sunset) + (d.G * w.night)),
                (byte)((a.B * w.dawn) + (b.B * w.day) + (c.B * w.sunset) + (d.B * w.night))
            );

        var dawn = CreateDawn();
        var day = CreateDay();
        var sunset = CreateSunset();
        var night = CreateNight();

        return new SkyPalette
        {
            Zenith = Mix4(dawn.Zenith, day.Zenith, sunset.Zenith, night.Zenith),
            Horizon = Mix4(dawn.Horizon, day.Horizon, sunset.Horizon, night.Horizon),
            Ground = Mix4(dawn.Ground, day.Ground, sunset.Ground, night.Ground),
            SunCore = Mix4(dawn.SunCore, day.SunCore, sunset.SunCore, night.SunCore),
            SunGlow = Mix4(dawn.SunGlow, day.SunGlow, sunset.SunGlow, night.SunGlow),
            Ember = Mix4(dawn.Ember, day.Ember, sunset.Ember, night.Ember),
            WashOpacity =
                (dawn.WashOpacity * w.dawn)
                + (day.WashOpacity * w.day)
                + (sunset.WashOpacity * w.sunset)
                + (night.WashOpacity * w.night),
            DimOpacity =
                (dawn.DimOpacity * w.dawn)
                + (day.DimOpacity * w.day)
                + (sunset.DimOpacity * w.sunset)
                + (night.DimOpacity * w.night),
            StarOpacity =
                (dawn.StarOpacity * w.dawn)
                + (day.StarOpacity * w.day)
                + (sunset.StarOpacity * w.sunset)
                + (night.StarOpacity * w.night),
            EmberOpacity =
                (dawn.EmberOpacity * w.dawn)
                + (day.EmberOpacity * w.day)
                + (sunset.EmberOpacity * w.sunset)
                + (night.EmberOpacity * w.night),
        };
    }

    /// <summary>
    /// Keyframes are constants, and Blend rebuilds and parses all four on every call.
    /// </summary>
    private static SkyPalette CreateDawn() =>
        new()
        {
            Zenith = Color.Parse("#6FA8D8"),
            Horizon = Color.Parse("#FFB07A"),
            Ground = Color.Parse("#2A1810"),
            SunCore = Color.Parse("#FFE6B0"),
            SunGlow = Color.Parse("#FF9A4A"),
            Ember = Color.Parse("#FF7A28"),
            WashOpacity = 0.48,
            DimOpacity = 0.22,
            StarOpacity = 0.12,
            EmberOpacity = 0.32,
        };

    /// <summary>
    /// Day's StarOpacity of zero makes stars vanish completely at full day weight.
    /// </summary>
    private static SkyPalette CreateDay() =>
        new()
        {
            Zenith = Color.Parse("#4EA4E8"),
            Horizon = Color.Parse("#D7EEFF"),
            Ground = Color.Parse("#1C1410"),
            SunCore = Color.Parse("#FFF6D0"),
            SunGlow = Color.Parse("#FFD27A"),
            Ember = Color.Parse("#FFB04A"),
            WashOpacity = 0.18,
            DimOpacity = 0.04,
            StarOpacity = 0,
            EmberOpacity = 0.12,
        };

    private static SkyPalette CreateSunset() =>
        new()
        {
            Zenith = Color.Parse("#2A1848"),
            Horizon = Color.Parse("#FF6A28"),
            Ground = Color.Parse("#180C08"),
            SunCore = Color.Parse("#FFB060"),
            SunGlow = Color.Parse("#FF5510"),
            Ember = Color.Parse("#FF5500"),
            WashOpacity = 0.55,
            DimOpacity = 0.42,
            StarOpacity = 0.3,
            EmberOpacity = 0.52,
        };

    /// <summary>
    /// Night carries the only full StarOpacity, and its values are the whole result when
    /// ComputeWeights falls back to pure night.
    /// </summary>
    private static SkyPalette CreateNight() =>
        new()
        {
            Zenith = Color.Parse("#050814"),
            Horizon = Color.Parse("#0C1428"),
            Ground = Color.Parse("#030308"),
            SunCore = Color.Parse("#FFF6D0"),
            SunGlow = Color.Parse("#FFB04A"),
            Ember = Color.Parse("#F97316"),
            WashOpacity = 0.62,
            DimOpacity = 0.78,
            StarOpacity = 1,
            EmberOpacity = 0.16,
        };
}
