/*
 * Avalonia view for a page, typed to its ReactiveUI view model through ReactiveUserControl.
 */
using Avalonia.Markup.Xaml;
using Avalonia.ReactiveUI;
using Gml.Launcher.ViewModels.Pages;

namespace Gml.Launcher.Views.Pages;

public partial class ObvoTiaLauncherPageView : ReactiveUserControl<ObvoTiaLauncherPageViewModel>
{
    public ObvoTiaLauncherPageView()
    {
        // Loads the paired XAML markup, so named controls exist only after this call.
        InitializeComponent();
    }
}
