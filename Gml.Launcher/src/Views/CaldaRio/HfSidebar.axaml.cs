/*
 * Code-behind that only loads the sidebar markup; data bindings drive everything shown.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace Gml.Launcher.Views.CaldaRio;

public partial class HfSidebar : UserControl
{
    public HfSidebar()
    {
        // Builds the control tree from the markup; before this the control is empty.
        InitializeComponent();
    }
}
