/*
 * Starts the launcher. The shared services go into Splat's locator before any window exists, and
 * then either the preview window or the main window on the login page is shown. Registration order
 * matters, because later services read earlier ones back from the locator.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Gml.Client.Interfaces;
using Gml.Launcher.Core;
using Gml.Launcher.Core.CaldaRio;
using Gml.Launcher.Core.Services;
using Gml.Launcher.ViewModels;
using Gml.Launcher.ViewModels.Pages;
using Gml.Launcher.Views;
using Splat;

namespace Gml.Launcher;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // Services are registered before any window is created, because the view models resolve
        // them from the locator.
        RegisterServices();
        // Only a classic desktop lifetime gets a window here.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = LauncherConfiguration.PreviewRequested ? new PreviewWindow() : CreateMainWindow();
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>The main window on its view model, opened on the login page.</summary>
    public static MainWindow CreateMainWindow()
    {
        var screen = new MainWindowViewModel();
        // Pushing the login page onto the router makes it the first screen shown, and it is handed
        // the screen's close handler.
        screen.Router.Navigate.Execute(new LoginPageViewModel(screen, screen.OnClosed));
        return new MainWindow { DataContext = screen };
    }

    /// <summary>The services the screens resolve from Splat's locator.</summary>
    private static void RegisterServices()
    {
        var locator = Locator.CurrentMutable;
        locator.RegisterConstant<IStorageService>(new MemoryStorageService());
        locator.RegisterConstant<ISystemService>(new SystemService());
        locator.RegisterConstant<ILocalizationService>(new ResourceLocalizationService());
        // Storage and system services are registered just above, so these lookups find them.
        locator.RegisterConstant<ISettingsService>(new SettingsService(
            Locator.Current.GetService<IStorageService>()!, Locator.Current.GetService<ISystemService>()!));
        // Without a configuration the backend is the local host, so the API objects can still be
        // built.
        var backend = new Uri(LauncherConfiguration.IsConfigured ? LauncherConfiguration.Current.BackendUrl : "http://localhost/");
        // One API instance is shared by the registered API service and the backend checker.
        var api = new ObvoTiaApiService(backend);
        locator.RegisterConstant<IObvoTiaApiService>(api);
        locator.RegisterConstant<IBackendChecker>(new BackendChecker(api));
        locator.RegisterConstant<IGmlClientManager>(new GmlClientManager(backend));
        locator.RegisterConstant<IMinecraftLaunchService>(new MinecraftLaunchService(
            Locator.Current.GetService<ISystemService>()!, Locator.Current.GetService<ISettingsService>()!));
        locator.RegisterConstant<IDiscordPresenceService>(new DiscordPresenceService(LauncherConfiguration.Current.DiscordApplicationId));
        CaldaRioServices.Register(Locator.Current.GetService<IStorageService>()!);
    }
}
