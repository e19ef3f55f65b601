/*
 * Computes animation values as pure functions of elapsed seconds, with no state, so every layer
 * can use the same clock. Two planes fly an elliptical orbit whose perspective factor sets
 * position, scale and opacity. Clouds wrap across a 1024-wide strip, and trees, head, arms and
 * breathing sway in small sine waves.
 */
using System;

namespace Gml.Launcher.Core.Scene;

public readonly record struct ObjectPose(
    double X,
    double Y,
    double Angle,
    double Facing = 1,
    double Scale = 1,
    double Opacity = 1);

public static class LayeredSceneMotion
{
    public static ObjectPose RedPlane(double seconds) =>
        Flight(seconds, 28, .3, 1, 452, 240, 1, 0);

    public static ObjectPose YellowPlane(double seconds) =>
        Flight(seconds, 37, 2.6, -1, 783, 361, .88, -18);

    private static ObjectPose Flight(
        double seconds, double period, double phase,
        double direction, double originX, double originY, double size,
        double altitude)
    {
        var orbitAngle = direction * seconds * (2 * Math.PI / period) + phase;
        var sin = Math.Sin(orbitAngle);
        var cos = Math.Cos(orbitAngle);
        // Ranges from 1 when sin is -1 (near) to 1/2.3, about 0.435, when sin is 1 (far).
        var perspective = 1 / (1 + .65 * (1 + sin));
        var perspectiveDerivative = -.65 * cos * perspective * perspective;
        // The orbit is centred on x 512 and its 1150 half-width shrinks with distance.
        var x = 512 + 1150 * cos * perspective;
        var y = 75 + 115 * perspective + altitude;
        // Sign of d(x)/d(orbitAngle) times direction, so the sprite faces the way it moves.
        var travelDirection = direction * (-sin * perspective + cos * perspectiveDerivative);
        var facing = travelDirection < 0 ? -1 : 1;
        var angle = .1 * cos * direction;
        // Rescales perspective to 0 (far) through 1 (near), so opacity runs from 0.62 to 1.
        var nearness = (perspective - 1 / (1 + .65 * 2)) / (1 - 1 / (1 + .65 * 2));
        return new(x - originX, y - originY, angle, facing,
            perspective * size, .62 + .38 * nearness);
    }

    /// <summary>
    /// Grows linearly with time, with the two planes turning in opposite directions.
    /// </summary>
    public static double Propeller(double seconds, bool red) =>
        seconds * (red ? 23 : -19);

    public static double CloudX(double seconds, double initial, double speed, double width)
    {
        var span = 1024 + width;
        // The double modulo wraps negative speeds too: with width 200 the span is 1224, and
        // initial 0, speed 10 at 150 seconds gives 1700 % 1224 = 476, minus 200 = 276.
        return ((initial + width + seconds * speed) % span + span) % span - width;
    }

    /// <summary>
    /// The tree index shifts the phase so trees sway out of step.
    /// </summary>
    public static double BranchAngle(double seconds, int tree) =>
        .012 * Math.Sin(seconds * 1.3 + tree * 1.7) +
        .006 * Math.Sin(seconds * 2.6 + tree);

    public static double HeadAngle(double seconds) =>
        .035 * Math.Sin(seconds * .43);

    public static double ArmAngle(double seconds, bool right) =>
        (right ? 1 : -1) * (.025 * Math.Sin(seconds * 1.1) +
        .012 * Math.Sin(seconds * .37));

    /// <summary>
    /// Amplitude 0.8 with a period of about 5 seconds.
    /// </summary>
    public static double Breath(double seconds) =>
        .8 * Math.Sin(seconds * 1.25);
}
