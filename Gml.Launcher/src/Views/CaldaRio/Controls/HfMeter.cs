using Avalonia.Controls;

namespace Gml.Launcher.Views.CaldaRio.Controls;

/// <summary>The CaldaRio progress strip: a progress bar, indeterminate while work runs.</summary>
public class HfMeter : ProgressBar
{
    protected override Type StyleKeyOverride => typeof(ProgressBar);
}
