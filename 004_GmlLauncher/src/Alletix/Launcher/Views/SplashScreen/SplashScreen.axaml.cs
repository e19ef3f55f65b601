using Avalonia.Controls;
using Avalonia.ReactiveUI;
using Alletix.Launcher.ViewModels;

namespace Alletix.Launcher.Views.SplashScreen;

public partial class SplashScreen : ReactiveWindow<SplashScreenViewModel>
{
    public SplashScreen()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Each call builds a fresh, unshown window with its own new view model.
    /// </summary>
    public MainWindow GetMainWindow()
    {
        return new MainWindow
        {
            DataContext = new MainWindowViewModel()
        };
    }
}
