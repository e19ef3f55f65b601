using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Gml.Launcher.Core.CaldaRio;

/// <summary>The front of a skin as a standing figure (16×32 cells), overlays over their base layer.</summary>
public static class SkinViewer
{
    /// <summary>(source x, y, width, height, overlay source x, y, target x, y); overlay x -1: none (64×32 skins).</summary>
    private static readonly (int X, int Y, int W, int H, int Ox, int Oy, int Tx, int Ty)[] Parts =
    [
        (8, 8, 8, 8, 40, 8, 4, 0),
        (20, 20, 8, 12, 20, 36, 4, 8),
        (44, 20, 4, 12, 44, 36, 0, 8),
        (36, 52, 4, 12, 52, 52, 12, 8),
        (4, 20, 4, 12, 4, 36, 4, 20),
        (20, 52, 4, 12, 4, 52, 8, 20),
    ];

    /// <summary>PNG of the figure, each skin pixel <paramref name="scale"/> pixels wide.</summary>
    public static byte[] GetFront(Stream skinPng, int scale)
    {
        using var skin = Image.Load<Rgba32>(skinPng);
        var cell = skin.Width / 64;
        var legacy = skin.Height < skin.Width;
        using var figure = new Image<Rgba32>(16 * cell, 32 * cell);
        foreach (var (x, y, w, h, ox, oy, tx, ty) in Parts)
        {
            // A 64×32 skin has one arm and one leg, worn on both sides, and no body overlays.
            var (sx, sy) = legacy && y >= 48 ? (x == 36 ? 44 : 4, 20) : (x, y);
            Paint(figure, skin, sx, sy, w, h, tx, ty, cell);
            if (!legacy || y == 8)
                Paint(figure, skin, ox, oy, w, h, tx, ty, cell);
        }
        figure.Mutate(c => c.Resize(16 * scale, 32 * scale, KnownResamplers.NearestNeighbor));
        using var png = new MemoryStream();
        figure.SaveAsPng(png);
        return png.ToArray();
    }

    private static void Paint(Image<Rgba32> figure, Image<Rgba32> skin, int x, int y, int w, int h, int tx, int ty, int cell)
    {
        for (var dy = 0; dy < h * cell; dy++)
            for (var dx = 0; dx < w * cell; dx++)
            {
                var pixel = skin[x * cell + dx, y * cell + dy];
                if (pixel.A > 0) figure[tx * cell + dx, ty * cell + dy] = pixel;
            }
    }
}
