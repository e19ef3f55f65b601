/*
 * Draws a small square whose colour follows State, and a State change triggers a repaint.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Gml.Launcher.Views.CaldaRio.Controls;

/// <summary>The server status dot: green online, red offline, amber while waiting, grey unknown.</summary>
public class HfStatusDot : Control
{
    public static readonly StyledProperty<HfDotState> StateProperty =
        AvaloniaProperty.Register<HfStatusDot, HfDotState>(nameof(State));

    /// <summary>
    /// Registering State with AffectsRender is what makes a change of State repaint the dot.
    /// </summary>
    static HfStatusDot() => AffectsRender<HfStatusDot>(StateProperty);

    public HfDotState State { get => GetValue(StateProperty); set => SetValue(StateProperty, value); }

    /// <summary>
    /// The desired size is always 8×8, whatever space is offered.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) => new(8, 8);

    public override void Render(DrawingContext context)
    {
        // Any state other than the three named ones falls through to grey.
        var brush = State switch
        {
            HfDotState.Online => Brushes.LimeGreen,
            HfDotState.Offline => Brushes.IndianRed,
            HfDotState.Waiting => Brushes.Goldenrod,
            _ => Brushes.Gray,
        };
        // Fills the control's whole arranged size, which can exceed 8×8 if layout stretches it.
        context.FillRectangle(brush, new Rect(Bounds.Size));
    }
}
