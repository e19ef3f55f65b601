using Avalonia.Controls;

namespace Gml.Launcher.Views.CaldaRio.Controls;

/// <summary>A small label plate ("ДЛЯ ТВОЕГО ПК"); its look comes from styles.</summary>
public class HfBadge : ContentControl
{
    protected override Type StyleKeyOverride => typeof(ContentControl);
}
