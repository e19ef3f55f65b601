using Avalonia;
using Avalonia.Controls;

namespace Gml.Launcher.Views.CaldaRio.Controls;

/// <summary>A pixel frame: a border with a hard offset shadow and an accent line on top.</summary>
public class PixelBorder : Border
{
    public static readonly StyledProperty<double> ShadowOffsetProperty =
        AvaloniaProperty.Register<PixelBorder, double>(nameof(ShadowOffset));

    public static readonly StyledProperty<double> AccentTopProperty =
        AvaloniaProperty.Register<PixelBorder, double>(nameof(AccentTop));

    public double ShadowOffset { get => GetValue(ShadowOffsetProperty); set => SetValue(ShadowOffsetProperty, value); }
    public double AccentTop { get => GetValue(AccentTopProperty); set => SetValue(AccentTopProperty, value); }
}
