using Avalonia.Controls;

namespace Gml.Launcher.Views.CaldaRio.Controls;

/// <summary>The CaldaRio button: a plain button whose look comes from its style classes.</summary>
public class HfButton : Button
{
    protected override Type StyleKeyOverride => typeof(Button);
}
