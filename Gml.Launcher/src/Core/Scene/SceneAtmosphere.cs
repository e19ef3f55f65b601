/*
 * Computes time-of-day lighting and weather parameters for a scene and builds flat vertex buffers
 * for a procedural voxel landscape. SceneAtmosphere interpolates sky colour, daylight and warmth
 * between hourly keyframes. WeatherState maps a weather kind to target intensities and eases the
 * current state toward them a frame at a time. ScenePerformance keeps a moving average of frame
 * times and uses it to lower frame and particle budgets. VoxelLandscape turns boxes into triangles
 * of ten floats per vertex for terrain, props, sky objects and precipitation streaks.
 */
using System.Numerics;

namespace Gml.Launcher.Core.Scene;

public readonly record struct SceneAtmosphere(Vector3 Sky, float Daylight, float Warmth, float Hour)
{
    /// <summary>
    /// Keys must stay sorted by time and cover 0 to 24; the last key repeats the first so the
    /// colours meet again at midnight.
    /// </summary>
    private static readonly (float Time, Vector3 Sky, float Daylight, float Warmth)[] Keys =
    [
        (0, new Vector3(.025f, .04f, .1f), .1f, 0),
        (5, new Vector3(.1f, .12f, .23f), .18f, .3f),
        (7, new Vector3(.68f, .39f, .34f), .58f, 1),
        (9, new Vector3(.32f, .59f, .76f), 1, .1f),
        (17, new Vector3(.32f, .59f, .76f), 1, .1f),
        (19, new Vector3(.62f, .3f, .31f), .55f, 1),
        (21, new Vector3(.055f, .055f, .15f), .12f, .1f),
        (24, new Vector3(.025f, .04f, .1f), .1f, 0)
    ];

    public static SceneAtmosphere At(DateTime localTime, SceneTime mode)
    {
        // Fixed modes pin a representative hour; any other mode uses the fractional local clock
        // hour, e.g. 08:30 gives 8.5.
        var hour = mode switch
        {
            SceneTime.Dawn => 7f,
            SceneTime.Day => 13f,
            SceneTime.Sunset => 19f,
            SceneTime.Night => 0f,
            _ => (float)localTime.TimeOfDay.TotalHours
        };
        // Starting at 1 keeps index - 1 valid; the first key whose time is at least the hour
        // closes the segment. Hour 8 selects keys 7 and 9, so t = 0.5, daylight .79 and warmth
        // .55.
        for (var index = 1; index < Keys.Length; index++)
        {
            if (hour <= Keys[index].Time)
            {
                var (first, firstSky, firstLight, firstWarmth) = Keys[index - 1];
                var (second, secondSky, secondLight, secondWarmth) = Keys[index];
                var t = (hour - first) / (second - first);
                // Smoothstep keeps t within 0 to 1 but flattens the change near each key, so
                // colours ease through the keyframes instead of turning sharply.
                t = t * t * (3f - 2f * t);
                return new(Vector3.Lerp(firstSky, secondSky, t), firstLight + (secondLight - firstLight) * t, firstWarmth + (secondWarmth - firstWarmth) * t, hour);
            }
        }
        // Fallback for an hour beyond the last key, returning the midnight colours with hour 0.
        return new(Keys[0].Sky, .1f, 0, 0);
    }
}

public readonly record struct WeatherState(float Cloud, float Rain, float Snow, float Fog, float Storm)
{
    /// <summary>
    /// Any other value, including a clear sky, gives a nearly cloudless state with light haze.
    /// </summary>
    public static WeatherState For(SceneWeather weather) => weather switch
    {
        SceneWeather.Clouds => new(.35f, 0, 0, .08f, 0),
        SceneWeather.Overcast => new(.85f, 0, 0, .22f, 0),
        SceneWeather.Rain => new(.85f, .5f, 0, .3f, 0),
        SceneWeather.HeavyRain => new(1, 1, 0, .5f, 0),
        SceneWeather.Thunder => new(1, 1, 0, .45f, 1),
        SceneWeather.Fog => new(.5f, 0, 0, 1, 0),
        SceneWeather.Snow => new(.75f, 0, 1, .35f, 0),
        _ => new(.05f, 0, 0, .03f, 0)
    };

    public WeatherState Toward(WeatherState target, double seconds)
    {
        // Exponential easing with a four second time constant; the step is clamped to 0 to .25 s,
        // so one call moves at most about 6% of the gap and a negative step moves nothing.
        var t = (float)(1 - Math.Exp(-Math.Clamp(seconds, 0, .25) / 4));
        return new(Cloud + (target.Cloud - Cloud) * t, Rain + (target.Rain - Rain) * t, Snow + (target.Snow - Snow) * t, Fog + (target.Fog - Fog) * t, Storm + (target.Storm - Storm) * t);
    }
}

public sealed class ScenePerformance
{
    private double _averageMs;
    private int _samples;
    public bool Adapted { get; private set; }

    public void Record(double milliseconds)
    {
        // The first sample seeds the average; later samples form a moving average weighted .04, so
        // a change fades in over a few dozen frames.
        _averageMs = _samples++ == 0 ? milliseconds : _averageMs * .96 + milliseconds * .04;
        // After more than 90 samples with an average above 24 ms, Adapted latches true; nothing
        // here clears it.
        if (_samples > 90 && _averageMs > 24) Adapted = true;
    }

    /// <summary>
    /// Checks run in order: inactive gives 0, reduced motion 1, power saving or adapted Auto
    /// quality 15, otherwise the configured rate.
    /// </summary>
    public int Frames(EnvironmentSettings settings, bool active) => !active ? 0
        : settings.ReducedMotion ? 1
        : settings.PowerSaving || (settings.Quality == SceneQuality.Auto && Adapted) ? 15
        : settings.Fps;

    /// <summary>
    /// Disabled particles give 0; power saving, Low or adapted Auto give 80; High gives 600; any
    /// other quality gives 280.
    /// </summary>
    public int ParticleCount(EnvironmentSettings settings) => !settings.Particles ? 0
        : settings.PowerSaving || settings.Quality == SceneQuality.Low || (settings.Quality == SceneQuality.Auto && Adapted) ? 80
        : settings.Quality == SceneQuality.High ? 600 : 280;
}

/// <summary>Procedurally generated voxel world rendered without any third-party assets.</summary>
public sealed class VoxelLandscape
{
    /// <summary>
    /// Shared buffer that Box appends to; Build clears it first so repeated builds don't accumulate
    /// geometry.
    /// </summary>
    private readonly List<float> _vertices = [];
    public static readonly Vector2[] Trees = [new(-14, 2), new(-10, -9), new(-18, -14), new(10, -12), new(16, -3), new(18, -18), new(-6, -18), new(12, 8)];

    public static float Height(float x, float z)
    {
        var riverX = MathF.Sin(z * .13f) * 4f + 3f;
        var edgeFalloff = MathF.Min(1f, MathF.Abs(x - riverX) / 5f);
        // The river line wanders with z, and edgeFalloff scales height to zero on that line,
        // reaching full height five units away; the z term raises ground behind z = -8. At x = 3,
        // z = 0 the result is 0.
        return MathF.Floor((2.4f + MathF.Sin(x * .18f) * 1.7f + MathF.Cos(z * .22f) * 1.2f + MathF.Max(0, -z - 8f) * .21f) * edgeFalloff);
    }

    public float[] Build()
    {
        _vertices.Clear();

        for (var x = -24; x < 24; x++)
        for (var z = -26; z < 19; z++)
        {
            var h = Height(x, z);
            var grass = h < 2 ? new Vector3(.48f, .44f, .3f) : new(.25f, .43f, .28f);
            // The column is centred at h/2 - 1 with height h + 2, so it spans from -2 up to h.
            Box(new(x, h / 2 - 1, z), new(1, h + 2, 1), grass, 0);
        }
        // Stepped pyramids.
        for (var i = 0; i < 7; i++)
        for (var j = 0; j < 7; j++)
        {
            var width = 13 - j * 1.5f;
            // Each layer is 1.5 narrower and 1.8 higher, and odd-numbered pyramids sit 7 units
            // further back.
            Box(new(-35 + i * 11, j * 1.8f - 1, -38 - (i % 2) * 7), new(width, 1.8f, width),
                j > 4 ? new(.64f, .69f, .68f) : new(.31f, .4f, .4f), 0);
        }
        foreach (var tree in Trees)
        {
            var base_ = Height(tree.X, tree.Y);
            Box(new(tree.X, base_ + 2, tree.Y), new(.7f, 4, .7f), new(.31f, .22f, .15f), 0);
            for (var layer = 0; layer < 3; layer++)
                Box(new(tree.X, base_ + 3 + layer * 1.15f, tree.Y), new(4.8f - layer * 1.3f, 1.4f, 4.8f - layer * 1.3f),
                    new(.14f + layer * .025f, .34f + layer * .035f, .24f), 0);
        }
        // Plank bridge with lantern posts and rails.
        for (var x = -2; x < 11; x++)
            Box(new(x, 2.6f, 5), new(.94f, .3f, 2.2f), new(.48f, .34f, .23f), 0);
        foreach (var x in new[] { -2f, 10f })
            foreach (var z in new[] { 4f, 6f })
            {
                Box(new(x, 3.4f, z), new(.2f, 2, .2f), new(.28f, .2f, .14f), 0);
                Box(new(x, 4.55f, z), new(.45f, .55f, .45f), new(1, .65f, .24f), 4);
                Box(new(x, 4.9f, z), new(.6f, .15f, .6f), new(.19f, .2f, .21f), 0);
            }
        foreach (var z in new[] { 4f, 6f }) Box(new(4, 4, z), new(12, .12f, .12f), new(.4f, .28f, .19f), 0);
        // Grass tufts and flowers, kept clear of the bridge.
        var detail = new Random(4831);
        // The fixed seed keeps the scatter identical between builds; clouds and stars draw from
        // the same generator, so their positions also depend on how many values this loop draws.
        for (var i = 0; i < 220; i++)
        {
            var x = detail.Next(-23, 23);
            var z = detail.Next(-24, 18);
            var h = Height(x, z);
            // Skips low sandy cells and the strip z 3 to 7 where the bridge crosses.
            if (h < 2 || z is >= 3 and <= 7) continue;
            Box(new(x + .3f, h + .2f, z), new(.1f, .4f, .1f), new(.4f, .52f, .28f), 0);
            if (i % 5 == 0) Box(new(x + .3f, h + .45f, z), new(.25f, .18f, .25f), new(.88f, .62f, .43f), 0);
        }
        // Water surface, clouds, sun, moon and stars.
        Box(new(0, 1.12f, -3), new(49, .05f, 47), new(.18f, .42f, .45f), 1);
        for (var i = 0; i < 18; i++)
            Box(new(detail.Next(-60, 60), 23 + detail.Next(0, 6), detail.Next(-70, -10)),
                new(detail.Next(7, 15), 1.2f, detail.Next(3, 8)), new(.87f, .88f, .88f), 2);
        Box(new(0, 0, 0), new(3.8f, 3.8f, 1.3f), new(1, .8f, .43f), 5);
        Box(new(0, 0, 0), new(3.3f, 3.3f, 1.1f), new(.74f, .85f, 1), 6);
        for (var i = 0; i < 120; i++)
            Box(new(detail.Next(-90, 90), detail.Next(18, 65), -90), new(.15f, .15f, .15f), new(.83f, .89f, 1), 7);
        return _vertices.ToArray();
    }

    /// <summary>Precipitation streaks scattered through a fixed volume.</summary>
    public static float[] Precipitation(int count)
    {
        // A throwaway instance reuses Box; seed 193 gives the same streaks on every call inside x
        // -25 to 30, y 0 to 28, z -24 to 31.
        var landscape = new VoxelLandscape();
        var random = new Random(193);
        for (var i = 0; i < count; i++)
        {
            landscape.Box(new((float)random.NextDouble() * 55 - 25, (float)random.NextDouble() * 28,
                (float)random.NextDouble() * 55 - 24), new(.035f, .55f, .035f), new(.68f, .78f, .84f), 8);
        }
        return landscape._vertices.ToArray();
    }

    /// <summary>
    /// Emits six faces of two triangles each, 36 vertices or 360 floats per box; material is passed
    /// through unchanged as the tenth float of every vertex.
    /// </summary>
    private void Box(Vector3 center, Vector3 size, Vector3 color, float material)
    {
        var s = size / 2;
        var corners = new[]
        {
            new Vector3(-s.X, -s.Y, -s.Z), new(s.X, -s.Y, -s.Z), new(s.X, -s.Y, s.Z), new(-s.X, -s.Y, s.Z),
            new Vector3(-s.X, s.Y, -s.Z), new(s.X, s.Y, -s.Z), new(s.X, s.Y, s.Z), new(-s.X, s.Y, s.Z)
        };
        // Splits the quad a-b-c-d into triangles a-b-c and a-c-d.
        void Face(int ia, int ib, int ic, int id, Vector3 normal)
        {
            Vertex(corners[ia], normal);
            Vertex(corners[ib], normal);
            Vertex(corners[ic], normal);
            Vertex(corners[ia], normal);
            Vertex(corners[ic], normal);
            Vertex(corners[id], normal);
        }
        void Vertex(Vector3 p, Vector3 n)
        {
            p += center;
            _vertices.AddRange([p.X, p.Y, p.Z, n.X, n.Y, n.Z, color.X, color.Y, color.Z, material]);
        }
        Face(3, 2, 1, 0, -Vector3.UnitY); Face(4, 5, 6, 7, Vector3.UnitY);
        Face(0, 1, 5, 4, -Vector3.UnitZ); Face(2, 3, 7, 6, Vector3.UnitZ);
        Face(0, 4, 7, 3, -Vector3.UnitX); Face(1, 2, 6, 5, Vector3.UnitX);
    }
}
