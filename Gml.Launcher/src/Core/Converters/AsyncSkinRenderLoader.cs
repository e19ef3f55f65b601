using System.Net.Http;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace Gml.Launcher.Core.Converters;

/// <summary>
/// <c>AsyncSkinRenderLoader.Source</c> on an <see cref="Image"/>: the picture at that http(s) url
/// or file path is loaded off the UI thread; a failed load leaves the image empty.
/// </summary>
public static class AsyncSkinRenderLoader
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public static readonly AttachedProperty<string?> SourceProperty =
        AvaloniaProperty.RegisterAttached<Image, string?>("Source", typeof(AsyncSkinRenderLoader));

    static AsyncSkinRenderLoader() =>
        SourceProperty.Changed.AddClassHandler<Image>((image, e) => _ = LoadAsync(image, e.NewValue as string));

    public static string? GetSource(Image image) => image.GetValue(SourceProperty);

    public static void SetSource(Image image, string? value) => image.SetValue(SourceProperty, value);

    private static async Task LoadAsync(Image image, string? source)
    {
        image.Source = null;
        if (string.IsNullOrWhiteSpace(source)) return;
        try
        {
            var bytes = Uri.TryCreate(source, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https"
                ? await Http.GetByteArrayAsync(uri)
                : await File.ReadAllBytesAsync(source);
            var bitmap = new Bitmap(new MemoryStream(bytes));
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (GetSource(image) == source) image.Source = bitmap;
            });
        }
        catch (Exception)
        {
            // The image stays empty when the skin can't be loaded.
        }
    }
}
