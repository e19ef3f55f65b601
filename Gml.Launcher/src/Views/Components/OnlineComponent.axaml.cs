/*
 * Templated Avalonia control with a styled string property Online, defaulting to the text "0",
 * that its template can bind to and show.
 */
using Avalonia;
using Avalonia.Controls.Primitives;

namespace Gml.Launcher.Views.Components;

public class OnlineComponent : TemplatedControl
{
    public static readonly StyledProperty<string> OnlineProperty = AvaloniaProperty.Register<
        OnlineComponent,
        string
    >(nameof(Online), defaultValue: "0");

    public string Online
    {
        get => GetValue(OnlineProperty);
        set => SetValue(OnlineProperty, value);
    }
}
