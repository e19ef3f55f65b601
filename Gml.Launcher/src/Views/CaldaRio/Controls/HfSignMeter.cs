using Avalonia.Controls;

namespace Gml.Launcher.Views.CaldaRio.Controls;

/// <summary>The launch meter in place of the play sign: a progress bar, 0–100 or running idle.</summary>
public class HfSignMeter : ProgressBar
{
    protected override Type StyleKeyOverride => typeof(ProgressBar);

    /// <summary>The narrow sign of the bottom bar.</summary>
    public bool IsNarrow { get; set; }
}
