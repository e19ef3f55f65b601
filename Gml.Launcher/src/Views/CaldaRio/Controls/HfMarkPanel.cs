using Avalonia;
using Avalonia.Controls;

namespace Gml.Launcher.Views.CaldaRio.Controls;

/// <summary>
/// Stands its children over a point of a slider's track: <see cref="Fraction"/> of the way along
/// it, the track running <see cref="Inset"/> in from each side.
/// </summary>
public class HfMarkPanel : Panel
{
    public static readonly StyledProperty<double> FractionProperty =
        AvaloniaProperty.Register<HfMarkPanel, double>(nameof(Fraction));

    public static readonly StyledProperty<double> InsetProperty =
        AvaloniaProperty.Register<HfMarkPanel, double>(nameof(Inset));

    static HfMarkPanel() => AffectsArrange<HfMarkPanel>(FractionProperty, InsetProperty);

    public double Fraction
    {
        get => GetValue(FractionProperty);
        set => SetValue(FractionProperty, value);
    }

    public double Inset
    {
        get => GetValue(InsetProperty);
        set => SetValue(InsetProperty, value);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var x = Inset + Math.Clamp(Fraction, 0, 1) * Math.Max(0, finalSize.Width - 2 * Inset);
        foreach (var child in Children)
        {
            var width = child.DesiredSize.Width;
            child.Arrange(new Rect(x - width / 2, 0, width, finalSize.Height));
        }
        return finalSize;
    }
}
