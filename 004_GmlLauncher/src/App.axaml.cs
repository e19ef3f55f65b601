using Avalonia;
using Avalonia.Markup.Xaml;
using Gml.Client.Interfaces;
using Gml.Launcher.Core;
using Gml.Launcher.Core.Services;
using Splat;

namespace Gml.Launcher;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        RegisterServices();
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>The services the screens resolve from Splat's locator.</summary>
    private static void RegisterServices()
    {
        var locator = Locator.CurrentMutable;
        locator.RegisterConstant<IStorageService>(new MemoryStorageService());
        locator.RegisterConstant<ISystemService>(new SystemService());
        locator.RegisterConstant<ILocalizationService>(new ResourceLocalizationService());
        locator.RegisterConstant<ISettingsService>(new SettingsService(
            Locator.Current.GetService<IStorageService>()!, Locator.Current.GetService<ISystemService>()!));
        var backend = new Uri(LauncherConfiguration.IsConfigured ? LauncherConfiguration.Current.BackendUrl : "http://localhost/");
        var api = new ObvoTiaApiService(backend);
        locator.RegisterConstant<IObvoTiaApiService>(api);
        locator.RegisterConstant<IBackendChecker>(new BackendChecker(api));
        locator.RegisterConstant<IGmlClientManager>(new GmlClientManager(backend));
        locator.RegisterConstant<IMinecraftLaunchService>(new MinecraftLaunchService(
            Locator.Current.GetService<ISystemService>()!, Locator.Current.GetService<ISettingsService>()!));
        locator.RegisterConstant<IDiscordPresenceService>(new DiscordPresenceService(LauncherConfiguration.Current.DiscordApplicationId));
    }
}
