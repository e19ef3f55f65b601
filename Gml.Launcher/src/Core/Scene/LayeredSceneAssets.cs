/*
 * Loads the layered landscape artwork from the launcher's embedded Avalonia assets, once, on a
 * thread-pool task. Load opens the background and four sprite sheets. LoadSprites decodes each
 * sheet twice: as an Avalonia Bitmap for drawing and as an ImageSharp image for reading pixels. It
 * then shrinks each requested region to the box of its visible pixels, so each sprite keeps the
 * whole sheet bitmap plus a pixel source rectangle.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Gml.Launcher.Core.Scene;

internal sealed record SceneSprite(Bitmap Image, Rect Source);

internal sealed class LayeredSceneAssets
{
    /// <summary>
    /// The first access starts the load and later accesses get the same Task, so a failed load
    /// stays as one faulted task for every awaiter.
    /// </summary>
    public static readonly Lazy<Task<LayeredSceneAssets>> Shared = new(() => Task.Run(Load));

    public required Bitmap Landscape { get; init; }
    public required SceneSprite Red { get; init; }
    public required SceneSprite Yellow { get; init; }
    public required SceneSprite Character { get; init; }
    public required SceneSprite[] Clouds { get; init; }
    public required SceneSprite[] Trees { get; init; }

    private static LayeredSceneAssets Load()
    {
        using var landscape = Open("landscape-winter.png");
        // The atmosphere sheet is cut into four regions: the first two become clouds and the last
        // two trees.
        var atmosphere = LoadSprites("atmosphere.png", quadrants: true);
        return new()
        {
            Landscape = new Bitmap(landscape),
            Red = LoadSprites("red-plane.png", quadrants: false)[0],
            Yellow = LoadSprites("yellow-plane.png", quadrants: false)[0],
            Character = LoadSprites("character-winter.png", quadrants: false)[0],
            Clouds = [atmosphere[0], atmosphere[1]],
            Trees = [atmosphere[2], atmosphere[3]]
        };
    }

    private static Stream Open(string name)
    {
        var uri = new Uri("avares://Gml.Launcher/Assets/Images/LivingLandscape/" + name);
        return AssetLoader.Open(uri);
    }

    private static SceneSprite[] LoadSprites(string name, bool quadrants)
    {
        using var stream = Open(name);
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        // The bytes are copied out once so both decoders read the same data.
        var data = buffer.ToArray();
        // One bitmap is shared by every sprite cut from this sheet and is not disposed here.
        var bitmap = new Bitmap(new MemoryStream(data));
        using var image = Image.Load<Rgba32>(data);
        var sprites = new SceneSprite[quadrants ? 4 : 1];
        for (var q = 0; q < sprites.Length; q++)
        {
            // Fractions of the sheet size: the top row splits at 54% of the width, the bottom row
            // at 50%, and the rows split at 44% of the height.
            var regions = new[]
            {
                new Rect(0, 0, .54, .44),
                new Rect(.54, 0, .46, .44),
                new Rect(0, .44, .5, .56),
                new Rect(.5, .44, .5, .56)
            };
            Rect source = quadrants ? regions[q] : new Rect(0, 0, 1, 1);
            var x = (int)(source.X * image.Width);
            var y = (int)(source.Y * image.Height);
            // Math.Min keeps the region inside the image; for a 1000-pixel-wide sheet, the
            // top-right region starts at x 540 with width 460.
            var width = Math.Min(image.Width - x, (int)(source.Width * image.Width));
            var height = Math.Min(image.Height - y, (int)(source.Height * image.Height));
            // The bounds start inverted (left and top at the far edge, right and bottom at the
            // start) so the first counted pixel replaces them.
            var left = x + width;
            var top = y + height;
            var right = x;
            var bottom = y;
            // Alpha cutoff: character sheets count only nearly opaque pixels, the others any pixel
            // with alpha of 12 or more.
            var threshold = name.StartsWith("character") ? (byte)230 : (byte)12;
            for (var by = y; by < y + height; by++)
            {
                for (var bx = x; bx < x + width; bx++)
                {
                    if (image[bx, by].A < threshold)
                        continue;
                    if (bx < left) left = bx;
                    if (bx > right) right = bx;
                    if (by < top) top = by;
                    if (by > bottom) bottom = by;
                }
            }
            // Also rejects content only one pixel wide or tall, since right then equals left.
            if (right <= left || bottom <= top)
                throw new InvalidDataException("Empty landscape layer: " + name);
            // Bounds are inclusive pixel indices, hence the +1 on width and height.
            sprites[q] = new(bitmap, new Rect(left, top, right - left + 1, bottom - top + 1));
        }
        return sprites;
    }
}
