using Avalonia.Controls;
using Avalonia.Media;

namespace Gml.Launcher.Views.Components;

/// <summary>The page's background picture (its Source), filling the page.</summary>
public class BackgroundComponent : Image
{
    protected override Type StyleKeyOverride => typeof(Image);

    public BackgroundComponent() => Stretch = Stretch.UniformToFill;
}
