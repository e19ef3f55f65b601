using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace Gml.Launcher.Core.Services;

/// <summary>Pictures drawn from a 64x64 skin texture.</summary>
public static class SkinPresentation
{
    /// <summary>The texture shown for a player without a skin of their own.</summary>
    public static Bitmap DefaultSkin() =>
        new(AssetLoader.Open(new Uri("avares://Gml.Launcher/Assets/Images/Skins/default.png")));

    /// <summary>The 8x8 face with the hat layer drawn over it.</summary>
    public static IImage CreateHead(Bitmap skin)
    {
        var head = new RenderTargetBitmap(new PixelSize(8, 8));
        using (var context = head.CreateDrawingContext())
        {
            context.DrawImage(skin, new Rect(8, 8, 8, 8), new Rect(0, 0, 8, 8));
            context.DrawImage(skin, new Rect(40, 8, 8, 8), new Rect(0, 0, 8, 8));
        }
        return head;
    }
}
