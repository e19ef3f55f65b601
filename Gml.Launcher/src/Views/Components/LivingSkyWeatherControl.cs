using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Gml.Launcher.Views.Components;

/// <summary>
/// The sky of the hour (or of <see cref="PreviewPhase"/>: dawn, day, sunset, night) from
/// <see cref="SkyPalette"/>, with the sun and the moon where <see cref="SkyPalette.Celestial"/> puts them.
/// </summary>
public class LivingSkyWeatherControl : Control
{
    public static readonly StyledProperty<string> PreviewPhaseProperty =
        AvaloniaProperty.Register<LivingSkyWeatherControl, string>(nameof(PreviewPhase), string.Empty);

    static LivingSkyWeatherControl() => AffectsRender<LivingSkyWeatherControl>(PreviewPhaseProperty);

    public LivingSkyWeatherControl() => IsHitTestVisible = false;

    public string PreviewPhase
    {
        get => GetValue(PreviewPhaseProperty);
        set => SetValue(PreviewPhaseProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        var now = DateTime.Now;
        var palette = SkyPalette.FromLocalTime(now, PreviewPhase);
        var (sun, moon) = SkyPalette.Celestial(now, PreviewPhase);
        var bounds = new Rect(Bounds.Size);
        context.FillRectangle(new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
            GradientStops = { new(palette.Zenith, 0), new(palette.Horizon, .75), new(palette.Ground, 1) },
            Opacity = palette.WashOpacity
        }, bounds);
        var radius = Math.Min(bounds.Width, bounds.Height) * .05;
        foreach (var (body, color) in new[] { (sun, palette.SunCore), (moon, Colors.WhiteSmoke) })
            if (body.Opacity > 0)
                context.DrawEllipse(new SolidColorBrush(color, body.Opacity), null,
                    new Point(body.X * bounds.Width, body.Y * bounds.Height), radius, radius);
        context.FillRectangle(new SolidColorBrush(Colors.Black, palette.DimOpacity), bounds);
    }
}
