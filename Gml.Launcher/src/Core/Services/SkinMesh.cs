/*
 * Turns a skin PNG into flat screen-space quads, one per opaque texel face, for a posed and
 * rotated character preview. The constructor decodes the image once and reads format flags from
 * its pixels. Project builds boxes for the head, body and limbs, plus the outer overlay layers
 * unless the skin is legacy. Each vertex goes through limb bend, joint rotation, torso rotation
 * and view rotation before perspective projection. Quads get a shaded colour and an average depth
 * and are sorted so that drawing them in list order paints far quads first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using SkiaSharp;

namespace Gml.Launcher.Core.Services;

/// <summary>
/// Holds only the decoded pixels and the flags derived from them, so one instance can be projected
/// any number of times with different sizes, angles and poses.
/// </summary>
public sealed class SkinMesh
{
    /// <summary>
    /// Row-major texels with a fixed stride of 64, so both 64x64 and 64x32 images index the same
    /// way.
    /// </summary>
    private readonly SKColor[] _pixels;
    /// <summary>
    /// For legacy skins this is true only if some texel in the 32x16 hat region is not fully
    /// opaque.
    /// </summary>
    private readonly bool _drawHat;

    public bool Legacy { get; }

    public bool IsSlim { get; }

    private static V Cross(V a, V b) => new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

    private static double Dot(V a, V b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    public SkinMesh(byte[] png)
    {
        using var bitmap = SkinUploadService.DecodePng(png);
        // A 32-pixel-high image has no separate left-limb textures and no overlay layers, so the
        // left arm and leg reuse the right ones mirrored.
        Legacy = bitmap.Height == 32;
        _pixels = bitmap.Pixels;
        // Slim detection checks texel columns 54 and 55 over rows 20 to 31, which a 3-wide arm
        // leaves empty. It is true only when all 24 of those texels are fully transparent.
        IsSlim = !Legacy && Enumerable.Range(20, 12).All(y => Pixel(54, y).Alpha == 0 && Pixel(55, y).Alpha == 0);
        // A legacy hat region that is completely opaque is skipped, so that a filled hat area does
        // not hide the head under a solid shell.
        _drawHat = !Legacy || Enumerable.Range(0, 32).Any(x => Enumerable.Range(0, 16).Any(y => Pixel(x + 32, y).Alpha < 255));
    }

    /// <summary>
    /// True as soon as any texel has non-zero alpha.
    /// </summary>
    internal bool HasVisiblePixels => Array.Exists(_pixels, static pixel => pixel.Alpha > 0);

    /// <summary>
    /// Assumes the image is 64 texels wide.
    /// </summary>
    private SKColor Pixel(int x, int y) => _pixels[y * 64 + x];

    /// <summary>
    /// The model spans 16 units across (arms to ±8) and 32 units high (feet at -24, head top at 8),
    /// and the divisors leave a margin around that. For example, 195x365 gives min(10, 10) = 10
    /// pixels per unit.
    /// </summary>
    internal static double ProjectionScale(double width, double height) => Math.Min(width / 19.5, height / 36.5);

    public List<Quad> Project(double width, double height, double yaw, double pitch, bool slim)
        => Project(width, height, yaw, pitch, slim, default);

    /// <summary>
    /// The slim argument, not IsSlim, decides the arm width. A supplied buffer is cleared, refilled
    /// and returned, so a caller can reuse one list across frames.
    /// </summary>
    internal List<Quad> Project(double width, double height, double yaw, double pitch, bool slim,
        SkinPose pose, bool fitMotion = false, List<Quad>? buffer = null)
    {
        var quads = buffer ?? new List<Quad>(2048);
        quads.Clear();
        var fittedScale = ProjectionScale(width, height);
        // With fitMotion the model shrinks to 90% of the fitted size, leaving room for poses that
        // move limbs outside the resting box.
        var scale = fitMotion ? fittedScale * 0.9 : fittedScale;
        // This moves the centre down by the lost height, so the feet stay near the same screen
        // row. With a fitted scale of 10, scale becomes 9 and origin becomes height / 2 + 16.
        var origin = height / 2 + (fittedScale - scale) * 16;
        var cosYaw = Math.Cos(yaw);
        var sinYaw = Math.Sin(yaw);
        var cosPitch = Math.Cos(pitch);
        var sinPitch = Math.Sin(pitch);
        var bodyRotation = new Rotation(pose.Torso);
        // The torso rotation pivots around the waist at y = -12, where the body box meets the
        // legs.
        var waist = new V(0, -12, 0);
        var bodyPosition = new V(pose.Torso.X, pose.Torso.Y, pose.Torso.Z);

        // Rotates about the vertical axis by yaw, then about the horizontal screen axis by pitch.
        // Positive view Z points toward the viewer.
        V ToView(V p)
        {
            var x = p.X * cosYaw + p.Z * sinYaw;
            var z = -p.X * sinYaw + p.Z * cosYaw;
            return new V(x, p.Y * cosPitch - z * sinPitch, p.Y * sinPitch + z * cosPitch);
        }
        Point ProjectPoint(V p)
        {
            // The eye sits 85 units in front, so points with larger Z grow. At Z = 0 the factor is
            // 1, and at Z = 5 it is 85/80 = 1.0625.
            var perspective = 85 / (85 - p.Z);
            // Screen Y is inverted, and +8 places the model's vertical centre (y = -8) at origin.
            return new Point(width / 2 + p.X * scale * perspective, origin - (p.Y + 8) * scale * perspective);
        }
        // Adds one textured box centred at (cx, cy, cz) of size w x h x d, with its texture
        // unwrapped from (u, v). The inflate value pushes the surface outward for overlay layers,
        // the joint rotates the box around (cx, jointY, cz), and mirror flips the texture
        // horizontally.
        void Add(double cx, double cy, double cz, int w, int h, int d, int u, int v,
            double inflate = 0, JointPose joint = default, double jointY = 0, bool mirror = false)
        {
            var half = new V(w / 2.0, h / 2.0, d / 2.0);
            var pivot = new V(cx, jointY, cz);
            var bodyCenter = new V(cx, cy, cz);
            var translation = new V(joint.X, joint.Y, joint.Z);
            var rotation = new Rotation(joint);
            var bending = Math.Abs(joint.Bend) > 0.001;
            var bendAxis = new V(Math.Cos(joint.BendAxis), 0, Math.Sin(joint.BendAxis));
            var bendSin = Math.Sin(joint.Bend);
            var bendCos = Math.Cos(joint.Bend);
            // Scales each axis so that a point on a face moves exactly `layer` units along that
            // face's normal. A negative layer moves it inward.
            V Inflate(V point, double layer) => new(
                point.X + layer * (point.X / half.X),
                point.Y + layer * (point.Y / half.Y),
                point.Z + layer * (point.Z / half.Z));
            // Returns a grid corner in box-local coordinates. It starts at the face centre (normal
            // times half extent along that axis) and then steps one unit per texel along Right and
            // Down from the face's top-left corner.
            V Position(FaceMap face, int column, int row) => face.Normal
                * (Math.Abs(face.Normal.X) * half.X + Math.Abs(face.Normal.Y) * half.Y + Math.Abs(face.Normal.Z) * half.Z)
                + face.Right * (column - face.Width / 2.0)
                + face.Down * (row - face.Height / 2.0);
            // Local points below y = 0.75 bend toward the bent pose, with a weight that ramps from
            // 0 at y = 0.75 to 1 at y = -0.75. At y = 0 the point moves halfway, giving a smooth
            // elbow or knee.
            V TransformVertex(V point)
            {
                if (bending && point.Y < 0.75)
                {
                    var weight = Math.Clamp((0.75 - point.Y) / 1.5, 0, 1);
                    // This is the rotation of the point by the Bend angle about bendAxis, a
                    // horizontal axis at angle BendAxis in the XZ plane.
                    var bent = point * bendCos + Cross(bendAxis, point) * bendSin + bendAxis * (Dot(bendAxis, point) * (1 - bendCos));
                    point += (bent - point) * weight;
                }
                // Joint rotation happens about the pivot in model space, then the joint
                // translation is added.
                var bodyPoint = pivot + translation + rotation.Apply(point + bodyCenter - pivot);
                return ToView(waist + bodyPosition + bodyRotation.Apply(bodyPoint - waist));
            }
            // Mirroring reverses columns inside each face, not across the whole limb texture.
            SKColor Pixel(FaceMap face, int column, int row)
                => _pixels[(face.V + row) * 64 + face.U + (mirror ? face.Width - column - 1 : column)];

            // FaceMap arguments are Right, Down, Normal. The order is front, back, -X side, +X
            // side, top, bottom, laid out at the usual box-unwrap offsets from (u, v). A mirrored
            // limb also swaps its two side textures, so the outer side stays outward.
            var maps = new[]
            {
                new FaceMap(new V(1, 0, 0), new V(0, -1, 0), new V(0, 0, 1),
                    u + d, v + d, w, h),
                new FaceMap(new V(-1, 0, 0), new V(0, -1, 0), new V(0, 0, -1),
                    u + 2 * d + w, v + d, w, h),
                new FaceMap(new V(0, 0, 1), new V(0, -1, 0), new V(-1, 0, 0),
                    mirror ? u + d + w : u, v + d, d, h),
                new FaceMap(new V(0, 0, -1), new V(0, -1, 0), new V(1, 0, 0),
                    mirror ? u : u + d + w, v + d, d, h),
                new FaceMap(new V(1, 0, 0), new V(0, 0, 1), new V(0, 1, 0),
                    u + d, v, w, d),
                new FaceMap(new V(1, 0, 0), new V(0, 0, -1), new V(0, -1, 0),
                    u + d + w, v, w, d),
            };

            // Decides whether the texel beside (column, row) is opaque, so that overlay side walls
            // are drawn only on the outline of opaque regions. When the neighbour falls off this
            // face, the edge midpoint is mapped onto the face whose normal is adjacentNormal and
            // clamped into that face's texel range.
            bool Contains(FaceMap face, int column, int row, V edge, V adjacentNormal)
            {
                if (column >= 0 && column < face.Width && row >= 0 && row < face.Height)
                    return Pixel(face, column, row).Alpha != 0;
                foreach (var candidate in maps)
                {
                    if (candidate.Normal != adjacentNormal) continue;
                    var candidateColumn = (int)Math.Floor(Dot(edge, candidate.Right) + candidate.Width / 2.0);
                    var candidateRow = (int)Math.Floor(Dot(edge, candidate.Down) + candidate.Height / 2.0);
                    return Pixel(candidate, Math.Clamp(candidateColumn, 0, candidate.Width - 1),
                        Math.Clamp(candidateRow, 0, candidate.Height - 1)).Alpha != 0;
                }
                return false;
            }

            // Each face gets its own vertex grid, so vertices on shared box edges are transformed
            // once per face.
            foreach (var map in maps)
            {
                var viewNormal = ToView(bodyRotation.Apply(rotation.Apply(map.Normal)));
                // Whole-face back-face culling is used only for a rigid, uninflated box. Bent
                // limbs and overlay layers are culled per quad in AddQuad, because their pixel
                // normals or side walls can face the viewer even when the face normal does not.
                if (inflate == 0 && !bending && viewNormal.Z <= 0)
                    continue;

                // An 8x8 face needs 9 x 9 = 81 corner vertices, allocated on the stack.
                var fullWidth = map.Width + 1;
                var vertexCount = fullWidth * (map.Height + 1);
                Span<V> outerVertices = stackalloc V[vertexCount];
                // Inner vertices sit 0.025 below the base surface, so an overlay's side walls
                // reach down to just under the skin.
                Span<V> innerVertices = inflate > 0 ? stackalloc V[vertexCount] : [];
                for (var row = 0; row <= map.Height; row++)
                    for (var column = 0; column <= map.Width; column++)
                    {
                        var position = Position(map, column, row);
                        var vertex = row * fullWidth + column;
                        outerVertices[vertex] = TransformVertex(Inflate(position, inflate));
                        if (inflate > 0)
                            innerVertices[vertex] = TransformVertex(Inflate(position, -0.025));
                    }

                for (var row = 0; row < map.Height; row++)
                    for (var column = 0; column < map.Width; column++)
                    {
                        var pixel = Pixel(map, column, row);
                        if (pixel.Alpha == 0) continue;
                        // These are the four texel corners: a top-left, b top-right, c
                        // bottom-left, and z bottom-right.
                        var a = row * fullWidth + column;
                        var b = a + 1;
                        var c = a + fullWidth;
                        var z = c + 1;

                        if (inflate > 0)
                        {
                            var corner = Position(map, column, row);
                            // left texture column
                            if (!Contains(map, column - 1, row, corner + map.Down * 0.5, map.Right * -1))
                                AddQuad(innerVertices[a], outerVertices[a], outerVertices[c], innerVertices[c], pixel);
                            // right texture column
                            if (!Contains(map, column + 1, row, corner + map.Right + map.Down * 0.5, map.Right))
                                AddQuad(outerVertices[b], innerVertices[b], innerVertices[z], outerVertices[z], pixel);
                            // top texture row
                            if (!Contains(map, column, row - 1, corner + map.Right * 0.5, map.Down * -1))
                                AddQuad(innerVertices[a], innerVertices[b], outerVertices[b], outerVertices[a], pixel);
                            // bottom texture row
                            if (!Contains(map, column, row + 1, corner + map.Down + map.Right * 0.5, map.Down))
                                AddQuad(outerVertices[c], outerVertices[z], innerVertices[z], innerVertices[c], pixel);
                        }

                        // A bent surface has no single normal, so each texel's facing is computed
                        // from its own transformed corners.
                        if (bending)
                        {
                            AddQuad(outerVertices[a], outerVertices[b], outerVertices[z], outerVertices[c], pixel);
                        }
                        else if (viewNormal.Z > 0)
                        {
                            AddProjectedQuad(outerVertices[a], outerVertices[b], outerVertices[z], outerVertices[c],
                                viewNormal, pixel);
                        }
                    }

                // Computes the normal from the transformed corners and skips the quad when that
                // normal faces away. The corner order makes the normal point outward: for the
                // front face, cross(Down, Right) = (0, 0, 1).
                void AddQuad(V p0, V p1, V p2, V p3, SKColor color)
                {
                    var transformedNormal = Cross(p3 - p0, p1 - p0);
                    if (transformedNormal.Z <= 0) return;
                    var n = Math.Sqrt(Dot(transformedNormal, transformedNormal));
                    AddProjectedQuad(p0, p1, p2, p3, transformedNormal * (1 / n), color);
                }

                void AddProjectedQuad(V p0, V p1, V p2, V p3, V lightNormal, SKColor color)
                {
                    // These are three fixed directional light terms, each clamped at zero so that
                    // surfaces facing away from a light get nothing from it.
                    var x = Math.Max(0, -0.68 * lightNormal.X + 0.49 * lightNormal.Y + 0.54 * lightNormal.Z);
                    var y = Math.Max(0, 0.72 * lightNormal.X + 0.16 * lightNormal.Y + 0.67 * lightNormal.Z);
                    var z = Math.Max(0, 0.92 * lightNormal.X + 0.38 * lightNormal.Y - 0.08 * lightNormal.Z);
                    // Lower points are slightly darker, from 0 at y = -24 to full at y = 8.
                    var height = Math.Clamp((p0.Y + 24) / 32, 0, 1);
                    var coat = inflate > 0 ? 0.045 * x + 0.055 * z : 0;
                    // For a normal of (0, 0, 1) at mid height, x = 0.54, y = 0.67 and z = 0,
                    // giving a multiplier of about 0.95. Red then gets about 0.985 and blue about
                    // 0.930.
                    var multiplier = 0.5 + 0.1 * height + 0.58 * x + 0.13 * y + 0.065 * z + coat;
                    var final = Color.FromArgb(
                        color.Alpha,
                        ToChannel(color.Red, multiplier + 0.065 * x),
                        ToChannel(color.Green, multiplier),
                        ToChannel(color.Blue, multiplier - 0.038 * x + 0.1 * z));
                    quads.Add(new Quad(
                    [
                        ProjectPoint(p0), ProjectPoint(p1), ProjectPoint(p2), ProjectPoint(p3)
                    ], final, (p0.Z + p1.Z + p2.Z + p3.Z) / 4));
                }
            }
        }

        // Parts are listed with texture origins in the standard 64x64 layout. The body uses the
        // default joint, so it follows only the torso pose.
        Add(0, 4, 0, 8, 8, 8, 0, 0, 0, pose.Head);
        if (_drawHat)
            Add(0, 4, 0, 8, 8, 8, 32, 0, 0.6, pose.Head);
        Add(0, -6, 0, 8, 12, 4, 16, 16);
        // The arm is centred half its width outside the body edge at x = ±4. A slim arm spans -7
        // to -4 and a wide arm -8 to -4.
        Add(-4 - (slim ? 3 : 4) / 2.0, -6, 0, slim ? 3 : 4, 12, 4, 40, 16,
            0, pose.RightArm, -2);
        // Legacy skins reuse the right arm texture at (40, 16), mirrored.
        Add(4 + (slim ? 3 : 4) / 2.0, -6, 0, slim ? 3 : 4, 12, 4, Legacy ? 40 : 32, Legacy ? 16 : 48,
            0, pose.LeftArm, -2, Legacy);
        Add(-2, -18, 0, 4, 12, 4, 0, 16, 0, pose.RightLeg, -12);
        Add(2, -18, 0, 4, 12, 4, Legacy ? 0 : 16, Legacy ? 16 : 48,
            0, pose.LeftLeg, -12, Legacy);
        // Second-layer jacket, sleeves and trousers exist only in 64x64 skins and are inflated by
        // 0.39.
        if (!Legacy)
        {
            Add(0, -6, 0, 8, 12, 4, 16, 32, 0.39);
            Add(-4 - (slim ? 3 : 4) / 2.0, -6, 0, slim ? 3 : 4, 12, 4, 40, 32, 0.39,
                pose.RightArm, -2);
            Add(4 + (slim ? 3 : 4) / 2.0, -6, 0, slim ? 3 : 4, 12, 4, 48, 48, 0.39,
                pose.LeftArm, -2);
            Add(-2, -18, 0, 4, 12, 4, 0, 32, 0.39, pose.RightLeg, -12);
            Add(2, -18, 0, 4, 12, 4, 0, 48, 0.39, pose.LeftLeg, -12);
        }

        // Ascending depth puts the most distant quads first, so painting in order lets nearer
        // quads cover them.
        quads.Sort((a, b) => a.Depth.CompareTo(b.Depth));
        return quads;
    }

    /// <summary>
    /// Rounds and clamps, so 250 x 1.1 = 275 becomes 255.
    /// </summary>
    internal static byte ToChannel(byte channel, double multiplier)
        => (byte)Math.Clamp(Math.Round(channel * multiplier), 0, 255);

    /// <summary>
    /// Points holds four projected corners in drawing order, and Depth is the average view Z used
    /// for sorting.
    /// </summary>
    public readonly record struct Quad(Point[] Points, Color Color, double Depth);

    /// <summary>
    /// Right and Down are the unit steps for a texel column and row, Normal points out of the face,
    /// and (U, V) is the face's top-left texel.
    /// </summary>
    private readonly record struct FaceMap(V Right, V Down, V Normal, int U, int V, int Width, int Height);

    private readonly record struct V(double X, double Y, double Z)
    {
        public static V operator +(V a, V b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static V operator -(V a, V b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static V operator *(V a, double b) => new(a.X * b, a.Y * b, a.Z * b);
    }

    /// <summary>
    /// Applies pitch about X, then yaw about Y, then roll about Z, with the sines and cosines
    /// computed once per pose.
    /// </summary>
    private readonly record struct Rotation(JointPose Joint)
    {
        private readonly double _sinX = Math.Sin(Joint.Pitch), _cosX = Math.Cos(Joint.Pitch);
        private readonly double _sinY = Math.Sin(Joint.Yaw), _cosY = Math.Cos(Joint.Yaw);
        private readonly double _sinZ = Math.Sin(Joint.Roll), _cosZ = Math.Cos(Joint.Roll);

        public V Apply(V v)
        {
            var y1 = v.Y * _cosX - v.Z * _sinX;
            var z1 = v.Y * _sinX + v.Z * _cosX;
            var x2 = v.X * _cosY + z1 * _sinY;
            return new V(
                x2 * _cosZ - y1 * _sinZ,
                x2 * _sinZ + y1 * _cosZ,
                z1 * _cosY - v.X * _sinY);
        }
    }
}
