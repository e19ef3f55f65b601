using System;
using System.IO;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Gml.Client.Interfaces;
using Gml.Launcher.Core.Services;
using Gml.Launcher.Models;
using Gml.Launcher.ViewModels.Base;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using Sentry;
using Splat;

namespace Gml.Launcher.ViewModels.Pages;

/// <summary>
/// The settings page: memory, game window and installation folder. Each change is saved through
/// the settings service, whose <see cref="ISettingsService.SettingsChanged"/> carries it to the
/// launcher page; memory stays between <see cref="MinRamValue"/> and this machine's RAM.
/// </summary>
public partial class SettingsPageViewModel : PageViewModelBase
{
    private readonly ISettingsService _settingsService;
    private readonly IStorageService? _storageService;
    private SettingsInfo? _settings;

    public SettingsPageViewModel(IScreen screen, ILocalizationService? localizationService,
        ISettingsService settingsService, IGmlClientManager gmlManager, ISystemService? systemService = null,
        IStorageService? storageService = null, ILauncherUser? launcherUser = null)
        : base(screen, localizationService)
    {
        _settingsService = settingsService;
        _storageService = storageService ?? Locator.Current.GetService<IStorageService>();
        var system = systemService ?? Locator.Current.GetService<ISystemService>();
        LauncherUser = launcherUser;
        MaxRamValue = Math.Max(MinRamValue, system?.GetMaxRam() ?? MinRamValue);
        GoBackCommand = ReactiveCommand.CreateFromObservable(() => screen.Router.NavigateBack.Execute());
        _ = LoadAsync(system);
    }

    public MainWindowViewModel MainViewModel => (MainWindowViewModel)HostScreen;

    public ILauncherUser? LauncherUser { get; }

    public ICommand GoBackCommand { get; }

    public double MinRamValue => 1024;

    public double MaxRamValue { get; }

    public double RamStep => 512;

    [Reactive] public partial double RamValue { get; set; }

    [Reactive] public partial bool DynamicRamValue { get; set; }

    [Reactive] public partial bool IsFullScreen { get; set; }

    [Reactive] public partial int WindowWidth { get; set; }

    [Reactive] public partial int WindowHeight { get; set; }

    [Reactive] public partial string? InstallationFolder { get; set; }

    /// <summary>
    /// Keeps <see cref="InstallationFolder"/> as the game folder; a folder that can't be created
    /// throws to the caller, which shows its own error.
    /// </summary>
    public void ChangeFolder()
    {
        var folder = Directory.CreateDirectory(InstallationFolder!).FullName;
        _storageService?.SetAsync(StorageConstants.InstallationDirectory, folder);
    }

    private async Task LoadAsync(ISystemService? system)
    {
        try
        {
            var settings = await _settingsService.GetSettings();
            InstallationFolder = await (_storageService?.GetAsync<string>(StorageConstants.InstallationDirectory)
                                        ?? Task.FromResult<string?>(null))
                                 ?? system?.GetGameFolder(string.Empty, false);
            RamValue = Math.Clamp(settings.RamValue, MinRamValue, MaxRamValue);
            DynamicRamValue = settings.IsDynamicRam;
            IsFullScreen = settings.IsFullScreen;
            WindowWidth = settings.WindowWidth;
            WindowHeight = settings.WindowHeight;
            _settings = settings;

            this.WhenAnyValue(x => x.RamValue, x => x.DynamicRamValue, x => x.IsFullScreen,
                    x => x.WindowWidth, x => x.WindowHeight)
                .Skip(1)
                .Subscribe(_ => SaveAsync());
        }
        catch (Exception exception)
        {
            SentrySdk.CaptureException(exception);
        }
    }

    private async Task SaveAsync()
    {
        _settings = _settings! with
        {
            RamValue = Math.Clamp(RamValue, MinRamValue, MaxRamValue),
            IsDynamicRam = DynamicRamValue,
            IsFullScreen = IsFullScreen,
            WindowWidth = WindowWidth,
            WindowHeight = WindowHeight
        };
        await _settingsService.SaveSettings(_settings);
    }
}
