using Avalonia.Controls;
using Avalonia.Media;

namespace Gml.Launcher.Views.Components;

/// <summary>A column of its children, <see cref="StackPanel.Spacing"/> apart, on a dark translucent plate.</summary>
public class StackFrameBorder : StackPanel
{
    public StackFrameBorder()
    {
        Background = new SolidColorBrush(Color.Parse("#99101018"));
    }
}
