using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;

namespace Gml.Launcher.Views.Components;

/// <summary>
/// The overview's backdrop: the background picture filling the control and, while the petals are
/// active, petals drifting down over it.
/// </summary>
public class WorkspaceScenery : Control
{
    private static readonly IBrush PetalBrush = new SolidColorBrush(Color.FromUInt32(0xC8F4B8CC));
    private readonly Bitmap _picture = new(AssetLoader.Open(new Uri("avares://Gml.Launcher/Assets/Images/background.jpg")));
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(33) };
    private readonly Stopwatch _clock = Stopwatch.StartNew();

    public WorkspaceScenery()
    {
        IsHitTestVisible = false;
        ClipToBounds = true;
        _timer.Tick += (_, _) => InvalidateVisual();
    }

    public void SetPetalsActive(bool active)
    {
        _timer.IsEnabled = active;
        InvalidateVisual();
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        _timer.Stop();
        base.OnDetachedFromVisualTree(e);
    }

    public override void Render(DrawingContext context)
    {
        var size = _picture.Size * Math.Max(Bounds.Width / _picture.Size.Width, Bounds.Height / _picture.Size.Height);
        context.DrawImage(_picture, new Rect((Bounds.Width - size.Width) / 2, (Bounds.Height - size.Height) / 2, size.Width, size.Height));
        if (!_timer.IsEnabled)
            return;
        var time = _clock.Elapsed.TotalSeconds;
        for (var i = 0; i < 24; i++)
        {
            // Each petal falls at its own speed down its own column and sways around it.
            var y = (time * (30 + i * 7 % 40) + i * 97) % (Bounds.Height + 20) - 10;
            var x = i * 0.618 % 1 * Bounds.Width + Math.Sin(time + i) * 18;
            context.DrawEllipse(PetalBrush, null, new Point(x, y), 4, 2.5);
        }
    }
}
