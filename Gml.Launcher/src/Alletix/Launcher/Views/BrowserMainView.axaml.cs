/*
 * Avalonia user control typed to the main window view model, with its visual content defined by
 * its paired XAML markup.
 */
using global::Avalonia.Markup.Xaml;

namespace Alletix.Launcher.Views
{

    /// <summary>
    /// Class Alletix.Launcher.Views.BrowserMainView.
    /// </summary>
    public partial class BrowserMainView : global::Avalonia.ReactiveUI.ReactiveUserControl<global::Gml.Launcher.ViewModels.MainWindowViewModel>
    {

        public BrowserMainView()
        {
            // Builds the control tree from the markup; without this call the view would show no
            // content.
            InitializeComponent(true);
        }
    }
}
