using Avalonia;
using Avalonia.Controls;

namespace Gml.Launcher.Views.Components;

/// <summary>The game files update card: what runs, its percentage, what is left and the speed.</summary>
public partial class ProgressBar : UserControl
{
    public static readonly StyledProperty<string?> HeadlineProperty =
        AvaloniaProperty.Register<ProgressBar, string?>(nameof(Headline));

    public static readonly StyledProperty<string?> DescriptionProperty =
        AvaloniaProperty.Register<ProgressBar, string?>(nameof(Description));

    public static readonly StyledProperty<double> PercentageProperty =
        AvaloniaProperty.Register<ProgressBar, double>(nameof(Percentage));

    public static readonly StyledProperty<string?> TransferDetailsProperty =
        AvaloniaProperty.Register<ProgressBar, string?>(nameof(TransferDetails));

    public static readonly StyledProperty<string?> SpeedProperty =
        AvaloniaProperty.Register<ProgressBar, string?>(nameof(Speed));

    public ProgressBar()
    {
        InitializeComponent();
    }

    public string? Headline
    {
        get => GetValue(HeadlineProperty);
        set => SetValue(HeadlineProperty, value);
    }

    public string? Description
    {
        get => GetValue(DescriptionProperty);
        set => SetValue(DescriptionProperty, value);
    }

    public double Percentage
    {
        get => GetValue(PercentageProperty);
        set => SetValue(PercentageProperty, value);
    }

    public string? TransferDetails
    {
        get => GetValue(TransferDetailsProperty);
        set => SetValue(TransferDetailsProperty, value);
    }

    public string? Speed
    {
        get => GetValue(SpeedProperty);
        set => SetValue(SpeedProperty, value);
    }
}
