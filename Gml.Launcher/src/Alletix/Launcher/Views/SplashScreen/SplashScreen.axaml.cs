/*
 * Splash window for SplashScreenViewModel that can build the main launcher window, giving it a new
 * MainWindowViewModel as its data context.
 */
using Avalonia.Controls;
using Avalonia.ReactiveUI;
using Gml.Launcher.ViewModels;
using Gml.Launcher.Views;

namespace Alletix.Launcher.Views.SplashScreen;

public partial class SplashScreen : ReactiveWindow<SplashScreenViewModel>
{
    public SplashScreen()
    {
        InitializeComponent();
    }

    public MainWindow GetMainWindow()
    {
        // Each call returns a new window with its own view model, and nothing is cached.
        return new MainWindow
        {
            DataContext = new MainWindowViewModel()
        };
    }
}
