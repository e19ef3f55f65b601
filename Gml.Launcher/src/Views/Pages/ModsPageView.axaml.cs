/*
 * Avalonia user control for ModsPageViewModel that loads its XAML markup and joins ReactiveUI
 * activation.
 */
using Avalonia.Markup.Xaml;
using Avalonia.ReactiveUI;
using Gml.Launcher.ViewModels.Pages;
using ReactiveUI;

namespace Gml.Launcher.Views.Pages;

public partial class ModsPageView : ReactiveUserControl<ModsPageViewModel>
{
    public ModsPageView()
    {
        // Registering even an empty block hooks the view into ReactiveUI's activation lifecycle.
        this.WhenActivated(disposables => { });
        AvaloniaXamlLoader.Load(this);
    }
}
